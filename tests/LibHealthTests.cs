using System;
using System.IO;
using System.Net.Sockets;
using libHealth;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    // In the service collection: the health registry keys are shared with UpdatesTests.
    [Collection("service")]
    public class LibHealthTests
    {
        private const string S_KEY_TPHM = @"Software\SOLVIMEX\TPHM";

        [Fact]
        public void LogFilesNotPostedAreReported()
        {
            string[] rgsFiles = null;
            Registry.LocalMachine.DeleteSubKeyTree(S_KEY_TPHM, false);
            CHealthUpdatePost post = new CHealthUpdatePost();
            Assert.False(post.GetLogFilesToPost(ref rgsFiles));
            Assert.Empty(rgsFiles);

            string sDirLogs = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sDirLogs);
            File.WriteAllText(Path.Combine(sDirLogs, "Sys" + DateTime.Today.AddDays(-5).ToString("yyyyMMdd") + ".Dat"), "health log data");
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + S_KEY_TPHM, "SysDayPath", sDirLogs);
            try
            {
                Assert.True(post.GetLogFilesToPost(ref rgsFiles));
                post.m_sUpdateURL = "http://127.0.0.1:" + ServiceFixture.FreePort(SocketType.Stream, ProtocolType.Tcp) + "/HealthWS/Update.ashx";
                Assert.False(post.PostLogFiles(2, 41));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(S_KEY_TPHM, false);
                Directory.Delete(sDirLogs, true);
            }
        }

        [Fact]
        public void DataThatIsNotGzipLeavesNoOutput()
        {
            string sPathSrc = Path.GetTempFileName();
            File.WriteAllText(sPathSrc, "plain text, not gzip");
            string sPathDec = sPathSrc + ".dec";
            Assert.ThrowsAny<Exception>(() => new CCompress().DecompressFile(sPathDec, sPathSrc));
            Assert.False(File.Exists(sPathDec));
            File.Delete(sPathSrc);
        }
    }
}
