// Stand-in for ConvertToTZFApp.exe, the helper program that converts a scan into a .tzf file. The
// real scan converter can't be had and would outgrow all its callers, so this one converts no
// points: it takes the arguments of ConversionCommand.Params() (input, output, then flags), speaks
// CastorNet.MasterTask's line protocol on its standard output and input, asks for the FLS options
// (.fls input) or the ZF filter (.zfs input) and uses the answer, and writes the output in the
// stand-in .tzf format that TZF.Net.TZFImporter reads, its statuses set from the input and flags.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tzf.Net;
using TZF.Net;

namespace ConvertToTZFApp
{
	internal static class Program
	{
		private static int Main(string[] args)
		{
			string input = args[0];
			string output = args[1];
			List<string> flags = args.Skip(2).ToList();
			string extension = Path.GetExtension(input).ToLowerInvariant();
			Console.WriteLine("LOG ConvertToTZFApp " + String.Join(" ", args));
			Console.WriteLine("STRING Converting " + Path.GetFileName(input));
			Console.WriteLine("PROGRESS 0");

			string tilt = "NoCompensation";
			bool reprojected = false;
			bool colorAvailable = true;
			bool color = false;
			bool needFiltering = true;
			try
			{
				File.OpenRead(input).Dispose();
				if (extension == ".tzf")
				{
					tilt = TZFImporter.GetTiltCompensationStatusFromFileName(input).ToString();
					reprojected = TZFImporter.HasBeenReprojectedFromFilename(input);
					colorAvailable = TZFImporter.IsColorAvailableForMappingFromFileName(input);
					color = TZFImporter.HasColorFromFilename(input);
					needFiltering = TZFImporter.NeedFilteringFromFilename(input);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("ERROR Error " + e.Message);
				return 1;
			}

			bool applyColor = !flags.Contains("-noColor");
			if (extension == ".fls")
			{
				FlsOptions options = new FlsOptions();
				options.UseTilt = 1;
				options.UseColor = 1;
				applyColor &= Ask(DataCode.Ask_FLS_Options, options).UseColor != 0;
			}
			else if (extension == ".zfs")
			{
				ZFFilter filter = Ask(DataCode.Ask_ZF_Filter, new ZFFilter());
				byte[] enabled = { filter.Intensity.Enable, filter.Range.Enable, filter.MixedPixel.Enable, filter.AngularFilter.Enable, filter.RemoveEdge, filter.RemoveIsolatedPoint, filter.RemoveBadLines, filter.RemoveRangeJumps, filter.RemoveTiltJumps };
				needFiltering &= enabled.All(b => b == 0);
			}
			Console.WriteLine("PROGRESS 50");

			if (flags.Contains("-projection"))
			{
				tilt = "Compensated";
				reprojected = true;
			}
			needFiltering &= !flags.Contains("-speckle");
			color |= applyColor;
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
			File.WriteAllLines(output, new string[]
			{
				"TZF",
				"tilt=" + tilt,
				"reprojected=" + Bit(reprojected),
				"colorAvailable=" + Bit(colorAvailable),
				"color=" + Bit(color),
				"needFiltering=" + Bit(needFiltering),
				"input=" + Path.GetFullPath(input),
				"fileoffset=" + Value(flags, "-fileoffset="),
				"scanindex=" + Value(flags, "-scanindex="),
				"compression=" + Value(flags, "-compression="),
				"keepfiles=" + Bit(flags.Contains("-keepfiles")),
				"fastColor=" + Bit(flags.Contains("-fastColor")),
				"safemode=" + Bit(flags.Contains("-safemode"))
			});
			Console.WriteLine("PROGRESS 100");
			Console.WriteLine("DONE Success");
			return 0;
		}

		/// <summary>
		/// Sends the struct's raw bytes under the code and waits for the master's answer.
		/// </summary>
		private static T Ask<T>(DataCode code, T value)
		{
			Console.WriteLine("ASK " + (long)code + " " + Convert.ToBase64String(StructTools.RawSerialize(value)));
			string answer = Console.ReadLine();
			return StructTools.RawDeserialize<T>(Convert.FromBase64String(answer.Split(' ')[1]));
		}

		private static string Bit(bool value)
		{
			return value ? "1" : "0";
		}

		private static string Value(List<string> flags, string name)
		{
			string flag = flags.FirstOrDefault(f => f.StartsWith(name));
			return flag == null ? "" : flag.Substring(name.Length);
		}
	}
}
