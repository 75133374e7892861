using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;

namespace PluginLib
{
    /// <summary>
    /// Helpers shared by TSS and the plugins.
    /// </summary>
    public static class Util
    {
        // Flags of wininet's InternetGetConnectedState.
        [Flags]
        public enum InternetConnectionState
        {
            INTERNET_CONNECTION_MODEM       = 0x01,
            INTERNET_CONNECTION_LAN         = 0x02,
            INTERNET_CONNECTION_PROXY       = 0x04,
            INTERNET_CONNECTION_MODEM_BUSY  = 0x08,
            INTERNET_RAS_INSTALLED          = 0x10,
            INTERNET_CONNECTION_OFFLINE     = 0x20,
            INTERNET_CONNECTION_CONFIGURED  = 0x40
        }

        private const string S_ADMINISTRATORS_SID = "S-1-5-32-544";
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetGetConnectedState(out InternetConnectionState lpdwFlags, int dwReserved);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint RegisterWindowMessageW(string lpString);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, uint nMsg, IntPtr wParam, IntPtr lParam);

        // Data folder of the plugins (downloads etc.): <CommonApplicationData>\Solvimex\TSS\Plugins
        public static string GetTSSPluginDataPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                "Solvimex", "TSS", "Plugins");
        }

        // Folder where plugins publish their data for other programs; created when missing.
        public static string GetUpdatesXmlDir()
        {
            string sDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                       "Solvimex", "TSS", "Updates");
            Directory.CreateDirectory(sDir);
            return sDir;
        }

        public static byte[] ComputeMD5Digest(string sFilePath)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = File.OpenRead(sFilePath))
            {
                return md5.ComputeHash(fs);
            }
        }

        public static string Truncate(string sText, int nMaxLength)
        {
            return (sText.Length <= nMaxLength) ? sText : sText.Substring(0, nMaxLength);
        }

        // True when the process runs with administrator rights (elevated under UAC).
        public static bool IsProcessElevated()
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        // True when the user is an administrator, elevated or not (a UAC filtered token holds the
        // Administrators group as deny-only).
        public static bool IsUserAdmin()
        {
            return IsProcessElevated() ||
                   WindowsIdentity.GetCurrent().Claims.Any(c => c.Value == S_ADMINISTRATORS_SID);
        }

        public static bool GetInetConnected(out InternetConnectionState nFlags)
        {
            return InternetGetConnectedState(out nFlags, 0);
        }

        // Starts a program through the shell (so that UAC can elevate it); waits for it when asked.
        public static Process StartProcess(string sPath, string sArguments, string sWorkingDir, bool bWaitForExit)
        {
            ProcessStartInfo psi = new ProcessStartInfo(sPath, sArguments);
            psi.UseShellExecute = true;
            psi.WorkingDirectory = sWorkingDir;

            Process p = Process.Start(psi);
            if (bWaitForExit && p != null)
            {
                p.WaitForExit();
            }
            return p;
        }

        public static uint RegisterWindowMessage(string sMessage)
        {
            return RegisterWindowMessageW(sMessage);
        }

        // Posts a registered window message to all top-level windows.
        public static bool BroadcastMessage(uint nMsg, int nWParam, int nLParam)
        {
            return PostMessage(HWND_BROADCAST, nMsg, new IntPtr(nWParam), new IntPtr(nLParam));
        }
    }
}
