using System;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    // TSS.exe loads under Mono; its classes that touch no WPF type are reached by reflection (they are internal).
    // ProgramArgs reads the process's own command line, and UserMessage needs PluginLib.Plugin (a WPF type
    // field), so neither runs here.
    public class TssTests
    {
        private static readonly Assembly s_asmTss = Assembly.Load("TSS");
        private static readonly string s_sRepoDir = Path.GetDirectoryName(ServiceFixture.StubsDir);
        private static readonly string s_sTssDir = Path.Combine(s_sRepoDir, "TSS", "bin", "Debug", "net48");

        [Fact]
        public void ServiceIsBuiltBesideTss()
        {
            // The service's log-on Run entry names TSS.exe in the service's own folder.
            foreach (string sFile in new[] { "TSS.exe", "TMachInfo.exe", "TMachInfo.exe.config", "libTMachInfo.dll", "libHealth.dll" })
            {
                Assert.True(File.Exists(Path.Combine(s_sTssDir, sFile)), sFile);
            }
        }

        [Fact]
        public void AlertsHomePageLabelsResolveFromBuiltResources()
        {
            string sXaml = File.ReadAllText(Path.Combine(s_sRepoDir, "Alerts", "src", "HomePage.xaml"));
            Assembly asmAlerts = Assembly.LoadFrom(Path.Combine(s_sTssDir, "Plugins", "Alerts.dll"));
            ResourceManager rm = new ResourceManager("Alerts.Properties.Resources", asmAlerts);
            foreach (string sName in new[] { "m_lblHome", "m_lblSettings", "m_lblAlertList", "m_btnDelete" })
            {
                Match m = Regex.Match(sXaml, "x:Name=\"" + sName + "\"[^>]*Content=\"\\{x:Static props:Resources\\.(\\w+)\\}\"");
                Assert.True(m.Success, sName);
                Assert.False(String.IsNullOrEmpty(rm.GetString(m.Groups[1].Value)), sName);
            }
        }

        [Fact]
        public void SecondInstanceIsRefusedAndInitEndsOnce()
        {
            Type tApp = s_asmTss.GetType("Utility.SingletonApp");
            Type tScope = tApp.GetNestedType("AppScope");
            Type tOptions = tApp.GetNestedType("AppOptions");
            MethodInfo miRun = tApp.GetMethod("Run", new Type[] { tScope, tOptions, typeof(string) });
            object[] args = { Enum.ToObject(tScope, 1), Enum.ToObject(tOptions, 0), "TssTests " + Guid.NewGuid() };

            Assert.True((bool)miRun.Invoke(null, args));
            Assert.False((bool)miRun.Invoke(null, args));
            tApp.GetMethod("Exit").Invoke(null, null);

            // The hidden instance ends its init each time its window is shown again.
            Type tInit = s_asmTss.GetType("TSS.InitMutex");
            object init = Activator.CreateInstance(tInit, "TssTests.Init " + Guid.NewGuid());
            tInit.GetMethod("InitBegin").Invoke(init, null);
            tInit.GetMethod("InitEnd").Invoke(init, null);
            tInit.GetMethod("InitEnd").Invoke(init, null);
        }
    }
}
