/*
 * Calls onTimedout every period on a thread of its own, one call at a time. PollNow runs a poll at
 * once. Failed doubles the period up to backoffMaximum seconds, and Succeeded returns it to the
 * period given to Start. Dispose stops the thread; no poll starts after it.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
	public class SOLNOTECPolling : IDisposable
	{
		public Action onTimedout;
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		private int backoffMaximumValue = 300;
		private bool lowPriorityValue = true;
		private int secondsValue = 0;
		private int periodValue = 0;
		private bool disposed = false;
		private Thread thread;
		private readonly AutoResetEvent wake = new AutoResetEvent(false);
		private readonly object locker = new object();

		public int backoffMaximum { get { return backoffMaximumValue; } set { backoffMaximumValue = value; } }
		public bool lowPriority { get { return lowPriorityValue; } set { lowPriorityValue = value; } }

		/// <summary>
		/// A second Start only sets the new period; the running thread keeps polling.
		/// </summary>
		public void Start(int seconds)
		{
			onConsole?.Invoke(@"SOLNOTECPolling.Start(" + seconds + @")");
			lock (locker)
			{
				if (disposed) return;
				secondsValue = Math.Max(1, seconds);
				periodValue = secondsValue;
				if (thread != null) return;
				thread = new Thread(Run) { IsBackground = true, Name = @"SOLNOTECPolling" };
				if (lowPriority) thread.Priority = ThreadPriority.BelowNormal;
				thread.Start();
			}
		}

		public void PollNow()
		{
			onConsole?.Invoke(@"SOLNOTECPolling.PollNow()");
			wake.Set();
		}

		public void Failed()
		{
			onConsole?.Invoke(@"SOLNOTECPolling.Failed()");
			lock (locker) periodValue = Math.Max(secondsValue, Math.Min(periodValue * 2, backoffMaximum));
		}

		public void Succeeded()
		{
			onConsole?.Invoke(@"SOLNOTECPolling.Succeeded()");
			lock (locker) periodValue = secondsValue;
		}

		public void Dispose()
		{
			onConsole?.Invoke(@"SOLNOTECPolling.Dispose()");
			lock (locker) disposed = true;
			wake.Set();
		}

		private void Run()
		{
			while (true)
			{
				int period;
				lock (locker) period = periodValue;
				wake.WaitOne(period * 1000);
				lock (locker) if (disposed) return;
				try
				{
					onTimedout?.Invoke();
				}
				catch (Exception e)
				{
					onException?.Invoke(@"SOLNOTECPolling.Run", e);
				}
			}
		}
	}
}
