// Stand-in for the outside TZF.Net library: TZFImporter reads a .tzf file's statuses.
// The real format can't be had, so this stand-in reads the plainest one: a text file whose first
// line is "TZF", then key=value lines, of which these five are read:
//   tilt=NoCompensation or Compensated
//   reprojected=0 or 1
//   colorAvailable=0 or 1     (colour available for mapping)
//   color=0 or 1              (the scan has colour)
//   needFiltering=0 or 1
// A missing file, a missing first line or a missing key throws.
using System;
using System.Collections.Generic;
using System.IO;

namespace TZF.Net
{
	public static class TZFImporter
	{
		public enum eTiltCompensationStatus
		{
			NoCompensation,
			Compensated
		}

		public static eTiltCompensationStatus GetTiltCompensationStatusFromFileName(string file)
		{
			return Enum.Parse<eTiltCompensationStatus>(Read(file, "tilt"));
		}

		public static bool HasBeenReprojectedFromFilename(string file)
		{
			return Read(file, "reprojected") == "1";
		}

		public static bool IsColorAvailableForMappingFromFileName(string file)
		{
			return Read(file, "colorAvailable") == "1";
		}

		public static bool HasColorFromFilename(string file)
		{
			return Read(file, "color") == "1";
		}

		public static bool NeedFilteringFromFilename(string file)
		{
			return Read(file, "needFiltering") == "1";
		}

		private static string Read(string file, string key)
		{
			string[] lines = File.ReadAllLines(file);
			if (lines.Length == 0 || lines[0] != "TZF")
			{
				throw new InvalidDataException(file + " is not a TZF file");
			}
			foreach (string line in lines)
			{
				if (line.StartsWith(key + "="))
				{
					return line.Substring(key.Length + 1);
				}
			}
			throw new KeyNotFoundException(key + " is missing from " + file);
		}
	}
}
