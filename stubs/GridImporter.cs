// Stand-in for the outside GridImporter library: utils finds the scans in .ptx, .e57 and .rsp files.
// .ptx and .e57 are read as their formats lay them out. The scan-project format (.rsp) can't be
// had, so this stand-in reads the plainest one: one scan file path a line, blank lines skipped, a
// relative path taken from the project file's folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace GridImporter
{
	public static class utils
	{
		/// <summary>
		/// A PTX file holds its scans one after another: a 10-line header (columns, rows, scanner
		/// position, three axis lines, four lines of the 4x4 matrix), then columns x rows point
		/// lines. Gives the byte offset of each header, for LF and CRLF files alike.
		/// </summary>
		public static List<long> GetPTXFileOffset(string file)
		{
			List<long> offsets = new List<long>();
			using (Stream stream = new BufferedStream(File.OpenRead(file)))
			{
				long offset = stream.Position;
				string columns;
				while (!String.IsNullOrEmpty(columns = ReadLine(stream)))
				{
					long points = long.Parse(columns, CultureInfo.InvariantCulture) * long.Parse(ReadLine(stream), CultureInfo.InvariantCulture);
					for (int i = 0; i < 8; i++)
					{
						foreach (string number in ReadLine(stream).Split(' ', StringSplitOptions.RemoveEmptyEntries))
						{
							double.Parse(number, CultureInfo.InvariantCulture);
						}
					}
					for (long i = 0; i < points; i++)
					{
						ReadLine(stream);
					}
					offsets.Add(offset);
					offset = stream.Position;
				}
			}
			return offsets;
		}

		/// <summary>
		/// Gives the next line without its line ending, or null at the end of the stream.
		/// </summary>
		private static string ReadLine(Stream stream)
		{
			StringBuilder line = new StringBuilder();
			int b;
			while ((b = stream.ReadByte()) >= 0 && b != '\n')
			{
				line.Append((char)b);
			}
			return b < 0 && line.Length == 0 ? null : line.ToString().TrimEnd('\r');
		}

		/// <summary>
		/// Reads an E57 file as ASTM E2807 lays it out: the header at offset 0, then the XML section
		/// from its physical offset, across pages whose last 4 bytes are a checksum. The scans are
		/// the child elements of data3D under e57Root.
		/// </summary>
		public static int GetNumberOfScan(string file)
		{
			using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
			{
				if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "ASTM-E57")
				{
					throw new InvalidDataException(file + " is not an E57 file");
				}
				reader.ReadBytes(16); // major and minor version, file physical length
				long position = (long)reader.ReadUInt64();
				long length = (long)reader.ReadUInt64();
				long pageSize = (long)reader.ReadUInt64();

				MemoryStream xml = new MemoryStream();
				while (xml.Length < length)
				{
					reader.BaseStream.Position = position;
					int count = (int)Math.Min(pageSize - 4 - position % pageSize, length - xml.Length);
					xml.Write(reader.ReadBytes(count));
					position += count + 4;
				}
				XElement root = XElement.Parse(Encoding.UTF8.GetString(xml.ToArray()));
				return root.Elements().First(e => e.Name.LocalName == "data3D").Elements().Count();
			}
		}

		public static List<string> GetRSPFileList(string file)
		{
			string folder = Path.GetDirectoryName(Path.GetFullPath(file));
			return File.ReadAllLines(file).Where(l => l.Trim().Length > 0).Select(l => Path.GetFullPath(Path.Combine(folder, l.Trim()))).ToList();
		}
	}
}
