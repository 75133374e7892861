using System;
using System.IO;
using libTMachInfo;
using Microsoft.Win32;
using PluginLib;
using TMachInfo;
using Xunit;

namespace Tests
{
    public class PluginLibTests
    {
        [Fact]
        public void ServiceCodeConvertMapsServiceCodes()
        {
            Assert.Equal(ReturnCode.Success, PluginProperties.ServiceCodeConvert(CMachInfo.ReturnCode.RC_SUCCESS, ReturnCode.PropertyKeyNotFound));
            Assert.Equal(ReturnCode.Success, PluginProperties.ServiceCodeConvert(CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND, ReturnCode.Success));
            PluginException e = Assert.Throws<PluginException>(
                () => PluginProperties.ServiceCodeConvert(CMachInfo.ReturnCode.RC_SERVICE_UNAVAILABLE, ReturnCode.PropertyKeyNotFound));
            Assert.Equal(ReturnCode.CriticalError, e.Code);
        }

        [Fact]
        public void ComputeMD5DigestHashesTheFile()
        {
            string sPath = Path.GetTempFileName();
            File.WriteAllText(sPath, "abc");
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", BitConverter.ToString(Util.ComputeMD5Digest(sPath)).Replace("-", ""));
            File.Delete(sPath);
        }
    }

    [Collection("service")]
    public class PluginPropertiesTests
    {
        [Fact]
        public void ItemStateGoesThroughServiceAndReachesClientBehavior()
        {
            string sId = Guid.NewGuid().ToString("B");
            string sSubKey = @"Data Items\" + sId;
            PluginProperties props = new PluginProperties("swupdates");

            // written through the service's Reg.Write as the string "1" that ClientBehavior reads
            Assert.Equal(ReturnCode.Success, props.WriteProperty(sSubKey, "Viewed", 1));
            Assert.Equal("1", Registry.GetValue(props.RegPath + @"\" + sSubKey, "Viewed", null));
            int nViewed;
            Assert.Equal(ReturnCode.Success, props.ReadProperty(sSubKey, "Viewed", out nViewed));
            Assert.Equal(1, nViewed);
            ClientBehavior behavior = new ClientBehavior();
            behavior.ProcessPluginData();
            Assert.Contains(sId + ":s:2;", behavior.BuildQueryString());

            // a value that is not there, or no number, reads as not found; a second delete doesn't throw
            Assert.Equal(ReturnCode.Success, props.DeleteProperty(sSubKey, "Viewed"));
            Assert.Equal(ReturnCode.PropertyKeyNotFound, props.ReadProperty(sSubKey, "Viewed", out nViewed));
            Assert.Equal(0, nViewed);
            Assert.NotEqual(ReturnCode.Success, props.DeleteProperty(sSubKey, "Viewed"));
            props.WriteProperty(sSubKey, "Viewed", "yes");
            Assert.Equal(ReturnCode.PropertyKeyNotFound, props.ReadProperty(sSubKey, "Viewed", out nViewed));
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Solvimex\TSU\Plugins\swupdates\" + sSubKey);

            // user properties under HKCU
            string sValue;
            Assert.Equal(ReturnCode.PropertyKeyNotFound, props.ReadUserProperty("Settings", sId, out sValue));
            Assert.Equal("", sValue);
            props.WriteUserProperty("Settings", sId, "job");
            Assert.Equal("job", Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Solvimex\TSU\Plugins\swupdates\Settings", sId, null));
            Assert.Equal(ReturnCode.Success, props.ReadUserProperty("Settings", sId, out sValue));
            Assert.Equal("job", sValue);
            Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Solvimex\TSU\Plugins\swupdates\Settings", true).DeleteValue(sId);
        }
    }
}
