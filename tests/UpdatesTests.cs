using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using libTMachInfo;
using Microsoft.Win32;
using Xunit;
using RC = libTMachInfo.CMachInfo.ReturnCode;

namespace Tests
{
    /// <summary>
    /// Get.UpdatesXML through the service against an update server on 127.0.0.1 inside the test.
    /// </summary>
    [Collection("service")]
    public class UpdatesTests : IDisposable
    {
        private const string S_HKLM = @"HKEY_LOCAL_MACHINE\";
        private const string S_KEY_HEALTH = @"SOFTWARE\Solvimex\TSU\Health";
        private const string S_KEY_TPHM = @"Software\SOLVIMEX\TPHM";
        private const string S_KEY_PCHEALTH = @"HKLM\SOFTWARE\Solvimex\TSU\Plugins\pchealthinfo\Settings";

        private readonly CMachInfo m_tmi = new CMachInfo();
        private readonly HttpListener m_listener = new HttpListener();
        private readonly string m_sBaseURL;
        private readonly List<HttpListenerRequest> m_rgRequests = new List<HttpListenerRequest>();
        private readonly List<byte[]> m_rgBodies = new List<byte[]>();
        private string m_sFeed;

        public UpdatesTests()
        {
            m_sBaseURL = String.Format("http://127.0.0.1:{0}/", ServiceFixture.FreePort(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp));
            m_sFeed = File.ReadAllText(Path.Combine(ServiceFixture.StubsDir, "feed.xml")).Replace("http://127.0.0.1:8093/", m_sBaseURL);
            m_listener.Prefixes.Add(m_sBaseURL);
            m_listener.Start();
            m_listener.BeginGetContext(OnRequest, null);
            Registry.SetValue(S_HKLM + @"SOFTWARE\Solvimex\TSU\Updates", "sUpdatesURL", m_sBaseURL + "feed");
        }

        public void Dispose()
        {
            m_listener.Close();
            Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Solvimex\TSU\Updates", true).DeleteValue("sUpdatesURL", false);
            Registry.LocalMachine.DeleteSubKeyTree(S_KEY_HEALTH, false);
            Registry.LocalMachine.DeleteSubKeyTree(S_KEY_TPHM, false);
        }

        private void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = m_listener.EndGetContext(ar);
                m_listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            MemoryStream ms = new MemoryStream();
            ctx.Request.InputStream.CopyTo(ms);
            lock (m_rgRequests)
            {
                m_rgRequests.Add(ctx.Request);
                m_rgBodies.Add(ms.ToArray());
            }
            byte[] rgbResp = Encoding.UTF8.GetBytes(ctx.Request.HttpMethod == "POST" ? "<PostFileOk/>" : m_sFeed);
            ctx.Response.OutputStream.Write(rgbResp, 0, rgbResp.Length);
            ctx.Response.Close();
        }

        private int WaitForPosts(int nTimeoutMS)
        {
            for (int nWaited = 0; ; nWaited += 100)
            {
                lock (m_rgRequests)
                {
                    int nPosts = m_rgRequests.Count(r => r.HttpMethod == "POST");
                    if (nPosts > 0 || nWaited >= nTimeoutMS)
                        return nPosts;
                }
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void FeedRequestCarriesMachineAndItemStates()
        {
            string sItemId = Guid.NewGuid().ToString("B");
            string sKeyItem = @"HKLM\SOFTWARE\Solvimex\TSU\Plugins\swupdates\Data Items\" + sItemId;
            try
            {
                Assert.Equal(RC.RC_SUCCESS, m_tmi.WriteRegistry(sKeyItem, "Presented", "1"));
                Assert.Equal(RC.RC_SUCCESS, m_tmi.SetCultureInfo("de-DE"));
                string sXml;
                Assert.Equal(RC.RC_SUCCESS, m_tmi.GetUpdateXML(out sXml, true));
                Assert.Equal(m_sFeed, sXml);

                HttpListenerRequest req = m_rgRequests.Single();
                Assert.Equal("Model S215", req.QueryString["sModel"]);
                Assert.Equal("9A123456Q", req.QueryString["sSerNum"]);
                Assert.Equal("PN4711-00C", req.QueryString["sPartNum"]);
                Assert.Equal("de-DE", req.QueryString["sCulture"]);
                Assert.Contains(sItemId + ":s:1;", req.QueryString["sItems"]);
                Assert.Equal("Presented", Registry.GetValue(S_HKLM + @"SOFTWARE\Solvimex\TSU\Reported\Data Items\" + sItemId, "LastStatus", null));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Solvimex\TSU\Plugins\swupdates\Data Items\" + sItemId, false);
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Solvimex\TSU\Reported\Data Items\" + sItemId, false);
            }
        }

        [Fact]
        public void CacheServesFeedWhenServerIsDown()
        {
            string sXml;
            Assert.Equal(RC.RC_SUCCESS, m_tmi.GetUpdateXML(out sXml, true));
            m_listener.Stop();
            Assert.Equal(RC.RC_SUCCESS, m_tmi.GetUpdateXML(out sXml, false));
            Assert.Equal(m_sFeed, sXml);
            Assert.Equal(RC.RC_UPDATES_NETWORK_ERROR, m_tmi.GetUpdateXML(out sXml, true));
        }

        [Fact]
        public void FeedIsFetchedThroughProxy()
        {
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            Registry.SetValue(S_HKLM + @"SOFTWARE\Solvimex\TSU\Updates", "sUpdatesURL", "http://updates.example/feed");
            Assert.Equal(RC.RC_SUCCESS, m_tmi.SetProxyURI("http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port + "/"));
            try
            {
                Task<string> tRequestLine = Task.Run(() =>
                {
                    using (TcpClient client = proxy.AcceptTcpClient())
                    using (StreamReader sr = new StreamReader(client.GetStream()))
                    {
                        string sLine = sr.ReadLine();
                        while (sr.ReadLine() != "") { }
                        byte[] rgbFeed = Encoding.UTF8.GetBytes(m_sFeed);
                        byte[] rgbHead = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + rgbFeed.Length + "\r\n\r\n");
                        client.GetStream().Write(rgbHead, 0, rgbHead.Length);
                        client.GetStream().Write(rgbFeed, 0, rgbFeed.Length);
                        return sLine;
                    }
                });
                string sXml;
                Assert.Equal(RC.RC_SUCCESS, m_tmi.GetUpdateXML(out sXml, true));
                Assert.StartsWith("GET http://updates.example/feed?sModel=", tRequestLine.Result);
            }
            finally
            {
                m_tmi.SetProxyURI("");
                proxy.Stop();
            }
        }

        [Fact]
        public void FeedThatIsNotXmlIsRefusedAndNotCached()
        {
            string sXml;
            Assert.Equal(RC.RC_SUCCESS, m_tmi.GetUpdateXML(out sXml, true));
            m_sFeed = "<rss><channel>truncated";
            Assert.Equal(RC.RC_UPDATES_VERIFY_ERROR, m_tmi.GetUpdateXML(out sXml, true));
            Assert.Equal(RC.RC_SUCCESS, m_tmi.GetUpdateXML(out sXml, false));
            Assert.StartsWith("<?xml", sXml);
        }

        [Fact]
        public void HealthSettingsComeFromFeed()
        {
            bool fEnabled;
            string sXml;
            Assert.Equal(RC.RC_SUCCESS, m_tmi.GetUpdateXML(out sXml, true));
            Assert.Equal(m_sBaseURL + "HealthWS/Update.ashx", Registry.GetValue(S_HKLM + S_KEY_HEALTH, "sHealthUpdateURL", null));
            Assert.Equal(RC.RC_SUCCESS, m_tmi.GetHealthTxEnabled(out fEnabled));
            Assert.True(fEnabled);
        }

        [Fact]
        public void LogsArePostedOnlyWithAgreement()
        {
            string sDirLogs = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sDirLogs);
            DateTime dtLog = DateTime.Today.AddDays(-5);
            string sNameLog = "Sys" + dtLog.ToString("yyyyMMdd") + ".Dat";
            File.WriteAllText(Path.Combine(sDirLogs, sNameLog), "health log data");
            Registry.SetValue(S_HKLM + S_KEY_TPHM, "SysDayPath", sDirLogs);
            string sXml;
            try
            {
                Assert.Equal(RC.RC_SUCCESS, m_tmi.WriteRegistry(S_KEY_PCHEALTH, "HealthDataTransfer", "1"));
                Assert.Equal(RC.RC_SUCCESS, m_tmi.GetUpdateXML(out sXml, true));
                Assert.Equal(0, WaitForPosts(1500));

                Assert.Equal(RC.RC_SUCCESS, m_tmi.WriteRegistry(S_KEY_PCHEALTH, "HealthDataTransfer", "2"));
                Assert.Equal(RC.RC_SUCCESS, m_tmi.GetUpdateXML(out sXml, true));
                Assert.Equal(1, WaitForPosts(10000));

                int i = m_rgRequests.FindIndex(r => r.HttpMethod == "POST");
                Assert.Equal("/HealthWS/Update.ashx", m_rgRequests[i].Url.AbsolutePath);
                Assert.Equal(sNameLog, m_rgRequests[i].QueryString["sFileOrig"]);
                Assert.Equal("9A123456Q", m_rgRequests[i].QueryString["sSerNum"]);

                // multipart body: the file part is a gzip stream that names the original file
                byte[] rgbBody = m_rgBodies[i];
                int nStart = IndexOf(rgbBody, new byte[] { 0x1F, 0x8B, 8 });
                string sHeaderName = Encoding.ASCII.GetString(rgbBody, nStart + 10, sNameLog.Length + 5);
                Assert.Equal(sNameLog + ".gzip", sHeaderName);
                using (GZipStream gz = new GZipStream(new MemoryStream(rgbBody, nStart, rgbBody.Length - nStart), CompressionMode.Decompress))
                using (StreamReader sr = new StreamReader(gz))
                {
                    Assert.StartsWith("health log data", sr.ReadToEnd());
                }
                for (int n = 0; n < 50 && Registry.GetValue(S_HKLM + S_KEY_HEALTH, "LastUpdatedLogFileDate", null) == null; n++)
                    Thread.Sleep(100);
                Assert.Equal(dtLog.ToString("yyyyMMdd"), Registry.GetValue(S_HKLM + S_KEY_HEALTH, "LastUpdatedLogFileDate", null));
            }
            finally
            {
                m_tmi.DeleteRegistry(S_KEY_PCHEALTH, "HealthDataTransfer");
                Directory.Delete(sDirLogs, true);
            }
        }

        private static int IndexOf(byte[] rgbData, byte[] rgbFind)
        {
            for (int i = 0; i + rgbFind.Length <= rgbData.Length; i++)
            {
                if (rgbFind.SequenceEqual(rgbData.Skip(i).Take(rgbFind.Length)))
                    return i;
            }
            return -1;
        }
    }
}
