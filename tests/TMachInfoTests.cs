using System;
using System.IO;
using libTMachInfo;
using Microsoft.Win32;
using Xunit;
using RC = libTMachInfo.CMachInfo.ReturnCode;

namespace Tests
{
    [Collection("service")]
    public class TMachInfoTests
    {
        private const string S_KEY_PLUGIN = @"HKLM\SOFTWARE\Solvimex\TSU\Plugins\testplugin\Settings";
        private readonly CMachInfo m_tmi = new CMachInfo();

        [Fact]
        public void MachineValuesComeFromWmi()
        {
            string sModel, sSerial, sSku, sPartNum, sRegion;
            string[] rgsOem;
            Assert.Equal(RC.RC_SUCCESS, m_tmi.GetValue(out sModel, CMachInfo.eGetValue.GetModel));
            Assert.Equal("Model S215", sModel);
            Assert.Equal(RC.RC_SUCCESS, m_tmi.GetValue(out sSerial, CMachInfo.eGetValue.GetSerialNum));
            Assert.Equal("9A123456Q", sSerial);
            Assert.Equal(RC.RC_SUCCESS, m_tmi.GetValue(out sSku, CMachInfo.eGetValue.GetSKU));
            Assert.Equal("PN4711-00C", sSku);
            Assert.Equal(RC.RC_SUCCESS, m_tmi.GetPartNumOem(out sPartNum));
            Assert.Equal("PN4711-00C", sPartNum);
            Assert.Equal(RC.RC_SUCCESS, m_tmi.GetRegion(out sRegion));
            Assert.Equal("TAIS", sRegion);
            Assert.Equal(RC.RC_SUCCESS, m_tmi.GetValues(out rgsOem, "/SysInfoWMI/Win32_ComputerSystem/OEMStringArray/String"));
            Assert.Equal(new[] { "PN4711-00C,TAIS", "Build 2026.03" }, rgsOem);
        }

        [Fact]
        public void AbsentWmiValueIsNotFound()
        {
            string sValue;
            Assert.Equal(RC.RC_RESOURCE_NOT_FOUND, m_tmi.GetValue(out sValue, CMachInfo.eGetValue.GetOsServicePack));
        }

        [Fact]
        public void DevicesGiveFirstBootAndBatterySerials()
        {
            DateTime dtFirstBoot;
            string sBattAcpi, sBattWmi;
            Assert.Equal(RC.RC_SUCCESS, m_tmi.GetFirstBootDate(out dtFirstBoot));
            Assert.Equal(new DateTime(2026, 3, 15), dtFirstBoot);
            Assert.Equal(RC.RC_SUCCESS, m_tmi.GetBatterySerialNumberACPI(out sBattAcpi, 1));
            Assert.Equal("SY9876543210987654321098" + "37364344", sBattAcpi);
            Assert.Equal(RC.RC_SUCCESS, m_tmi.GetBatterySerialNumberWMI(out sBattWmi));
            Assert.Equal("M-3835005", sBattWmi);
        }

        [Fact]
        public void NoDeviceUsesFallBack()
        {
            string sBattery = Environment.GetEnvironmentVariable("TMACHINFO_BATTERY_DATA");
            string sFirstBoot = Environment.GetEnvironmentVariable("TMACHINFO_FIRSTBOOT_DATA");
            try
            {
                Environment.SetEnvironmentVariable("TMACHINFO_BATTERY_DATA", null);
                Environment.SetEnvironmentVariable("TMACHINFO_FIRSTBOOT_DATA", null);
                DateTime dtFirstBoot;
                string sBatt;
                Assert.Equal(RC.RC_SUCCESS, m_tmi.GetFirstBootDate(out dtFirstBoot));
                Assert.Equal(new DateTime(2001, 1, 1), dtFirstBoot);
                Assert.Equal(RC.RC_RESOURCE_NOT_FOUND, m_tmi.GetBatterySerialNumberACPI(out sBatt, 0));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TMACHINFO_BATTERY_DATA", sBattery);
                Environment.SetEnvironmentVariable("TMACHINFO_FIRSTBOOT_DATA", sFirstBoot);
            }
        }

        [Fact]
        public void RegistryWriteReadEnumDelete()
        {
            string sValue;
            string[] rgsNames;
            int nValue;
            Assert.Equal(RC.RC_SUCCESS, m_tmi.WriteRegistry(S_KEY_PLUGIN, "Name", "value 1"));
            Assert.Equal(RC.RC_SUCCESS, m_tmi.WriteRegistryDword(S_KEY_PLUGIN, "Count", 42));
            Assert.Equal(RC.RC_SUCCESS, m_tmi.ReadRegistry(out sValue, S_KEY_PLUGIN, "Name"));
            Assert.Equal("value 1", sValue);
            Assert.Equal(RC.RC_SUCCESS, m_tmi.ReadRegistry(out nValue, S_KEY_PLUGIN, "Count"));
            Assert.Equal(42, nValue);
            Assert.Equal(RC.RC_SUCCESS, m_tmi.EnumRegNames(out rgsNames, S_KEY_PLUGIN));
            Assert.Equal(new[] { "Count", "Name" }, SortedCopy(rgsNames));
            Assert.Equal(RC.RC_SUCCESS, m_tmi.DeleteRegistry(S_KEY_PLUGIN, "Name"));
            Assert.Null(Registry.GetValue(S_KEY_PLUGIN.Replace("HKLM", "HKEY_LOCAL_MACHINE"), "Name", null));
            Assert.Equal(RC.RC_SUCCESS, m_tmi.DeleteRegistry(S_KEY_PLUGIN, "Count"));
        }

        [Fact]
        public void RegistryOutsideAllowedKeysIsRefused()
        {
            string[] rgsNames;
            Assert.Equal(RC.RC_ACCESS_DENIED, m_tmi.WriteRegistry(@"HKLM\SOFTWARE\Solvimex\TSU\Health", "fEnabledHealthUpdate", "True"));
            Assert.Equal(RC.RC_ACCESS_DENIED, m_tmi.WriteRegistry(@"HKLM\SOFTWARE\Solvimex\TSUX\Plugins", "x", "1"));
            Assert.Equal(RC.RC_ACCESS_DENIED, m_tmi.DeleteRegistry(@"HKLM\SOFTWARE\Solvimex\TSU\Updates", "nPortBind"));
            Assert.Equal(RC.RC_ACCESS_DENIED, m_tmi.EnumRegNames(out rgsNames, @"HKLM\SOFTWARE\Microsoft"));
            Assert.Equal(RC.RC_RESOURCE_NOT_FOUND, m_tmi.EnumRegNames(out rgsNames, @"HKLM\SOFTWARE\Solvimex\TSU\NoSuchKey"));
        }

        [Fact]
        public void FileSizeDateVersionDelete()
        {
            string sPath = Path.GetTempFileName();
            File.WriteAllText(sPath, "12345");
            DateTime dtWrite = new DateTime(2025, 6, 1, 10, 30, 0);
            File.SetLastWriteTime(sPath, dtWrite);
            long nSize;
            DateTime dtFile;
            string sVersion;
            Assert.Equal(RC.RC_SUCCESS, m_tmi.GetFileSize(out nSize, sPath));
            Assert.Equal(5, nSize);
            Assert.Equal(RC.RC_SUCCESS, m_tmi.GetFileDateTime(out dtFile, sPath));
            Assert.Equal(dtWrite, dtFile);
            Assert.Equal(RC.RC_SUCCESS, m_tmi.GetFileVersion(out sVersion, typeof(CMachInfo).Assembly.Location));
            Assert.Equal(RC.RC_SUCCESS, m_tmi.DeleteFile(sPath));
            Assert.False(File.Exists(sPath));
            Assert.Equal(RC.RC_RESOURCE_NOT_FOUND, m_tmi.GetFileSize(out nSize, sPath));
        }

        [Fact]
        public void RunEntryIsSetAndCleared()
        {
            const string S_KEY_RUN = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            Assert.Equal(RC.RC_SUCCESS, m_tmi.EnableRunAtStartup(true));
            Assert.EndsWith("TSS.exe\" /hide", (string)Registry.GetValue(S_KEY_RUN, "TSS", null));
            Assert.Equal(RC.RC_SUCCESS, m_tmi.EnableRunAtStartup(false));
            Assert.Null(Registry.GetValue(S_KEY_RUN, "TSS", null));
        }

        private static string[] SortedCopy(string[] rgs)
        {
            string[] rgsCopy = (string[])rgs.Clone();
            Array.Sort(rgsCopy, StringComparer.Ordinal);
            return rgsCopy;
        }
    }
}
