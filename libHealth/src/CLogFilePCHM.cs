/*
 * Reads the date a log file's name carries in its last twelve characters, falling back to a date
 * 180 days before now.
 */
namespace libHealth {
	using System;
    using System.IO;

	/// <summary>
	/// Utilities to access PC Health Information Log Files.
	/// </summary>
	public class CLogFilePCHM {
        public bool m_fDebug;

		public DateTime getFileDateTime(string sPathLogFile)
        {
			FileInfo fiLogFile = new FileInfo(sPathLogFile);
			int nDateTailLen = 12;
			string sName = fiLogFile.Name;
			// The first eight of these twelve characters are read as yyyyMMdd and the last four
			// are not checked; a shorter name, non-digits or an impossible date give the fallback,
			// which lies outside the default posting window.
			string sNameDateTail = sName.Length >= nDateTailLen ? sName.Substring(sName.Length - nDateTailLen) : sName;
			
			DateTime dt = default(DateTime);
			try {
				if (sNameDateTail.Length == nDateTailLen) {
					string sYear  = sNameDateTail.Substring(0, 4);
					string sMonth = sNameDateTail.Substring(4, 2);
					string sDay   = sNameDateTail.Substring(6, 2);
					int nYear  = int.Parse(sYear);
					int nMonth = int.Parse(sMonth);
					int nDay   = int.Parse(sDay);
					
					dt = new DateTime(nYear, nMonth, nDay);
				} else {
					dt = DateTime.Now - new TimeSpan(30 * 6, 0, 0, 0, 0);
				}
			}
			catch (Exception) {
				dt = DateTime.Now - new TimeSpan(30 * 6, 0, 0, 0, 0);
			}
			return dt;
        }       
	}
}
