// Stand-in for the outside CastorNet library, the master side of the link to a helper process.
// MasterTask runs the helper for real and speaks this line protocol with it. The helper writes one
// message a line on its standard output:
//   LOG text              -> OnLogMessage(text)
//   STRING text           -> OnStringMessage(text)
//   PROGRESS p            -> OnSlaveProgress(p), p a float from 0 to 100 in the invariant culture
//   ASK code base64       -> OnSendReceiveData(message); the message it returns is written back
//   DATA code base64      -> OnDataMessage(message), a one-way message
//   REPLY code base64     -> the callback of the oldest SendReceiveData call still waiting
//   DONE errorcode        -> OnSlaveJobDone(errorcode), the helper's end
//   ERROR errorcode text  -> OnSlaveError(errorcode, text), the helper's end with an error
//   any other line        -> OnSlaveStdOut(line)
// The master writes its messages to the helper's standard input as "code base64" lines; code is
// the DataMessage's code in decimal, base64 its data. A helper whose output ends without DONE or
// ERROR is reported through OnSlaveLost; KillSlave ends the helper and reports
// OnSlaveJobDone(Cancel). Only the first of these endings is reported.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace CastorNet
{
	public enum ErrorCode
	{
		Success,
		Error,
		Cancel,
		CancelUndone,
		NotAllSlaveProcessStart,
		ConnectionLost
	}

	public class DataMessage
	{
		public long code;
		public byte[] data;
	}

	public delegate void recvCB(DataMessage message);

	public class MasterTask : IDisposable
	{
		public event Action<DataMessage> OnDataMessage;
		public event Action<String> OnLogMessage;
		public event Func<DataMessage, DataMessage> OnSendReceiveData;
		public event Action<ErrorCode, String> OnSlaveError;
		public event Action<ErrorCode> OnSlaveJobDone;
		public event Action OnSlaveLost;
		public event Action<Single> OnSlaveProgress;
		public event Action<String> OnSlaveStdOut;
		public event Action<String> OnStringMessage;

		private readonly string mPath;
		private readonly string[] mArgs;
		private readonly Queue<recvCB> mWaiting = new Queue<recvCB>();
		private Process mProcess;
		private StreamReader mOutput;
		private StreamWriter mInput;
		private Thread mReader;
		private int mEnded;

		/// <summary>
		/// Backslashes in the path are read as directory separators, since callers build it the
		/// Windows way.
		/// </summary>
		public MasterTask(string helperPath, string[] args)
		{
			mPath = helperPath.Replace('\\', Path.DirectorySeparatorChar);
			mArgs = args;
		}

		public void StartJob()
		{
			try
			{
				mProcess = Process.Start(new ProcessStartInfo(mPath, mArgs) { RedirectStandardInput = true, RedirectStandardOutput = true });
			}
			catch (Exception e)
			{
				OnSlaveError?.Invoke(ErrorCode.NotAllSlaveProcessStart, e.Message);
				return;
			}
			// Kept here: Dispose leaves streams that were handed out open, so Read goes on to the end.
			mOutput = mProcess.StandardOutput;
			mInput = mProcess.StandardInput;
			mReader = new Thread(Read);
			mReader.Start();
		}

		/// <summary>
		/// True for the first ending only: the helper's own, its loss, or KillSlave.
		/// </summary>
		private bool End()
		{
			return Interlocked.Exchange(ref mEnded, 1) == 0;
		}

		private void Read()
		{
			string line;
			while ((line = mOutput.ReadLine()) != null)
			{
				string[] parts = line.Split(' ', 2);
				string rest = parts.Length > 1 ? parts[1] : "";
				switch (parts[0])
				{
					case "LOG":
						OnLogMessage?.Invoke(rest);
						break;
					case "STRING":
						OnStringMessage?.Invoke(rest);
						break;
					case "PROGRESS":
						OnSlaveProgress?.Invoke(Single.Parse(rest, CultureInfo.InvariantCulture));
						break;
					case "ASK":
						DataMessage answer = OnSendReceiveData?.Invoke(ToMessage(rest));
						if (answer != null)
						{
							Write(answer);
						}
						break;
					case "DATA":
						OnDataMessage?.Invoke(ToMessage(rest));
						break;
					case "REPLY":
						recvCB cb;
						lock (mWaiting)
						{
							cb = mWaiting.Dequeue();
						}
						cb(ToMessage(rest));
						break;
					case "DONE":
						if (End())
						{
							OnSlaveJobDone?.Invoke(Enum.Parse<ErrorCode>(rest));
						}
						break;
					case "ERROR":
						string[] error = rest.Split(' ', 2);
						if (End())
						{
							OnSlaveError?.Invoke(Enum.Parse<ErrorCode>(error[0]), error.Length > 1 ? error[1] : "");
						}
						break;
					default:
						OnSlaveStdOut?.Invoke(line);
						break;
				}
			}
			if (End())
			{
				OnSlaveLost?.Invoke();
			}
		}

		private static DataMessage ToMessage(string text)
		{
			string[] parts = text.Split(' ');
			return new DataMessage { code = long.Parse(parts[0], CultureInfo.InvariantCulture), data = Convert.FromBase64String(parts[1]) };
		}

		/// <summary>
		/// A helper that has already ended can't be written to; its ending is reported by Read or
		/// KillSlave.
		/// </summary>
		private void Write(DataMessage message)
		{
			try
			{
				lock (mInput)
				{
					mInput.WriteLine(message.code.ToString(CultureInfo.InvariantCulture) + " " + Convert.ToBase64String(message.data));
					mInput.Flush();
				}
			}
			catch (IOException)
			{
			}
		}

		public void SendReceiveData(DataMessage message, recvCB cb)
		{
			lock (mWaiting)
			{
				mWaiting.Enqueue(cb);
			}
			Write(message);
		}

		public void WaitJobDone()
		{
			mReader?.Join();
		}

		/// <summary>
		/// Reports the ending at once, unless the helper's own was reported first, so that it is
		/// reported before a caller detaches.
		/// </summary>
		public void KillSlave()
		{
			if (mProcess == null)
			{
				return;
			}
			// Taken before the kill, so that the loss the kill causes is not reported instead.
			bool first = End();
			if (!mProcess.HasExited)
			{
				mProcess.Kill(true);
			}
			if (first)
			{
				OnSlaveJobDone?.Invoke(ErrorCode.Cancel);
			}
		}

		public void Dispose()
		{
			mProcess?.Dispose();
		}
	}
}
