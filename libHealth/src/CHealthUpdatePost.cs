/*
 * Selects the log files whose names date them inside a recent window of days and uploads them one
 * at a time, recording each success so the next run starts after it. GetLogFilesToPost builds a
 * sorted path list through CHealthOME, and PostLogFiles(string[]) sends each file through
 * CPostLogFile with the stored URL, proxy, serial and part numbers. The last-transferred date in
 * the registry links the runs: it bounds the window and is rewritten after every successful post.
 */
namespace libHealth {
	using System;
	
	/// <summary>
	/// Attempt to post PCHM data from the period of time after the 
	/// latest data was retrieved.
	/// </summary>
    public class CHealthUpdatePost {


		public int m_nDaysPreviousMax { get; set; }

		public int m_nDaysPreviousMin { get; set; }

		public string m_sSerNum { get; set; }

		public string m_sPartNum { get; set; }

		public string m_sUpdateURL { get; set; }

		/// <summary>
		/// Delay between files postings.
		/// </summary>
		public int m_nDelayPostMS { get; set; }


		/// <summary>
		/// Defaults give a window from 14 to 2 days back and a one-second pause between posts; the
		/// update URL comes from the registry or its built-in default.
		/// </summary>
		public CHealthUpdatePost() {
			m_nDaysPreviousMax = 14;
			m_nDaysPreviousMin = 2;
			m_nDelayPostMS = 1000;

			m_sSerNum = @"ser.num.12345";
			m_sPartNum = @"part.num.abc";

			CHealthOME cOME = new CHealthOME();
			string sUpdateURL = null;
			cOME.GetHealthUpdateURL(ref sUpdateURL);
			m_sUpdateURL = sUpdateURL;		
		}

		private string m_sProxyURL;

        public bool SetProxyURL(string sProxyURL)
        {
            m_sProxyURL = sProxyURL;
            return (true);
        }

        /// <summary>
        /// Any exception is swallowed and gives false; an empty file list also gives false, because
        /// the posting loop never runs.
        /// </summary>
        public bool PostLogFiles(int nDaysPreviousMin, int nDaysPreviousMax)
        {
            m_nDaysPreviousMin = nDaysPreviousMin;
            m_nDaysPreviousMax = nDaysPreviousMax;

            bool fOk = false;
            try
            {
                string[] rgsLogFilesToPost = null;                
                GetLogFilesToPost(ref rgsLogFilesToPost);
                
                fOk = PostLogFiles(rgsLogFilesToPost);
            }
            catch (Exception exc)
            {
            }
            return (fOk);
        }

		public bool PostLogFiles(string[] rgsPathLog)
		{
            bool fAllSucceeded = false;

			string sPathLogLast = null;
            
			// Files go in sorted path order, and the first failed post stops the loop, leaving the
			// recorded date at the last file that did go out.
			foreach (string sPathLog in rgsPathLog) {
				string sResp = null;

				CPostLogFile pLog = new CPostLogFile();
				pLog.SetProxyURL(this.m_sProxyURL);

                bool fPosted = pLog.PostFileURL(ref sResp, m_sUpdateURL, sPathLog, m_sSerNum, m_sPartNum);			
				if (fPosted) {
					sPathLogLast = sPathLog;
					fAllSucceeded = true;
					CHealthOME cOME = new CHealthOME();
					// Recording after each file rather than at the end keeps earlier progress if a
					// later post fails.
					cOME.UpdateLastFileTransferred(sPathLogLast);
				} else {
					fAllSucceeded = false;
					break;
				}
				System.Threading.Thread.Sleep(m_nDelayPostMS);
			}

			return fAllSucceeded;
		}



		/// <summary>
		/// Character-based output of temp file.
		/// </summary>
		public bool DumpLogFileDetail(string sPathLogLast)
		{
			CHealthOME cOME = new CHealthOME();
			// A null path writes nothing; the method returns true either way.
			if (sPathLogLast != null) {
				CLogFilePCHM logFile = new CLogFilePCHM();
				DateTime dtFileLast = logFile.getFileDateTime(sPathLogLast);
				Console.WriteLine(@"<logFile sPathLogLast='{0}'/>", sPathLogLast);
				Console.WriteLine("\t" + @"<param dtFileLog='{0}'/>", dtFileLast.ToLongDateString());
				Console.WriteLine("\t" + @"<param dtFileLog.Year='{0}'/>", dtFileLast.Year);
				Console.WriteLine("\t" + @"<param dtFileLog.Month='{0}'/>", dtFileLast.Month);
				Console.WriteLine("\t" + @"<param dtFileLog.Day='{0}'/>", dtFileLast.Day);

				DateTime dtLastXferLog = default(DateTime);
				cOME.GetDateTimeLastFileTransferred(ref dtLastXferLog);
				Console.WriteLine("\t" + @"<param dtLastLogFile='{0}'/>", dtLastXferLog.ToLongDateString());
            }
			return (true);
		}


		/// <summary>
		/// Data is relative to time, so build a dynamic list of files recently updated.
		/// </summary>
		public bool GetLogFilesToPost(ref string[] rgsFilesToPost)
		{
			CHealthOME cOME = new CHealthOME();
			DateTime dtLastXfer = DateTime.Now;
			cOME.GetDateTimeLastFileTransferred(ref dtLastXfer);

			// With the defaults the window starts 14 days back, moves forward to the last transfer
			// date if that is later, and ends 2 days back; a file's date must be after the start,
			// so the day last transferred is not posted again.
			DateTime dtMinimum = DateTime.Now - new TimeSpan(m_nDaysPreviousMax, 0, 0, 0, 0);
			if (dtMinimum < dtLastXfer) {
				dtMinimum = dtLastXfer;
			}

			DateTime dtMaximum = DateTime.Now - new TimeSpan(m_nDaysPreviousMin, 0, 0, 0, 0);
			rgsFilesToPost = cOME.getListOfLogFiles(m_sSerNum, dtMinimum, dtMaximum);
			if (rgsFilesToPost.Length <= 0) {
				return false;
			}
			return true;
		}

    }
}
