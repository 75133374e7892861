/*
 * Returns the DeviceID of the first Win32_Battery instance whose DeviceID is non-empty, queried
 * through the scope of a CWMIConnection built with this object. No battery, or a
 * ManagementException during the query, gives "".
 */
using System.Management;

namespace TMachInfo
{
    class CBatteryWMI
    {
        private CWMIConnection m_wmiConnection = new CWMIConnection();

        public string GetBatterySerialNumber()
        {
            string battStr = "";

            ManagementScope connectionScope = m_wmiConnection.GetConnectionScope;
            SelectQuery query = new SelectQuery("SELECT * FROM Win32_Battery");

            ManagementObjectSearcher ObjectSearcher = new ManagementObjectSearcher(connectionScope, query);
            try
            {
                foreach (ManagementObject obj in ObjectSearcher.Get())
                {

                    //DeviceID in Windows Management Instrumentation Compliant Battery Driver
                    battStr = obj["DeviceID"].ToString();
                    // Later instances are ignored once a non-empty DeviceID is found. If every ID
                    // is empty, the last one, "", is returned.
                    if (battStr != "")
                        break;
                }
            }
            catch (ManagementException)
            {

            }

            return battStr;
        }
    }
}
