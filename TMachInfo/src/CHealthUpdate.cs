/*
 * Starts a background upload of log files through CHealthUpdatePost when health collection is
 * enabled, accepted and installed. It also stores an update URL and an enabled flag, read from an
 * RSS-style XML document, in the registry. PostLogFilesIfEnabled puts the URL and the part and
 * serial numbers into static fields just before starting the worker thread that reads them. A
 * named global mutex stops two uploads from overlapping across the machine. SetProxyURL must be
 * called before a thread starts for the proxy to apply.
 */
using System;
using System.Security.Cryptography;
using libHealth;
using Microsoft.Win32;
using System.Xml;
using System.Threading;

namespace TMachInfo
{
    public class CHealthUpdate
    {
        /// <summary>
        /// Static, so the setting applies to every upload started afterwards in this process.
        /// </summary>
        private static string m_sProxyURL = null;
        public static void SetProxyURL(string sProxyURL)
        {
            m_sProxyURL = sProxyURL;
        }
        /// <summary>
        /// Static fields filled by PostLogFilesIfEnabled right before the worker thread starts and
        /// reads them.
        /// </summary>
        private static string m_sURL;
        private static string m_sNumPart;
        private static string m_sNumSer;
        public static void __UpdateThread()
        {
            bool fNewMutex;
            String sMutexName = @"Global\TMachInfo.HealthUpdateThread";
            // The "Global\" prefix places the mutex in the global namespace, so all sessions share
            // it.
            Mutex mutex = new Mutex(false, sMutexName, out fNewMutex);
            // Waits at most half a second. If another upload still holds the mutex, this thread
            // exits without posting.
            if (!mutex.WaitOne(500, true))
            {
                mutex.Close();
                return;
            }

            try
            {
                CHealthUpdatePost HealthUpdatePost = new CHealthUpdatePost();

                if (m_sProxyURL != null)
                {
                    HealthUpdatePost.SetProxyURL(m_sProxyURL);
                }

                HealthUpdatePost.m_sPartNum = m_sNumPart;
                HealthUpdatePost.m_sSerNum = m_sNumSer;
                HealthUpdatePost.m_nDelayPostMS = 500;
                HealthUpdatePost.m_sUpdateURL = m_sURL;
                HealthUpdatePost.PostLogFiles(2, 41);
            }
            catch (System.Exception)
            {
            }
            finally
            {
                // Released in finally so a later upload can take the mutex even when posting
                // throws.
                mutex.ReleaseMutex();
                mutex.Close();
            }
        }

        /// <summary>
        /// Returns true on every path, so the caller can't tell from the result whether an upload
        /// started.
        /// </summary>
        public bool PostLogFilesIfEnabled(string sPartNum, string sSerNum)
        {
            CHealthOME HealthOME = new CHealthOME();

            // Any one of the three checks failing skips the upload.
            if (!HealthOME.isEnabledTPCHM() || !HealthOME.hasUserAcceptedDataCollectionAgreementTSU() || !HealthOME.isInstalledTPHM())
                return true;

            String sURL = null;
            HealthOME.GetHealthUpdateURL(ref sURL);


            m_sURL = sURL;
            m_sNumPart = sPartNum;
            m_sNumSer = sSerNum;
            // The thread is started but never joined, so this method returns while the upload
            // runs.
            Thread UpdateThread = new Thread(CHealthUpdate.__UpdateThread);
            UpdateThread.Start();
            return true;
        }
        /// <summary>
        /// Writes the URL and flag as strings under the HKLM Health key, but only when the URL
        /// scheme begins with "http", which admits both http and https. Other schemes return
        /// without writing. new Uri throws on a relative or malformed URL, and Boolean.Parse throws
        /// after the write unless the flag reads "True" or "False".
        /// </summary>
        private bool SaveHealthUpdateParams(string sURL, string sfEnabled, string sPartNum, string sSerNum)
        {
            Uri DestURI = new Uri(sURL);

            if (!DestURI.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            String sKeyPath = @"SOFTWARE\Solvimex\TSU\Health";
            // CreateSubKey opens the key for writing, creating it if it is absent.
            using (RegistryKey RootKey = Registry.LocalMachine.CreateSubKey(sKeyPath))
            {
                RootKey.SetValue("sHealthUpdateURL", sURL);
                RootKey.SetValue("fEnabledHealthUpdate", sfEnabled);
            }
            bool fEnabled = Boolean.Parse(sfEnabled);

            return true;
        }
        /// <summary>
        /// Empty input, or a document without a healthDataCollection element under rss, returns
        /// without any change.
        /// </summary>
        public void SetHealthUpdateUrlFromXml(string sDataXML, string sNumPart, string sNumSer)
        {
            if (sDataXML == "")
            {
                return;
            }


            try
            {
                XmlDocument xmldDataXml = new XmlDocument();
                xmldDataXml.XmlResolver = null;
                xmldDataXml.LoadXml(sDataXML);

                XmlNamespaceManager xmlnamespaceManager = new XmlNamespaceManager(xmldDataXml.NameTable);
                // The XPath prefix "tsu" is bound here, and this URI must match the document's
                // namespace exactly for any node to be found.
                xmlnamespaceManager.AddNamespace("tsu", "http://www.dorrivia.com/");

                XmlNode nodeDataCollection = xmldDataXml.SelectSingleNode(@"/rss/tsu:healthDataCollection", xmlnamespaceManager);

                if (nodeDataCollection == null)
                {
                    return;
                }

                // If either child is missing, SelectSingleNode returns null, reading InnerText
                // throws, and the catch below swallows it, so nothing is saved.
                string sHealthUpdateURL = nodeDataCollection.SelectSingleNode("tsu:sHealthUpdateURL", xmlnamespaceManager).InnerText;
                string sfEnabledHealthUpdate = nodeDataCollection.SelectSingleNode("tsu:fEnabledHealthUpdate", xmlnamespaceManager).InnerText;
                SaveHealthUpdateParams(sHealthUpdateURL, sfEnabledHealthUpdate, sNumPart, sNumSer);
            }
            catch (System.Exception)
            {
            }
        }
    }
}
