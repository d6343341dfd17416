/*
 * Builds, parses and manages the names of license, flag and debug marker files, and reads values
 * from a source resource embedded in a driver assembly. A license entry name joins key, sku, id,
 * version and bundle with ~, after the key, id, version and bundle are cleaned by fileKey, fileId,
 * fileVersion and isBundle. parse splits such a name back into a SkuKey. The methods that touch
 * files or resources report exceptions through onException and return an empty or false result
 * rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
	public static class SOLNOTECLicenseFiles
	{
		public static Action<string> onConsole;
		public static Action<string, Exception> onException;

		/// <summary>
		/// Directories are created in turn; a failure skips the rest and is reported.
		/// </summary>
		public static void ensureDirs()
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.ensureDirs");
			try
			{
				SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cCBLicense);
				SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cCBODev);
				SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cCBDebug);
			}
			catch (Exception e)
			{
				onException?.Invoke(@"SOLNOTECLicenseFiles.ensureDirs", e);
			}
		}
		
		public static void clearFolder(string folder)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.clearFolder(" + folder + @")");
			try
			{
				// Deletes every entry the *~* listing returns; a failed delete is reported by delete
				// itself, and the loop goes on.
				foreach (string file in SOLNOTECFile.List(folder, @"*~*"))
				{
					delete(folder, file);
				}
			}
			catch (Exception e)
			{
				onException?.Invoke(@"SOLNOTECLicenseFiles.clearFolder", e);
			}
		}

		public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "")
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.entryName(" + sku + @"," + id + @"," + version + @"," + bundle + @")");
			return fileName(fileKey(key), sku, id, version, bundle);
		}

		/// <summary>
		/// Trailing empty parts are dropped, but inner ones are kept so each part stays at the
		/// position parse reads it from. Example: key ABC, sku S, no id and version 1.2 give
		/// ABC~S~~1.2; a valid bundle B with no id or version gives ABC~S~~~B.
		/// </summary>
		private static string fileName(string key, string name, string id, string version, string bundle)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.fileName(" + name + @"," + id + @"," + version + @"," + bundle + @")");
			string result = key + @"~" + name;
			string fileId = SOLNOTECLicenseFiles.fileId(id);
			string fileVersion = SOLNOTECLicenseFiles.fileVersion(version);
			string fileBundle = isBundle(bundle) ? bundle : string.Empty;
			if (fileBundle != string.Empty) return result + @"~" + fileId + @"~" + fileVersion + @"~" + fileBundle;
			if (fileVersion != string.Empty) return result + @"~" + fileId + @"~" + fileVersion;
			if (fileId != string.Empty) return result + @"~" + fileId;
			return result;
		}

		/// <summary>
		/// Keeps only digits and dots, up to 16 characters. Example: " v1.2-rc3" gives 1.23.
		/// </summary>
		public static string fileVersion(string version)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.fileVersion");
			string result = string.Empty;
			string value = (version ?? string.Empty).Trim();
			for (int i = 0; i < value.Length; i++)
			{
				char c = value[i];
				if (result.Length == 16) break;
				if ((c == '.') || ((c >= '0') && (c <= '9'))) result += c;
			}
			return result;
		}

		/// <summary>
		/// Keeps only ASCII letters and digits, up to 32 characters, so an id cannot add ~ or path
		/// characters to a name.
		/// </summary>
		public static string fileId(string id)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.fileId");
			string result = string.Empty;
			string value = (id ?? string.Empty).Trim();
			for (int i = 0; i < value.Length; i++)
			{
				char c = value[i];
				if (result.Length == 32) break;
				if ((c >= '0') && (c <= '9') || (c >= 'A') && (c <= 'Z') || (c >= 'a') && (c <= 'z')) result += c;
			}
			return result;
		}

		/// <summary>
		/// Returns the trimmed key upper-cased when it has at most 64 characters, all of them 0-9,
		/// A-F or dashes. A blank key gives the none marker, and any other key gives the invalid
		/// marker. Example: " ab-12 " gives AB-12, and "xyz" gives the invalid marker.
		/// </summary>
		public static string fileKey(string key)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.fileKey");
			string value = (key ?? string.Empty).Trim().ToUpper();
			if (value == string.Empty) return SOLNOTECLicensePaths.cLicenseKeyNone;
			if (value.Length > 64) return SOLNOTECLicensePaths.cLicenseKeyInvalid;
			foreach (char c in value)
			{
				if (c == '-') continue;
				if ((c >= '0') && (c <= '9')) continue;
				if ((c >= 'A') && (c <= 'F')) continue;
				return SOLNOTECLicensePaths.cLicenseKeyInvalid;
			}
			return value;
		}

		public static string freeName(string sku, string id = "", string version = "")
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.freeName(" + sku + @"," + id + @"," + version + @")");
			return fileName(SOLNOTECLicensePaths.cLicenseKeyFree, sku, id, version, string.Empty);
		}

		/// <summary>
		/// Only parsed entries count, and the key is compared ordinally against the free key
		/// marker.
		/// </summary>
		public static bool isFree(SkuKey sk)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.isFree(" + sk.sku + @")");
			return (sk.isEntry && string.Equals(sk.key, SOLNOTECLicensePaths.cLicenseKeyFree, StringComparison.Ordinal));
		}

		public static string siteName(string key)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.siteName");
			return entryName(SOLNOTECLicensePaths.cLicenseSkuSite, key);
		}

		public static bool isBundle(string bundle)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.isBundle(" + bundle + @")");
			// The bundle must match an entry of the bundle list exactly, so case matters.
			return (!string.IsNullOrEmpty(bundle) && (Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0));
		}

		public static string bundleSku(string bundle)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.bundleSku(" + bundle + @")");
			if (!isBundle(bundle)) return string.Empty;
			return SOLNOTECLicensePaths.cSkuPrefixBundle + bundle;
		}

		/// <summary>
		/// Inverse of bundleSku: returns the bundle whose prefixed sku equals the argument
		/// ordinally, or empty when none does.
		/// </summary>
		public static string bundleOfSku(string sku)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.bundleOfSku(" + sku + @")");
			foreach (string bundle in SOLNOTECLicensePaths.cBundles)
			{
				if (string.Equals(sku, SOLNOTECLicensePaths.cSkuPrefixBundle + bundle, StringComparison.Ordinal)) return bundle;
			}
			return string.Empty;
		}

		public static string bundleName(string bundle, string key)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.bundleName(" + bundle + @")");
			return entryName(bundleSku(bundle), key);
		}
		
		public static void writeFlag(string folder, string name)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.writeFlag(" + folder + @","  + name + @")");
			touchFile(folder, name);
		}

		/// <summary>
		/// An existing file is left as it is; otherwise an empty file is written through
		/// WriteAtomic.
		/// </summary>
		private static void touchFile(string folder, string file)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.touchFile(" + folder + @","  + file + @")");
			try
			{
				if (SOLNOTECFile.Exists(folder, file)) return;
				SOLNOTECFile.WriteAtomic(folder, file, string.Empty);
			}
			catch (Exception e)
			{
				onException?.Invoke(@"SOLNOTECLicenseFiles.touchFile", e);
			}
		}
		
		public static void delete(string folder, string name)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.delete(" + folder + @","  + name + @")");
			try
			{
				SOLNOTECFile.Delete(folder, name);
			}
			catch (Exception e)
			{
				onException?.Invoke(@"SOLNOTECLicenseFiles.delete", e);
			}
		}

		/// <summary>
		/// Names with 2 to 5 parts separated by ~ are entries; any other name becomes the sku
		/// whole, with isEntry false. The none marker in the key position reads back as an empty
		/// key. Example: ABC~S~~1.2 gives key ABC, sku S, an empty id and version 1.2.
		/// </summary>
		public static SkuKey parse(string name)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.parse(" + name + @")");
			string[] parts = (name ?? string.Empty).Split('~');
			bool isEntry = ((parts.Length >= 2) && (parts.Length <= 5));
			return new SkuKey
			{
				sku = isEntry ? parts[1] : name ?? string.Empty,
				key = (isEntry && (parts[0] != SOLNOTECLicensePaths.cLicenseKeyNone) ? parts[0] : string.Empty),
				id = ((isEntry && (parts.Length >= 3)) ? parts[2] : string.Empty),
				version = ((isEntry && (parts.Length >= 4)) ? parts[3] : string.Empty),
				bundle = ((isEntry && (parts.Length == 5)) ? parts[4] : string.Empty),
				isEntry = isEntry,
			};
		}
		
		/// <summary>
		/// A listing failure returns the entries parsed so far.
		/// </summary>
		public static List<SkuKey> list(string folder)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.list(" + folder + @")");
			List<SkuKey> result = new List<SkuKey>();
			try
			{
				foreach (string file in SOLNOTECFile.List(folder, @"*~*"))
				{
					result.Add(parse(file));
				}
			}
			catch (Exception e)
			{
				onException?.Invoke(@"SOLNOTECLicenseFiles.list", e);
			}
			return result;
		}
		
		public static string driverVersion(Assembly assembly)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.driverVersion");
			// The pattern's first group is the version; no match, or no readable resource, gives
			// an empty string.
			Match result = Regex.Match(read(assembly), SOLNOTECLicensePaths.cPatternAT);
			if (!result.Success) return string.Empty;
			return result.Groups[1].Value;			
		}

		/// <summary>
		/// Returns null when the pattern is not found, true when its first group is licence in any
		/// case, and false for any other match.
		/// </summary>
		public static bool? licenseRequired(Assembly assembly)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.licenseRequired");
			Match result = Regex.Match(read(assembly), SOLNOTECLicensePaths.cPatternJV, RegexOptions.IgnoreCase);
			if (!result.Success) return null;
			return string.Equals(result.Groups[1].Value, @"licence", StringComparison.OrdinalIgnoreCase);			
		}

		/// <summary>
		/// Reads the first manifest resource whose name ends with the assembly name plus .cs,
		/// ignoring case. A missing resource or a read error gives an empty string.
		/// </summary>
		private static string read(Assembly assembly)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.read");
			try
			{
				string name = assembly.GetName().Name + @".cs";
				foreach (var resourceName in assembly.GetManifestResourceNames())
				{
					if (resourceName.EndsWith(name, StringComparison.OrdinalIgnoreCase))
					{
						using (Stream stream = assembly.GetManifestResourceStream(resourceName))
						{
							using (StreamReader reader = new StreamReader(stream))
							{
								return reader.ReadToEnd();
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				onException?.Invoke(@"SOLNOTECLicenseFiles.read", e);
			}
			return string.Empty;
			
		}

		public static bool isDevelopment()
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.isDevelopment");
			try
			{
				// Development mode means the marker file exists in the cCBODev folder; an error
				// counts as no marker.
				return SOLNOTECFile.Exists(SOLNOTECLicensePaths.cCBODev, SOLNOTECLicensePaths.cCBDevelopment);
			}
			catch (Exception e)
			{
				onException?.Invoke(@"SOLNOTECLicenseFiles.isDevelopment", e);
			}
			return false;
		}

		/// <summary>
		/// True when either the sku's own flag file or the global flag file exists in the folder; a
		/// lookup error gives false.
		/// </summary>
		public static bool flagExists(string folder, string sku)
		{
			onConsole?.Invoke(@"SOLNOTECLicenseFiles.flagExists(" + folder + @"," + sku + @")");
			try
			{
				if (SOLNOTECFile.Exists(folder, sku)) return true;
				if (SOLNOTECFile.Exists(folder, SOLNOTECLicensePaths.cFlagGlobal)) return true;
			}
			catch (Exception e)
			{
				onException?.Invoke(@"SOLNOTECLicenseFiles.flagExists", e);
			}
			return false;
		}
	}
}
