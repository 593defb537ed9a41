/*
 * Plans conversion jobs for one input with TzfCreator and adds the flags given on the command
 * line. It then runs the jobs one at a time, each to its end before the next starts. Every creator
 * event is printed, and option requests are answered with the values they came with. The done
 * event hands the result back to the main thread through a wait handle, and a Ctrl+C handler
 * shares the current creator and a cancelled flag with the loop. The exit code is 0 only when
 * every job that ran ended Ok and nothing was cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Tzf.Net;

namespace Tzf.Net.Example
{
	/// <summary>
	/// Converts a scan file into .tzf files in a destination folder, printing every event.
	/// Ctrl+C cancels the running job and runs no more.
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("usage: Example <input file> <destination folder> [compression level] [-keepfiles] [-noColor] [-fastColor]");
				Console.WriteLine("supported file types: " + String.Join(" ", TzfCreator.SupportedFileType));
				return 1;
			}

			TzfCreator.CompresstionLevel level = TzfCreator.CompresstionLevel.Normal;
			// A third argument that starts with "-" is a flag, so the level stays Normal;
			// otherwise it is parsed ignoring case, and an unknown name makes Enum.Parse throw.
			if (args.Length > 2 && !args[2].StartsWith("-"))
			{
				level = Enum.Parse<TzfCreator.CompresstionLevel>(args[2], true);
			}
			List<ConversionCommand> commands = TzfCreator.GetCommands(args[0], args[1], level);
			if (args.Contains("-keepfiles"))
			{
				TzfCreator.AddFlag_PreserveOriginalFiles(commands);
			}
			if (args.Contains("-noColor"))
			{
				TzfCreator.AddFlag_NoColor(commands);
			}
			if (args.Contains("-fastColor"))
			{
				TzfCreator.AddFlag_FastColor(commands);
			}
			if (commands.Count == 0)
			{
				Console.WriteLine("No job to run for " + args[0]);
				return 1;
			}
			foreach (ConversionCommand command in commands)
			{
				Console.WriteLine("job: " + String.Join(" ", command.Params()));
			}

			TzfCreator running = null;
			bool cancelled = false;
			Console.CancelKeyPress += (sender, e) =>
			{
				// Keeps the process alive after Ctrl+C, so the running job can end and report its
				// result.
				e.Cancel = true;
				cancelled = true;
				running?.Cancel();
			};
			bool allOk = true;
			foreach (ConversionCommand command in commands)
			{
				ManualResetEventSlim done = new ManualResetEventSlim();
				Result status = Result.Ok;
				running = new TzfCreator(command);
				running.OnLogEvent += (importer, message) => Console.WriteLine("log: " + message);
				running.OnStringEvent += (importer, message) => Console.WriteLine("string: " + message);
				running.OnProgressEvent += (importer, percentage) => Console.WriteLine("progress: " + percentage + " %");
				running.OnFlsOptionEvent += (importer, options) =>
				{
					Console.WriteLine("FLS options asked: UseTilt=" + options.UseTilt + " UseColor=" + options.UseColor + "; answered as they came");
					return options;
				};
				running.OnZfsOptionEvent += (importer, filter) =>
				{
					Console.WriteLine("ZF filter asked: RemoveEdge=" + filter.RemoveEdge + " RemoveIsolatedPoint=" + filter.RemoveIsolatedPoint + "; answered as it came");
					return filter;
				};
				running.OnConversionDoneEvent += (importer, result) =>
				{
					status = result;
					importer.UnRef();
					done.Set();
				};
				running.StartImportAsync();
				done.Wait();
				Console.WriteLine(running.OutputFile + ": " + status);
				allOk &= status == Result.Ok;
				// The cancel is checked only after the current job's done event, so a cancelled
				// job still prints its result and no later job starts.
				if (cancelled)
				{
					break;
				}
			}
			return allOk && !cancelled ? 0 : 1;
		}
	}
}
