/*
 * The folders, marker names and patterns that the licence and debug classes share. The folders are
 * relative, under one user folder, so that a run keeps them inside its working folder. The key
 * markers hold letters that no key passed by fileKey holds, and no ~, so parse reads them back.
 */
namespace SOLNOTEC.License
{
	public static class SOLNOTECLicensePaths
	{
		public const string cCBLicense = @"user/License";
		public const string cCBODev = @"user/ODev";
		public const string cCBDebug = @"user/Debug";
		public const string cCBDevelopment = @"development";
		public const string cFlagGlobal = @"global";
		public const string cLicenseKeyNone = @"NONE";
		public const string cLicenseKeyInvalid = @"INVALID";
		public const string cLicenseKeyFree = @"FREE";
		public const string cLicenseSkuSite = @"SITE";
		public const string cSkuPrefixBundle = @"BUNDLE-";
		public static readonly string[] cBundles = { @"Climate", @"Complete" };
		/// <summary>
		/// Read from the driver's embedded source: "@version 1.0.0" gives the version, and
		/// "@requires licence" says a licence is needed.
		/// </summary>
		public const string cPatternAT = @"@version\s+([0-9][0-9.]*)";
		public const string cPatternJV = @"@requires\s+(\w+)";
	}
}
