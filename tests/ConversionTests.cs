/*
 * Runs real conversions through TzfCreator and the helper process, then checks the output files,
 * the progress and log events, safe-mode restarts, cancellation and UnRef. Each test writes its
 * input into its own temporary folder. Creator wires the log, progress and done events into shared
 * queues that the asserts read afterwards. Done blocks on the done queue, so the tests can use it
 * after StartImportSync and after StartImportAsync alike.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tzf.Net.Tests
{
	/// <summary>
	/// Conversions through the helper that the test project builds beside its own executable.
	/// The tests of one class run one after another, so only one helper runs at a time.
	/// </summary>
	public class ConversionTests : IDisposable
	{
		private readonly string mFolder = Directory.CreateTempSubdirectory("tzf").FullName;
		private readonly ConcurrentQueue<string> mLog = new ConcurrentQueue<string>();
		private readonly ConcurrentQueue<float> mProgress = new ConcurrentQueue<float>();
		/// <summary>
		/// Blocking, so Done can wait for a result that arrives after an async start has returned.
		/// </summary>
		private readonly BlockingCollection<Result> mDone = new BlockingCollection<Result>();

		public void Dispose()
		{
			Directory.Delete(mFolder, true);
		}

		private string Write(string name, string text)
		{
			string path = Path.Combine(mFolder, name);
			File.WriteAllText(path, text);
			return path;
		}

		private TzfCreator Creator(ConversionCommand command)
		{
			TzfCreator creator = new TzfCreator(command);
			creator.OnLogEvent += (importer, message) => mLog.Enqueue(message);
			creator.OnProgressEvent += (importer, percentage) => mProgress.Enqueue(percentage);
			creator.OnConversionDoneEvent += (importer, result) => mDone.Add(result);
			return creator;
		}

		/// <summary>
		/// A creator for a .fls job whose option requests the caller answers.
		/// </summary>
		private TzfCreator FlsCreator(OnFlsOptionRequestDelegate answer, out ConversionCommand command)
		{
			command = Assert.Single(TzfCreator.GetCommands(Write("scan.fls", "fls"), mFolder));
			TzfCreator creator = Creator(command);
			creator.OnFlsOptionEvent += answer;
			return creator;
		}

		private Result Done()
		{
			Assert.True(mDone.TryTake(out Result result, TimeSpan.FromSeconds(30)), "no done event");
			return result;
		}

		private static string Statuses(string tzf)
		{
			// Gives the five status lines that the helper writes right after the "TZF" line,
			// joined with spaces.
			return String.Join(" ", File.ReadLines(tzf).Skip(1).Take(5));
		}

		[Fact]
		public void PtxScanIsConvertedThroughTheHelper()
		{
			string ptx = Write("scan.ptx", PlanningTests.PtxScan);
			ConversionCommand command = Assert.Single(TzfCreator.GetCommands(ptx, mFolder));

			Creator(command).StartImportSync();

			Assert.Equal(Result.Ok, Done());
			// A .ptx job carries -projection, so the helper writes a compensated, reprojected
			// scan; with no -noColor or -speckle flag, the colour and filtering statuses both come
			// out 1.
			Assert.Equal("tilt=Compensated reprojected=1 colorAvailable=1 color=1 needFiltering=1", Statuses(command.Outpath));
			Assert.Contains("fileoffset=0", File.ReadLines(command.Outpath));
			Assert.Contains(100f, mProgress);
		}

		[Fact]
		public void OptionAnswersOfTheCallerAreUsedByTheHelper()
		{
			int asked = 0;
			TzfCreator creator = FlsCreator((importer, options) =>
			{
				asked++;
				Assert.Equal(1, options.UseColor);
				// The helper asks with UseColor 1, and answering 0 clears its colour, so the
				// output holds color=0.
				options.UseColor = 0;
				return options;
			}, out ConversionCommand fls);
			creator.StartImportAsync();
			Assert.Equal(Result.Ok, Done());
			Assert.Equal(1, asked);
			Assert.Contains("color=0", File.ReadLines(fls.Outpath));

			ConversionCommand zfs = Assert.Single(TzfCreator.GetCommands(Write("scan.zfs", "zfs"), mFolder));
			creator = Creator(zfs);
			creator.OnZfsOptionEvent += (importer, filter) =>
			{
				// Turning on any filter makes the helper write needFiltering=0.
				filter.RemoveEdge = 1;
				return filter;
			};
			creator.StartImportAsync();
			Assert.Equal(Result.Ok, Done());
			Assert.Contains("needFiltering=0", File.ReadLines(zfs.Outpath));
		}

		[Fact]
		public void FailedHelperIsRestartedOnceInSafeMode()
		{
			ConversionCommand command = Assert.Single(TzfCreator.GetCommands(Path.Combine(mFolder, "missing.fls"), mFolder));

			Creator(command).StartImportAsync();

			Assert.Equal(Result.UnkownError, Done());
			// Gives the log time to receive any further restart, so the Single checks would catch
			// a second one.
			Thread.Sleep(200);
			Assert.Single(mLog, m => m == "[Restarting TZF in safe mode]");
			// The helper logs its own arguments, so this shows that exactly one run got the
			// -safemode flag.
			Assert.Single(mLog, m => m.StartsWith("ConvertToTZFApp ") && m.EndsWith(" -safemode"));
			Assert.False(File.Exists(command.Outpath));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void CancelWhileTheHelperWaitsEndsWithoutRestart(bool killTask)
		{
			Exception again = null;
			ManualResetEventSlim cancelledTwice = new ManualResetEventSlim();
			TzfCreator creator = FlsCreator((importer, options) =>
			{
				importer.Cancel(killTask);
				// A second cancel of a conversion that is already cancelled must not throw,
				// whether or not the task is killed.
				again = Record.Exception(() => importer.Cancel(killTask));
				cancelledTwice.Set();
				return options;
			}, out ConversionCommand command);
			// Holds the creator's link to the ended conversion until the second cancel is made.
			creator.OnConversionDoneEvent += (importer, result) => cancelledTwice.Wait();

			creator.StartImportAsync();

			Assert.Equal(Result.UnkownError, Done());
			Thread.Sleep(200);
			Assert.Null(again);
			Assert.DoesNotContain("[Restarting TZF in safe mode]", mLog);
			Assert.False(File.Exists(command.Outpath));
		}

		[Fact]
		public void UnRefStopsTheEvents()
		{
			TzfCreator creator = FlsCreator((importer, options) =>
			{
				// Detaches inside the option request: the answer still reaches the helper and the
				// file is written, but no done event follows.
				importer.UnRef();
				return options;
			}, out ConversionCommand command);

			creator.StartImportSync();

			Assert.True(File.Exists(command.Outpath));
			Assert.False(mDone.TryTake(out Result result, TimeSpan.FromMilliseconds(500)));
		}

		[Fact]
		public void HelperLostTwiceEndsAsSlaveLost()
		{
			int asked = 0;
			TzfCreator creator = FlsCreator((importer, options) =>
			{
				asked++;
				// Kills every process whose name starts with the helper's, in the first run and
				// again in the safe-mode run, so the option request is seen twice.
				foreach (Process helper in Process.GetProcesses().Where(p => p.ProcessName.StartsWith("ConvertToTZFApp")))
				{
					helper.Kill();
					helper.WaitForExit();
				}
				return options;
			}, out _);

			// The sync start returns only once the safe-mode run has ended too.
			creator.StartImportSync();

			Assert.Equal(2, asked);
			Assert.Equal(Result.SlaveLost, Done());
		}

		[Fact]
		public void TzfThatNeedsNoWorkIsCopied()
		{
			string tzf = Write("scan.TZF", "TZF\ntilt=Compensated\nreprojected=1\ncolorAvailable=1\ncolor=1\nneedFiltering=0\n");
			// The command is built directly, into an "out" folder that does not exist yet, so the
			// copy must create it.
			ConversionCommand command = new ConversionCommand(tzf, Path.Combine(mFolder, "out", "copy.tzf"));

			Creator(command).StartImportSync();

			Assert.Equal(Result.Ok, Done());
			Assert.Equal(File.ReadAllBytes(tzf), File.ReadAllBytes(command.Outpath));
			// The file is expected to be copied byte for byte, with progress going straight from 0
			// to 100.
			Assert.Equal(new[] { 0f, 100f }, mProgress);
			// The helper logs its arguments when it starts, so an empty log shows that it never
			// ran.
			Assert.Empty(mLog);
		}
	}
}
