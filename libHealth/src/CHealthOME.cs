namespace libHealth 
{
	using System;
	using System.Collections;
	using Microsoft.Win32;
	using System.IO;

	/// <summary>
	/// O.M.E. => Original Manufacturing Equipment
	/// Retain access to key information from BIOS, Registry and Log files from manufacturing state (OME).
	/// </summary>
	public class CHealthOME : CRegPCHM {
		private const string m_sSubKeyTPHM = @"Software\SOLVIMEX\TPHM";

		/// <summary>
		/// Helper API to indicate if is ACTIVE.
		/// </summary>
		public bool isActiveTPHM()
		{
			bool fIsTphmActive = false;
			try {
				using (RegistryKey rkTphmOME = Registry.LocalMachine.OpenSubKey(m_sSubKeyTPHM)) {
					if (rkTphmOME != null) {
						object objActive = rkTphmOME.GetValue("Active", "0");
						int nVal = int.Parse(objActive.ToString());
						fIsTphmActive = (nVal == 2);
					}
				}
			}
			catch (Exception /*exc*/) {
			}
			return fIsTphmActive;
		}


		/// <summary>
		/// Helper method to test if is installed.
		/// </summary>
		public bool isInstalledTPHM()
		{
			string sDirLogFiles = null;

			return GetDirLogFiles(ref sDirLogFiles);
		}

		/// <summary>
		/// Helper method to get the location of the platform file directory.
		/// </summary>
		public string getDirProgramFiles()
		{
			return Environment.GetEnvironmentVariable("ProgramFiles");
		}

		/// <summary>
		/// Get the directory of the log files from the registry.
		/// </summary>
		public bool GetDirLogFiles(ref string sDirLogFiles)
		{
			bool fOk = false;
			try {				
				using (RegistryKey rkTphmOME = Registry.LocalMachine.OpenSubKey(m_sSubKeyTPHM)) {
					if (rkTphmOME != null) {
						// get the path to the working TPHM log files
						object objPath = rkTphmOME.GetValue("SysDayPath");
						if (objPath != null) {
							sDirLogFiles = objPath.ToString();			
							fOk = true;
						}
					}
				}
			}
			catch (Exception /*exc*/) {
			}
			return fOk;
		}


		/// <summary>
		/// Deprecated:  dynamically retrieve this information each time, do not cache in the registry.
		/// </summary>
		public string[] getListOfLogFiles(string sSerNum, DateTime dtMinimum, DateTime dtMaximum)
		{
			ArrayList alLogFilesInRange = new ArrayList();

			string sDirLogFiles = null;
			bool fHasPath = GetDirLogFiles(ref sDirLogFiles);
			DirectoryInfo diLogFiles = fHasPath ? new DirectoryInfo(sDirLogFiles) : null;
			if (fHasPath && diLogFiles.Exists) {
				FileInfo[] rgFilesAll = diLogFiles.GetFiles("*.Dat");

				CLogFilePCHM LFP = null;
				DateTime dtLogSnapshot;
				foreach (FileInfo fi in rgFilesAll) {
					LFP = new CLogFilePCHM();
					dtLogSnapshot = LFP.getFileDateTime(fi.FullName);
					if (dtMinimum < dtLogSnapshot && dtLogSnapshot <= dtMaximum) {
						alLogFilesInRange.Add(fi.FullName);
					}
				}
			}
			alLogFilesInRange.Sort();

			return (string[])alLogFilesInRange.ToArray(typeof(string));
		}

	}
}
