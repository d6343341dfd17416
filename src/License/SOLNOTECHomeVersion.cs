/*
 * Reads the control system's firmware version by sending the VER console command and caches it for
 * all callers; every access runs under one lock. Until a read succeeds each call retries. After
 * three failures, a new try is made at most once per 60000 ms of Environment.TickCount.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
	public static class SOLNOTECHomeVersion
	{
		public static Action<string> onConsole;
		public static Action<string, Exception> onException;
		private static int versionMajor = 0;
		private static int versionMinor = 0;
		private static int tries = 0;
		private static int tryTicks = 0;
		private static readonly object locker = new object();
		private static string versionValue = string.Empty;
		
		public static string version()
		{
			onConsole?.Invoke(@"SOLNOTECHomeVersion.version");
			lock (locker)
			{
				Get();
				return versionValue;
			}
		}

		/// <summary>
		/// Returns unknown while no version has been read. Example: a cached 2.8 gives true for
		/// (2,8) and (1,9), and false for (2,9).
		/// </summary>
		public static bool atLeast(int major, int minor, bool unknown = false)
		{
			onConsole?.Invoke(@"SOLNOTECHomeVersion.atLeast(" + major + @"," + minor +@")");
			lock (locker)
			{
				Get();
				if (versionValue == string.Empty) return unknown;
				return ((versionMajor > major) || ((versionMajor == major) && (versionMinor >= minor)));
			}
		}

		private static void Get()
		{
			if (versionValue != string.Empty) return;
			if ((tries >= 3) && ((Environment.TickCount - tryTicks) < 60000)) return;
			tries++;
			tryTicks = Environment.TickCount;
			onConsole?.Invoke(@"SOLNOTECHomeVersion.Get()::" + tries);
			try
			{
				string response = string.Empty;
				bool success = CrestronConsole.SendControlSystemCommand(@"VER", ref response);
				Match result = Parse(response);
				onConsole?.Invoke(@"SOLNOTECHomeVersion.Get::" + success + @"/" + result.Success);
				if (!result.Success) return;
				versionMajor = int.Parse(result.Groups[2].Value);
				versionMinor = int.Parse(result.Groups[3].Value);
				versionValue = result.Groups[1].Value;
			}
			catch (Exception e)
			{
				onException?.Invoke(@"SOLNOTECHomeVersion.Get", e);
			}
		}

		/// <summary>
		/// The OS Version: label is tried before the plain Version: label. Group 1 keeps the text
		/// from the first number to the end of the line, and groups 2 and 3 hold the major and
		/// minor numbers. Example: "Version: 1.2.3 x" gives 1.2.3 x, major 1, minor 2.
		/// </summary>
		private static Match Parse(string response)
		{
			onConsole?.Invoke(@"SOLNOTECHomeVersion.Parse()");
			Match result = Match.Empty;
			foreach (string pattern in new[] { @"OS Version:", @"Version:" })
			{
				result = Regex.Match(response ?? string.Empty, Regex.Escape(pattern) + @"\s*((\d+)\.(\d+)\.(\d+).*)");
				if (result.Success) break;
			}
			return result;
		}
	}
}
