/*
 * The persisted properties of one plugin (no WPF type here, so that the rules can be checked
 * without WPF). Properties live under HKLM\SOFTWARE\Solvimex\TSU\Plugins\<plugin>\<sub key>: they
 * are read from the registry and written through the TMachInfo service (Reg.Write, string values),
 * as plain users may not write HKLM. User properties live under
 * HKCU\SOFTWARE\Solvimex\TSU\Plugins\<plugin>\<sub key>.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

using libTMachInfo;

namespace PluginLib
{
    public class PluginProperties
    {
        private static TraceSource tsTracer = new TraceSource("PluginLib.PluginProperties");

        public const string S_HKLM_PLUGINS = @"HKEY_LOCAL_MACHINE\SOFTWARE\Solvimex\TSU\Plugins";
        public const string S_HKCU_PLUGINS = @"HKEY_CURRENT_USER\SOFTWARE\Solvimex\TSU\Plugins";

        private string m_sName;

        public PluginProperties(string sPluginName)
        {
            m_sName = sPluginName;
        }

        // HKEY_LOCAL_MACHINE\SOFTWARE\Solvimex\TSU\Plugins\<plugin>
        public string RegPath
        {
            get { return GetPropertyKey(S_HKLM_PLUGINS, m_sName, null); }
        }

        // <sRoot>\<plugin name>[\<sSubKey>]
        public static string GetPropertyKey(string sRoot, string sPluginName, string sSubKey)
        {
            string sKey = sRoot + @"\" + sPluginName;
            if (!String.IsNullOrEmpty(sSubKey))
            {
                sKey += @"\" + sSubKey;
            }
            return sKey;
        }

        /// <summary>
        /// Converts a TMachInfo service code: RC_SUCCESS gives Success, RC_RESOURCE_NOT_FOUND gives
        /// nNotFound, any other code throws a PluginException.
        /// </summary>
        public static ReturnCode ServiceCodeConvert(CMachInfo.ReturnCode nSC, ReturnCode nNotFound)
        {
            switch (nSC)
            {
                case CMachInfo.ReturnCode.RC_SUCCESS:
                    return ReturnCode.Success;

                case CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND:
                    return nNotFound;

                default:
                    throw new PluginException(ReturnCode.CriticalError, "TMachInfo service error [" + nSC + "]");
            }
        }

        // A value that is not there gives PropertyKeyNotFound and "".
        public ReturnCode ReadProperty(string sSubKey, string sName, out string sValue)
        {
            CMachInfo machInfo = new CMachInfo();
            CMachInfo.ReturnCode nSC = machInfo.ReadRegistry(out sValue, GetPropertyKey(S_HKLM_PLUGINS, m_sName, sSubKey), sName, null);
            if (nSC == CMachInfo.ReturnCode.RC_SUCCESS && sValue == null)
            {
                nSC = CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND;
            }
            if (sValue == null)
            {
                sValue = "";
            }

            return ServiceCodeConvert(nSC, ReturnCode.PropertyKeyNotFound);
        }

        // A value that is not there, or no number, gives PropertyKeyNotFound and 0.
        public ReturnCode ReadProperty(string sSubKey, string sName, out int nValue)
        {
            string sValue;
            ReturnCode nRC = ReadProperty(sSubKey, sName, out sValue);

            if (!Int32.TryParse(sValue, out nValue) && nRC == ReturnCode.Success)
            {
                nRC = ReturnCode.PropertyKeyNotFound;
            }
            return nRC;
        }

        public ReturnCode WriteProperty(string sSubKey, string sName, string sValue)
        {
            CMachInfo machInfo = new CMachInfo();
            CMachInfo.ReturnCode nSC = machInfo.WriteRegistry(GetPropertyKey(S_HKLM_PLUGINS, m_sName, sSubKey), sName, sValue);
            return ServiceCodeConvert(nSC, ReturnCode.PropertyKeyNotFound);
        }

        // Stored as a string ("1"), as the service's ClientBehavior reads the item states.
        public ReturnCode WriteProperty(string sSubKey, string sName, int nValue)
        {
            return WriteProperty(sSubKey, sName, nValue.ToString());
        }

        // Never throws: a value that is not there is no error to the caller.
        public ReturnCode DeleteProperty(string sSubKey, string sName)
        {
            ReturnCode nRC;
            try
            {
                CMachInfo machInfo = new CMachInfo();
                nRC = ServiceCodeConvert(machInfo.DeleteRegistry(GetPropertyKey(S_HKLM_PLUGINS, m_sName, sSubKey), sName),
                                         ReturnCode.PropertyKeyNotFound);
            }
            catch (PluginException e)
            {
                tsTracer.TraceEvent(TraceEventType.Warning, 0, "[DeleteProperty] [{0}] {1}", sName, e.Message);
                nRC = e.Code;
            }
            return nRC;
        }

        public ReturnCode ReadUserProperty(string sSubKey, string sName, out string sValue)
        {
            object oValue = Registry.GetValue(GetPropertyKey(S_HKCU_PLUGINS, m_sName, sSubKey), sName, null);
            sValue = (oValue != null) ? oValue.ToString() : "";
            return (oValue != null) ? ReturnCode.Success : ReturnCode.PropertyKeyNotFound;
        }

        public ReturnCode WriteUserProperty(string sSubKey, string sName, string sValue)
        {
            Registry.SetValue(GetPropertyKey(S_HKCU_PLUGINS, m_sName, sSubKey), sName, sValue ?? "");
            return ReturnCode.Success;
        }
    }
}
