namespace libHealth {
	using System;
	using Microsoft.Win32;


	/// <summary>
	/// Registry settings for PCHM.
	/// </summary>
	public class CRegPCHM {
		protected static string m_sSubKeyHealth = @"Software\SOLVIMEX\TSU\Health";

		public bool UpdateLastFileTransferred(string sPathLogFile)
		{
			CLogFilePCHM logFile = new CLogFilePCHM();
			DateTime dt = logFile.getFileDateTime(sPathLogFile);

			bool fSuccess = false;
			try {
				using (RegistryKey rh = Registry.LocalMachine.OpenSubKey(m_sSubKeyHealth, true)) { // open for updating..			
					rh.SetValue("sDateTimeLastLogFile", dt.ToShortDateString());
					
					// non-localized short format "YYYYMMDD"
					rh.SetValue("LastUpdatedLogFileDate", dt.ToString("yyyyMMdd"));
				}

				fSuccess = true;
			}
			catch (Exception /*exc*/) {
			}
			return fSuccess;
		}


		public bool GetDateTimeLastFileTransferred(ref DateTime dtLast)
		{
			dtLast = new DateTime(2009, 01, 01);

			try {
				using (RegistryKey rh = Registry.LocalMachine.OpenSubKey(m_sSubKeyHealth)) {
					if (rh != null) {
						string sDTLast = rh.GetValue("sDateTimeLastLogFile").ToString();
						dtLast = DateTime.Parse(sDTLast);
					}
				}
			}
			catch (Exception /*exc*/) {
			}
			return true;
		}



		public bool GetHealthUpdateURL(ref string sUpdateHealthDataURL)
		{
			sUpdateHealthDataURL = @"http://health.updates.example/HealthWS/Update.ashx";

			bool fOk = false;
			try {
				using (RegistryKey rkHealth = Registry.LocalMachine.OpenSubKey(m_sSubKeyHealth)) {
					if (rkHealth != null) {
						sUpdateHealthDataURL = rkHealth.GetValue("sHealthUpdateURL", sUpdateHealthDataURL).ToString();
						fOk = true;
					}
				}
			}
			catch (Exception /*exc*/) {
			}
			return fOk;
		}

		/// <summary>
		/// Posting PC Health data to the CIS website is controlled via TSU.
		/// This method will check TSU settings to see if is allowed.
		/// </summary>
		public bool hasUserAcceptedDataCollectionAgreementTSU()
		{
			bool fHasAccepted = false;
			try {				
				using (RegistryKey rkTsu = Registry.LocalMachine.OpenSubKey(@"Software\Solvimex\TSU\Plugins\pchealthinfo\Settings")) {
					if (rkTsu != null) {
						object objHDT = rkTsu.GetValue("HealthDataTransfer", "0");
						int nVal = int.Parse(objHDT.ToString());
						fHasAccepted = (nVal == 2);
					}
				}
			}
			catch (Exception /*exc*/) {
			}
			return fHasAccepted;
		}

		/// <summary>
		/// Helper method to check if the application is installed.
		/// </summary>
		public bool isInstalledTPCHM()
		{
			bool fIsInstalled = false;
			try {
				using (RegistryKey rkHealth = Registry.LocalMachine.OpenSubKey(m_sSubKeyHealth)) {
					fIsInstalled = (rkHealth != null);
				}
			}
			catch (Exception /*exc*/) {
			}
			return fIsInstalled;
		}

		/// <summary>
		/// Test API to see if data should be posted
		/// </summary>
		public bool isEnabledTPCHM()
		{
			bool fIsUpdateEnabled = false;
			try {
				if (isInstalledTPCHM()) {					
					using (RegistryKey rkHealth = Registry.LocalMachine.OpenSubKey(m_sSubKeyHealth)) {
						object objEnabled = rkHealth.GetValue("fEnabledHealthUpdate", "false");
						fIsUpdateEnabled = bool.Parse(objEnabled.ToString());
					}
				}
			}
			catch (Exception /*exc*/) {
			}
			return fIsUpdateEnabled;
		}
	}
}
