using System;
using System.Diagnostics;
using System.IO;

namespace PrivotixXmlData
{
	// Information on a downloaded component package.
	public static class CompPkgInfo
	{
		private const string S_TC_INSTALLER = "PrivotixInstaller";

		// True when the package was built with the component installer
		// (PrivotixInstaller, named in the file's version resource): such a package
		// unpacks itself and is installed alone.
		public static bool IsTCInstaller(string sPackageFilePath)
		{
			if (!File.Exists(sPackageFilePath))
			{
				return false;
			}

			FileVersionInfo fviPackage = FileVersionInfo.GetVersionInfo(sPackageFilePath);
			return string.Equals(fviPackage.InternalName, S_TC_INSTALLER, StringComparison.OrdinalIgnoreCase) ||
				   string.Equals(fviPackage.ProductName, S_TC_INSTALLER, StringComparison.OrdinalIgnoreCase);
		}
	}	// class CompPkgInfo
}	// namespace PrivotixXmlData
