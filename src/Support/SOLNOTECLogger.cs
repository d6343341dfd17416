/*
 * While started, hands each logged message, stamped with its time, to displayMessage in order on a
 * thread of its own, so a slow display never holds up the caller. Messages logged while stopped
 * are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
	public class SOLNOTECLogger
	{
		public Action<string> displayMessage;
		private BlockingCollection<string> queue;
		private readonly object locker = new object();

		public void Start()
		{
			lock (locker)
			{
				if (queue != null) return;
				queue = new BlockingCollection<string>();
				BlockingCollection<string> messages = queue;
				new Thread(() => Run(messages)) { IsBackground = true, Name = @"SOLNOTECLogger" }.Start();
			}
		}

		public void Stop()
		{
			lock (locker)
			{
				queue?.CompleteAdding();
				queue = null;
			}
		}

		/// <summary>
		/// The stamp closes with ")", as a display that opens the line with "(" expects.
		/// </summary>
		public void Log(string message)
		{
			lock (locker)
			{
				queue?.Add(DateTime.Now.ToString(@"HH:mm:ss.fff") + @") " + message);
			}
		}

		private void Run(BlockingCollection<string> messages)
		{
			foreach (string message in messages.GetConsumingEnumerable())
			{
				try
				{
					displayMessage?.Invoke(message);
				}
				catch (Exception)
				{
					// A display that throws loses only its own line.
				}
			}
		}
	}
}
