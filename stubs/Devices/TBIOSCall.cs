// Stand-in for the BIOS call that reads the first boot date (behind CFirstBoot); no such BIOS here.
// The date (e.g. 2026-03-15) is the first line of the file named by the environment variable
// TMACHINFO_FIRSTBOOT_DATA. No file = no BIOS date: "" and CFirstBoot's own fall-backs run.
using System;
using System.IO;

namespace TMachInfo
{
    class TBIOSCall
    {
        public String GetFirstBootDate()
        {
            string sPathData = Environment.GetEnvironmentVariable("TMACHINFO_FIRSTBOOT_DATA");
            if (String.IsNullOrEmpty(sPathData) || !File.Exists(sPathData))
                return "";
            using (StreamReader sr = File.OpenText(sPathData))
            {
                string sLine = sr.ReadLine();
                return (sLine == null) ? "" : sLine.Trim();
            }
        }
    }
}
