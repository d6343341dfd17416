/*
 * Stand-in for the controller's console, which is a host that isn't here: only the members that
 * the library calls. VER answers with the text of the CRESTRON_VERSION environment variable.
 */
using System;

namespace Crestron.SimplSharp
{
	public static class CrestronConsole
	{
		public static void PrintLine(string message)
		{
			Console.WriteLine(message);
		}

		/// <summary>
		/// Only VER is known, and only while CRESTRON_VERSION is set; anything else answers false
		/// with an empty response.
		/// </summary>
		public static bool SendControlSystemCommand(string command, ref string response)
		{
			string version = Environment.GetEnvironmentVariable(@"CRESTRON_VERSION");
			response = ((command == @"VER") && (version != null)) ? version : string.Empty;
			return ((command == @"VER") && (version != null));
		}
	}

	public static class CrestronEnvironment
	{
		public static string NewLine { get { return Environment.NewLine; } }
	}
}
