/*
 * Checks two support types: an interlocked list device, where choosing one entry makes it the
 * current one, and a polling timer whose interval backs off after failures and returns to normal
 * after a success.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
	public class SupportTests
	{
		/// <summary>
		/// An empty owner is all the interlock list needs here.
		/// </summary>
		class Owner : ICPLLCOwner { }

		[Fact]
		public void InterlockListSelectsOneEntryAtATime()
		{
			// A list of three entries named "Input n" has no current entry until setMode is
			// called.
			var list = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice { Name = "Panel" }, "Input", 3);
			Assert.Equal(string.Empty, list.Current);
			list.setMode("Input 2");
			Assert.Equal("Input 2", list.Current);
			list.setMode("Input 3");
			Assert.Equal("Input 3", list.Current);
		}

		[Fact]
		public void PollingBacksOffUpToItsMaximumAndResets()
		{
			var watch = Stopwatch.StartNew();
			var times = new List<long>();
			var done = new ManualResetEvent(false);
			using (var polling = new SOLNOTECPolling { backoffMaximum = 2 })
			{
				polling.onTimedout = () =>
				{
					times.Add(watch.ElapsedMilliseconds);
					if (times.Count <= 2) polling.Failed();
					else if (times.Count == 3) polling.Succeeded();
					else done.Set();
				};
				// Start(1) polls every second; each Failed doubles the wait up to backoffMaximum,
				// so both waits after the failures last about 2 s. After Succeeded the wait is
				// back to about 1 s, as the ranges below allow.
				polling.Start(1);
				Assert.True(done.WaitOne(15000));
			}
			Assert.InRange(times[1] - times[0], 1800, 3500);
			Assert.InRange(times[2] - times[1], 1800, 3500);
			Assert.InRange(times[3] - times[2], 800, 1700);
		}
	}
}
