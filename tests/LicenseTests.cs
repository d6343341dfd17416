/*
 * Covers the static licence helpers. They build names of fields joined by "~" and parse them back,
 * clean up keys, ids and versions, write, list and delete flag files in the licence folders, and
 * read the driver version from an assembly. The tests also cover the debug switch, which follows a
 * flag file, and the home version, which is read from an environment variable. The tests work on
 * real folders and on an environment variable shared by the whole process, so each test removes
 * the flags and the variable it set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
	public class LicenseTests
	{
		/// <summary>
		/// Same waiting scheme as the hub tests: a 50 ms poll, a 10-second deadline, and one last
		/// check after it.
		/// </summary>
		static bool Until(Func<bool> condition)
		{
			for (var limit = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < limit; Thread.Sleep(50)) if (condition()) return true;
			return condition();
		}

		[Fact]
		public void EntryNamesAreBuiltAndParsedBack()
		{
			// The key is trimmed and upper-cased and comes before the sku; with no further fields,
			// no trailing separator is added.
			Assert.Equal("AB-12~S", SOLNOTECLicenseFiles.entryName("S", " ab-12 "));
			string full = SOLNOTECLicenseFiles.entryName("S", "ab", "x y!", "v1.2", "Climate");
			// The id keeps only "xy" from "x y!", the version drops the leading "v", and the
			// fields come in the order key, sku, id, version, bundle.
			Assert.Equal("AB~S~xy~1.2~Climate", full);
			SkuKey sk = SOLNOTECLicenseFiles.parse(full);
			Assert.Equal(new[] { "AB", "S", "xy", "1.2", "Climate" }, new[] { sk.key, sk.sku, sk.id, sk.version, sk.bundle });
			Assert.True(sk.isEntry);
			// An empty id leaves an empty field between two separators, and the lower-case
			// "climate" produces no bundle field, unlike "Climate".
			Assert.Equal("AB~S~~1.2", SOLNOTECLicenseFiles.entryName("S", "ab", "", "1.2", "climate"));
			Assert.True(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.freeName("S", "id"))));
			Assert.False(SOLNOTECLicenseFiles.isFree(sk));
			// A site name built from an empty key parses back to the site sku with an empty key.
			SkuKey site = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.siteName(""));
			Assert.Equal(SOLNOTECLicensePaths.cLicenseSkuSite, site.sku);
			Assert.Equal(string.Empty, site.key);
			// A bundle's sku maps back to its bundle name, and a bundle that is not known gets an
			// empty sku.
			SkuKey bundle = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.bundleName("Complete", "c0ffee"));
			Assert.Equal("Complete", SOLNOTECLicenseFiles.bundleOfSku(bundle.sku));
			Assert.Equal(string.Empty, SOLNOTECLicenseFiles.bundleSku("Other"));
			// Text without separators parses as a bare sku that is not an entry.
			SkuKey plain = SOLNOTECLicenseFiles.parse("plain");
			Assert.False(plain.isEntry);
			Assert.Equal("plain", plain.sku);
		}

		/// <summary>
		/// An empty key becomes cLicenseKeyNone, and "xyz" becomes cLicenseKeyInvalid because it
		/// has characters that are not hex digits.
		/// </summary>
		[Theory]
		[InlineData(" ab-12 ", "AB-12")]
		[InlineData("", SOLNOTECLicensePaths.cLicenseKeyNone)]
		[InlineData("xyz", SOLNOTECLicensePaths.cLicenseKeyInvalid)]
		public void FileKeyPassesOnlyHexKeys(string key, string expected)
		{
			Assert.Equal(expected, SOLNOTECLicenseFiles.fileKey(key));
		}

		[Fact]
		public void FileIdAndVersionKeepTheirCharactersUpToTheirLength()
		{
			// 64 characters is the longest key accepted; at 65 the key is invalid, and lower-case
			// letters are upper-cased.
			Assert.Equal(SOLNOTECLicensePaths.cLicenseKeyInvalid, SOLNOTECLicenseFiles.fileKey(new string('A', 65)));
			Assert.Equal(new string('A', 64), SOLNOTECLicenseFiles.fileKey(new string('a', 64)));
			// The version keeps only digits and dots, so " v1.2-rc3" becomes "1.23", and it is cut
			// to 16 characters.
			Assert.Equal("1.23", SOLNOTECLicenseFiles.fileVersion(" v1.2-rc3"));
			Assert.Equal(16, SOLNOTECLicenseFiles.fileVersion(new string('1', 20)).Length);
			// The id drops the "~" separator, the slash and the spaces, and it is cut to 32
			// characters.
			Assert.Equal("ab9", SOLNOTECLicenseFiles.fileId(" a~b/9 "));
			Assert.Equal(32, SOLNOTECLicenseFiles.fileId(new string('z', 40)).Length);
		}

		[Fact]
		public void FlagsAndEntriesAreWrittenListedAndCleared()
		{
			// The folder is cleared first, so flags left by an earlier run do not change the
			// listing.
			string folder = SOLNOTECLicensePaths.cCBLicense;
			SOLNOTECLicenseFiles.ensureDirs();
			SOLNOTECLicenseFiles.clearFolder(folder);
			SOLNOTECLicenseFiles.writeFlag(folder, SOLNOTECLicenseFiles.entryName("S", "ab", "id"));
			SOLNOTECLicenseFiles.writeFlag(folder, SOLNOTECLicenseFiles.freeName("T"));
			SOLNOTECLicenseFiles.writeFlag(folder, "S");
			Assert.Equal(new[] { "S", "T" }, SOLNOTECLicenseFiles.list(folder).Select(sk => sk.sku).OrderBy(sku => sku));
			Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "S"));
			Assert.False(SOLNOTECLicenseFiles.flagExists(folder, "U"));
			SOLNOTECLicenseFiles.delete(folder, "AB~S~id");
			Assert.Single(SOLNOTECLicenseFiles.list(folder));
			SOLNOTECLicenseFiles.clearFolder(folder);
			Assert.Empty(SOLNOTECLicenseFiles.list(folder));
			// A global flag makes flagExists true for any sku, even "U", which was never written.
			SOLNOTECLicenseFiles.writeFlag(folder, SOLNOTECLicensePaths.cFlagGlobal);
			Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "U"));
			SOLNOTECLicenseFiles.delete(folder, SOLNOTECLicensePaths.cFlagGlobal);
			SOLNOTECLicenseFiles.delete(folder, "S");
			// isDevelopment follows the development flag in the cCBODev folder.
			Assert.False(SOLNOTECLicenseFiles.isDevelopment());
			SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cCBODev, SOLNOTECLicensePaths.cCBDevelopment);
			Assert.True(SOLNOTECLicenseFiles.isDevelopment());
			SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cCBODev, SOLNOTECLicensePaths.cCBDevelopment);
		}

		[Fact]
		public void DriverVersionAndLicenceComeFromTheEmbeddedSource()
		{
			// The library's own assembly carries the embedded source, so it yields a version and a
			// licence requirement. The test assembly does not, and gets an empty version and null.
			Assert.Equal("1.0.0", SOLNOTECLicenseFiles.driverVersion(typeof(SOLNOTECLicenseFiles).Assembly));
			Assert.True(SOLNOTECLicenseFiles.licenseRequired(typeof(SOLNOTECLicenseFiles).Assembly));
			Assert.Equal(string.Empty, SOLNOTECLicenseFiles.driverVersion(typeof(LicenseTests).Assembly));
			Assert.Null(SOLNOTECLicenseFiles.licenseRequired(typeof(LicenseTests).Assembly));
		}

		[Fact]
		public void DebugTurnsOnAndOffByItsFlagFile()
		{
			SOLNOTECLicenseFiles.ensureDirs();
			var changes = new List<bool>();
			var logged = new List<string>();
			// With false as the third argument, the switch starts off and turns on only through
			// its flag file.
			using (var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECLicenseFiles).Assembly, "Test", false))
			{
				debug.onChanged = on => { lock (changes) changes.Add(on); };
				debug.Logger.displayMessage = line => { lock (logged) logged.Add(line); };
				debug.Start();
				Assert.False(debug.isOn);
				Assert.Equal("1.0.0", debug.driverVersion);
				SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cCBDebug, "SOLNOTEC");
				Assert.True(Until(() => { lock (changes) return changes.Contains(true); }));
				debug.Log("hello");
				// Logged lines carry a prefix that ends in ")" before the message text.
				Assert.True(Until(() => logged.Any(line => line.EndsWith(") hello"))));
				SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cCBDebug, "SOLNOTEC");
				Assert.True(Until(() => !debug.isOn));
				// onChanged fires once for each real change: on after the flag is written, off
				// after it is removed.
				lock (changes) Assert.Equal(new[] { true, false }, changes);
			}
		}

		[Fact]
		public void DebugTurnsOnByAlsoOnOrAtStartAndReportsNoUnchangedState()
		{
			SOLNOTECLicenseFiles.ensureDirs();
			var changes = new List<bool>();
			using (var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECLicenseFiles).Assembly, "Test", false))
			using (var permanent = new SOLNOTECDebugSwitch(typeof(SOLNOTECLicenseFiles).Assembly, "Test", true))
			{
				debug.onChanged = on => { lock (changes) changes.Add(on); };
				permanent.onChanged = debug.onChanged;
				// alsoOn keeps this switch on, and the second switch was made with true, so
				// neither should change while the global flag comes and goes.
				debug.alsoOn = () => true;
				debug.Start();
				permanent.Start();
				Assert.True(debug.isOn);
				SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cCBDebug, SOLNOTECLicensePaths.cFlagGlobal);
				// The pauses give the flag watch time to react, so a spurious change would show up
				// in the list.
				Thread.Sleep(2500);
				SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cCBDebug, SOLNOTECLicensePaths.cFlagGlobal);
				Thread.Sleep(1500);
				// Across both switches only a single true is reported, because a state that did
				// not change raises no event.
				Assert.True(debug.isOn && permanent.isOn);
				lock (changes) Assert.Equal(new[] { true }, changes);
			}
		}

		[Fact]
		public void HomeVersionIsUnknownWithoutAVerAnswerAndReadFromOne()
		{
			// With the variable cleared the version is unknown, and atLeast with true as its third
			// argument still returns true.
			Environment.SetEnvironmentVariable("CRESTRON_VERSION", null);
			Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
			Assert.True(SOLNOTECHomeVersion.atLeast(9, 9, true));
			// The version comes from the "OS Version:" line, not from the later "Version: 9.9.9"
			// line.
			Environment.SetEnvironmentVariable("CRESTRON_VERSION", "Controller\nOS Version: 2.8.1 (build 7)\nVersion: 9.9.9");
			try
			{
				Assert.Equal("2.8.1 (build 7)", SOLNOTECHomeVersion.version());
				Assert.True(SOLNOTECHomeVersion.atLeast(2, 8));
				Assert.True(SOLNOTECHomeVersion.atLeast(1, 9));
				// 2.8.1 meets 2.8, and also meets 1.9 because the major number is higher, but it
				// falls short of 2.9.
				Assert.False(SOLNOTECHomeVersion.atLeast(2, 9, true));
			}
			finally
			{
				// Clears the variable even if an assertion fails, so other tests see it unset.
				Environment.SetEnvironmentVariable("CRESTRON_VERSION", null);
			}
		}
	}
}
