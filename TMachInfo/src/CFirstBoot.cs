/*
 * Finds the first-boot date by trying the BIOS, then an fbd.sys file in the drivers folder of the
 * system directory and of SysWOW64, then a fixed default. Source records which of these supplied
 * the date, so it is only meaningful after getDateFirstBoot has run.
 */
using System;
using System.IO;

namespace TMachInfo
{
    public class CFirstBoot
    {
        public CFirstBoot()
        {
        }

        private String m_sSource = "";
        public String Source
        {
            get
            {
                return m_sSource;
            }
        }

        const String S_FBD_SOURCE_BIOS = "BIOS";
        const String S_FBD_SOURCE_FBDSYS = "FBD.sys";
        const String S_FBD_SOURCE_NONE = "None";

        private String GetFBDFromBIOS()
        {
            TBIOSCall biosCall = new TBIOSCall();
            return biosCall.GetFirstBootDate();
        }
        /// <summary>
        /// Reads only the first line of the first file that opens and returns the text before the
        /// first '#', e.g. "abc#def" gives "abc". A file that is missing or unreadable is skipped,
        /// and "" is returned if none works.
        /// </summary>
        private String GetFBDFromFbdSys()
        {
            String sDate = "";
            string[] sPathsOS = 
            {
                System.Environment.SystemDirectory, 
                System.Environment.GetEnvironmentVariable("windir")+"\\SysWOW64" };
            // The foreach body is the whole try block, so a failure on one path moves on to the
            // next path.
            foreach(string sPathOS in sPathsOS)
            try
            {
                string sFileName = string.Format("{0}\\Drivers\\fbd.sys", sPathOS);
                using (StreamReader sr = File.OpenText(sFileName))
                {
                    string sLine = sr.ReadLine();
                    string[] sValues = sLine.Split('#');
                    sDate = sValues[0];
                    // The break leaves the foreach once one file has been read, so the SysWOW64
                    // copy is read only when the system-directory copy fails.
                    break;
                }
            }
            catch (System.Exception)
            {
            }

            return sDate;
        }
        /// <summary>
        /// Each fallback runs only when the previous source returned "". Source is set before each
        /// attempt, so it names the source of the returned value.
        /// </summary>
        public String getDateFirstBoot()
        {
            m_sSource = S_FBD_SOURCE_BIOS;

            String sDate = GetFBDFromBIOS();
            if (sDate == "")
            {
                // Look for file in windows System directory
                m_sSource = S_FBD_SOURCE_FBDSYS;
                sDate = GetFBDFromFbdSys();
                if (sDate == "")
                {
                    m_sSource = S_FBD_SOURCE_NONE;
                    sDate = "2001-01-01";
                }
            }
            return sDate;
        }
    }
}
