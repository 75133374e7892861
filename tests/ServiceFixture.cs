using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using TMachInfo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the TMachInfo service in-process on a free port (nPortBind), with the stand-in data of stubs/data.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string S_REGKEY_UPDATES = @"HKEY_LOCAL_MACHINE\SOFTWARE\Solvimex\TSU\Updates";
        public static readonly string StubsDir = FindStubsDir();
        public readonly TMachInfoService Service = new TMachInfoService();

        public ServiceFixture()
        {
            Environment.SetEnvironmentVariable("TMACHINFO_WMI_DATA", Path.Combine(StubsDir, "data", "wmi.xml"));
            Environment.SetEnvironmentVariable("TMACHINFO_BATTERY_DATA", Path.Combine(StubsDir, "data", "battery.txt"));
            Environment.SetEnvironmentVariable("TMACHINFO_FIRSTBOOT_DATA", Path.Combine(StubsDir, "data", "firstboot.txt"));
            Registry.SetValue(S_REGKEY_UPDATES, "nPortBind", FreePort(SocketType.Dgram, ProtocolType.Udp), RegistryValueKind.DWord);
            Service.StartListening();
        }

        public void Dispose()
        {
            Service.StopListening();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Solvimex\TSU\Updates", true))
            {
                key.DeleteValue("nPortBind", false);
            }
        }

        public static int FreePort(SocketType socketType, ProtocolType protocolType)
        {
            using (Socket s = new Socket(AddressFamily.InterNetwork, socketType, protocolType))
            {
                s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)s.LocalEndPoint).Port;
            }
        }

        private static string FindStubsDir()
        {
            string sDir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(sDir, "stubs")))
                sDir = Path.GetDirectoryName(sDir.TrimEnd(Path.DirectorySeparatorChar));
            return Path.Combine(sDir, "stubs");
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
