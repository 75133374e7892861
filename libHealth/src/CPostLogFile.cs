/*
 * Compresses one log file into a temporary gzip file and uploads it with WebClient, passing the
 * file name, serial and part numbers as query fields.
 */
namespace libHealth {
    using System;
    using System.IO;
    using System.Net;
    using System.Text;

    public class CPostLogFile {
        private string m_sProxyURL;

        public bool SetProxyURL(string sProxyURL)
        {
            m_sProxyURL = sProxyURL;
            return(true);
        }

        /// <summary>
        /// Perform a POST of the gzip-compressed log file.
        /// </summary>
        public bool PostFileURL(ref string sResp, string sReqURL, string sFile, string sSerNum, string sPartNum)
		{
			bool fOk = false;
			WebClient wc = null;
			string sPathTemp = null;
			try {
				wc = new WebClient();
				wc.QueryString["sFileOrig"] = Path.GetFileName(sFile);
				wc.QueryString["sSerNum"]   = sSerNum;
				wc.QueryString["sPartNum"]  = sPartNum;
            
                if (m_sProxyURL != null)
                {
                    wc.Proxy = new WebProxy(m_sProxyURL);
                }
			
				sPathTemp = Path.GetTempFileName();

				// These using blocks close the gzip stream and both files before the upload, so
				// the whole archive is on disk when it is sent.
				using (Stream input = File.OpenRead(sFile)) {
					using (Stream output = File.OpenWrite(sPathTemp)) {
						using (Stream gzipStream = new CGZipStream(output, Path.GetFileName(sFile) + ".gzip", true)) {  					
							CGZipStream.CopyStream(gzipStream, input);
                        }
					}
				}
			
				wc.QueryString["sFmtFile"] = "gzip";

				byte[] rgResp = wc.UploadFile(sReqURL, sPathTemp);
			
				sResp = Encoding.UTF8.GetString(rgResp);
				fOk = true;
			}
			catch (Exception /*exc*/) {
				// A failure in reading, compressing or the request leaves this marker as the
				// response and returns false; the temporary file is deleted whenever it was
				// created.
				sResp = "<ErrorPostFile/>";
			}
			finally {
				if (sPathTemp != null) {
					File.Delete(sPathTemp);
				}
				if (wc != null) {
					wc.Dispose();
				}
			}
			return (fOk);
        }
    }
}
