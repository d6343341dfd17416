/*
 * One licence entry as SOLNOTECLicenseFiles.parse reads it from a file name.
 */
namespace SOLNOTEC.License
{
	public class SkuKey
	{
		public string sku = string.Empty;
		public string key = string.Empty;
		public string id = string.Empty;
		public string version = string.Empty;
		public string bundle = string.Empty;
		public bool isEntry = false;
	}
}
