/*
 * File helpers over one folder and a file name in it. Errors are thrown to the caller, which
 * reports them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SOLNOTEC.Support
{
	public static class SOLNOTECFile
	{
		public static void EnsureDirectory(string folder)
		{
			Directory.CreateDirectory(folder);
		}

		/// <summary>
		/// The names, without the folder, of the files that match an ordinary file pattern such as
		/// *~*.
		/// </summary>
		public static List<string> List(string folder, string pattern)
		{
			return Directory.GetFiles(folder, pattern).Select(Path.GetFileName).ToList();
		}

		public static bool Exists(string folder, string name)
		{
			return File.Exists(Path.Combine(folder, name));
		}

		/// <summary>
		/// Writes a temporary file beside the name, then moves it over the name, so a reader sees
		/// either the old text or the whole new one.
		/// </summary>
		public static void WriteAtomic(string folder, string name, string text)
		{
			string path = Path.Combine(folder, name);
			string temp = path + @".tmp";
			File.WriteAllText(temp, text);
			if (File.Exists(path)) File.Replace(temp, path, null);
			else File.Move(temp, path);
		}

		public static void Delete(string folder, string name)
		{
			File.Delete(Path.Combine(folder, name));
		}
	}
}
