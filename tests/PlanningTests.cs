/*
 * Checks what TzfCreator plans without running the helper. This covers one command per scan found
 * in .ptx, .e57 and .rsp inputs, flags taken from a .tzf's statuses, the compression level, empty
 * plans for unreadable inputs, and the flag helpers. It also pins the byte layout of FlsOptions
 * and ZFFilter, which the helper and the master exchange as raw bytes. Job spells out the expected
 * Params: the input, the output in the test folder, then the flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tzf.Net.Tests
{
	/// <summary>
	/// Planning, flags, file types and the raw layout of the option structs.
	/// </summary>
	public class PlanningTests : IDisposable
	{
		private readonly string mFolder = Directory.CreateTempSubdirectory("tzf").FullName;

		public void Dispose()
		{
			Directory.Delete(mFolder, true);
		}

		private string Write(string name, string text)
		{
			string path = Path.Combine(mFolder, name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		private string[] Job(string input, string output, params string[] flags)
		{
			return new[] { input, Path.Combine(mFolder, output) }.Concat(flags).ToArray();
		}

		/// <summary>
		/// A PTX scan of 1 column and 2 rows: the 10 header lines, then its 2 points.
		/// </summary>
		internal const string PtxScan = "1\n2\n0 0 0\n1 0 0\n0 1 0\n0 0 1\n1 0 0 0\n0 1 0 0\n0 0 1 0\n0 0 0 1\n0.1 0.2 0.3 0.5\n0.4 0.5 0.6 0.5\n";

		[Theory]
		[InlineData("\n")]
		[InlineData("\r\n")]
		public void PtxGivesOneJobPerScanAtItsByteOffset(string newline)
		{
			string scan = PtxScan.Replace("\n", newline);
			string ptx = Write("scan.ptx", scan + scan);

			List<ConversionCommand> commands = TzfCreator.GetCommands(ptx, mFolder);

			Assert.Equal(2, commands.Count);
			Assert.Equal(Job(ptx, "scan_1.tzf", "-projection", "-fileoffset=0", "-compression=Normal"), commands[0].Params());
			// PtxScan is 92 bytes with LF endings and 104 with CRLF, so the second scan's header
			// starts at 92 or 104.
			Assert.Equal(Job(ptx, "scan_2.tzf", "-projection", "-fileoffset=" + scan.Length, "-compression=Normal"), commands[1].Params());
		}

		/// <summary>
		/// An E57 file as ASTM E2807 lays it out: a 48-byte header, then the XML section from
		/// offset 48 in 1024-byte pages whose last 4 bytes are a checksum (left zero here).
		/// </summary>
		private string WriteE57(int scans)
		{
			// Each scan carries 600 filler characters, so two scans make the XML longer than the
			// 972 bytes that fit on the first page, and the reader must skip a checksum.
			string scan = "<vectorChild type=\"Structure\"><name type=\"String\"><![CDATA[" + new string('x', 600) + "]]></name></vectorChild>";
			// The images2D child shows that only data3D's children are counted.
			byte[] xml = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><e57Root type=\"Structure\" xmlns=\"http://www.astm.org/COMMIT/E57/2010-e57-v1.0\"><data3D type=\"Vector\">"
				+ String.Concat(Enumerable.Repeat(scan, scans)) + "</data3D><images2D type=\"Vector\"><vectorChild type=\"Structure\"/></images2D></e57Root>");
			List<byte> file = new List<byte>(Encoding.ASCII.GetBytes("ASTM-E57"));
			file.AddRange(BitConverter.GetBytes(1u));
			file.AddRange(BitConverter.GetBytes(0u));
			file.AddRange(BitConverter.GetBytes(2048UL));
			file.AddRange(BitConverter.GetBytes(48UL));
			file.AddRange(BitConverter.GetBytes((ulong)xml.Length));
			file.AddRange(BitConverter.GetBytes(1024UL));
			foreach (byte b in xml)
			{
				// A page's first 1020 bytes hold data, and 4 checksum bytes are added before any
				// byte that would land at 1020. Starting at offset 48, that leaves 972 XML bytes
				// on page one, the same count that utils computes as 1024 - 4 - 48.
				if (file.Count % 1024 == 1020)
				{
					file.AddRange(new byte[4]);
				}
				file.Add(b);
			}
			string path = Path.Combine(mFolder, "scan.e57");
			File.WriteAllBytes(path, file.ToArray());
			return path;
		}

		[Fact]
		public void E57GivesOneJobPerScanOfData3D()
		{
			string e57 = WriteE57(2);

			List<ConversionCommand> commands = TzfCreator.GetCommands(e57, mFolder);

			Assert.Equal(2, commands.Count);
			Assert.Equal(Job(e57, "scan_1.tzf", "-projection", "-scanindex=0", "-compression=Normal"), commands[0].Params());
			Assert.Equal(Job(e57, "scan_2.tzf", "-projection", "-scanindex=1", "-compression=Normal"), commands[1].Params());
		}

		[Fact]
		public void RspGivesOneJobPerListedScanNamedAfterItsFolder()
		{
			string first = Write(Path.Combine("ScanA", "a.fls"), "");
			string second = Write(Path.Combine("ScanB", "b.zfs"), "");
			string third = Write(Path.Combine("ScanB", "c.fls"), "");
			// The first path is relative to the project folder, the blank line is skipped, and the
			// other two paths are absolute.
			string rsp = Write("project.rsp", Path.Combine("ScanA", "a.fls") + "\n\n" + second + "\n" + third + "\n");

			List<ConversionCommand> commands = TzfCreator.GetCommands(rsp, mFolder);

			Assert.Equal(3, commands.Count);
			Assert.Equal(Job(first, "ScanA.tzf", "-projection", "-compression=Normal"), commands[0].Params());
			// A folder holding one listed scan gives its name alone, while ScanB, which holds two,
			// gives _1 and _2 in list order.
			Assert.Equal(Job(second, "ScanB_1.tzf", "-projection", "-compression=Normal"), commands[1].Params());
			Assert.Equal(Job(third, "ScanB_2.tzf", "-projection", "-compression=Normal"), commands[2].Params());
		}

		/// <summary>
		/// The .tzf is planned into its own folder, so its name is taken and the next one is used.
		/// </summary>
		[Theory]
		[InlineData("tilt=NoCompensation\nreprojected=0\ncolorAvailable=0\ncolor=0\nneedFiltering=1", "-speckle -projection -noColor")]
		[InlineData("tilt=Compensated\nreprojected=0\ncolorAvailable=1\ncolor=0\nneedFiltering=0", "")]
		[InlineData("tilt=NoCompensation\nreprojected=1\ncolorAvailable=1\ncolor=1\nneedFiltering=0", "-noColor")]
		public void TzfFlagsComeFromItsStatuses(string statuses, string flags)
		{
			string tzf = Write("scan.tzf", "TZF\n" + statuses + "\n");

			List<ConversionCommand> commands = TzfCreator.GetCommands(tzf, mFolder);

			// When the flags string is empty, only -compression=Normal is left after the split.
			// The rows expect -speckle when needFiltering is 1, -projection only for the scan that
			// is uncompensated and not reprojected, and -noColor when colour is unavailable or
			// already present.
			Assert.Equal(Job(tzf, "scan (2).tzf", (flags + " -compression=Normal").Split(' ', StringSplitOptions.RemoveEmptyEntries)), Assert.Single(commands).Params());
		}

		[Fact]
		public void OtherExtensionGivesOneProjectionJobWithTheLevelAsked()
		{
			string fls = Write("scan.fls", "");

			List<ConversionCommand> commands = TzfCreator.GetCommands(fls, mFolder, TzfCreator.CompresstionLevel.Smallest);

			Assert.Equal(Job(fls, "scan.tzf", "-projection", "-compression=Smallest"), Assert.Single(commands).Params());
		}

		[Theory]
		[InlineData("scan.tzf")]
		[InlineData("scan.ptx")]
		[InlineData("scan.e57")]
		[InlineData("scan.rsp")]
		public void UnreadableInputGivesNoJob(string name)
		{
			// The named file is never written, so planning these types, which read the file, gives
			// an empty list instead of throwing.
			Assert.Empty(TzfCreator.GetCommands(Path.Combine(mFolder, name), mFolder));
		}

		[Fact]
		public void FlagsAreAppendedAndColorFlagsNeverDoubled()
		{
			string fls = Write("scan.fls", "");
			List<ConversionCommand> commands = TzfCreator.GetCommands(fls, mFolder);

			// Each AddFlag call returns the list it was given, so calls can be nested. A second
			// NoColor or FastColor adds nothing, and flags land after -compression in call order.
			TzfCreator.AddFlag_NoColor(TzfCreator.AddFlag_NoColor(commands));
			TzfCreator.AddFlag_FastColor(TzfCreator.AddFlag_FastColor(commands));
			TzfCreator.AddFlag_PreserveOriginalFiles(commands);

			Assert.Equal(Job(fls, "scan.tzf", "-projection", "-compression=Normal", "-noColor", "-fastColor", "-keepfiles"), commands[0].Params());
			Assert.Equal(new[] { "tzf", "ptx", "fls", "zfs", "e57", "rsp", "tzs" }, TzfCreator.SupportedFileType);
		}

		[Fact]
		public void OptionStructsKeepTheirRawLayout()
		{
			FlsOptions options = new FlsOptions();
			options.GPSInfo.Enable = 1;
			options.GPSInfo.Z = 2.5;
			options.ForceFullScan = 1;
			byte[] raw = StructTools.RawSerialize(options);
			// FlsOptions is 64 bytes: GPSInfo.Enable is its first byte, GPSInfo.Z is a double at
			// 24 and ForceFullScan is at 56.
			Assert.Equal(64, raw.Length);
			Assert.Equal(1, raw[0]);
			Assert.Equal(2.5, BitConverter.ToDouble(raw, 24));
			Assert.Equal(1, raw[56]);
			Assert.Equal(options, StructTools.RawDeserialize<FlsOptions>(raw));

			ZFFilter filter = new ZFFilter();
			filter.Range.Max = 30;
			filter.AngularFilter.BottomAngle = 25;
			filter.RemoveTiltJumps = 1;
			raw = StructTools.RawSerialize(filter);
			Assert.Equal(30f, BitConverter.ToSingle(raw, 24 + 16));
			Assert.Equal(25.0, BitConverter.ToDouble(raw, 72 + 8));
			Assert.Equal(1, raw[120]);
			Assert.Equal(filter, StructTools.RawDeserialize<ZFFilter>(raw));

			// A buffer one byte shorter than the struct is refused.
			Assert.Throws<ArgumentException>(() => StructTools.RawDeserialize<ZFFilter>(new byte[raw.Length - 1]));
		}
	}
}
