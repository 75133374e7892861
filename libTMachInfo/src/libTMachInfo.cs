//-----------------------------------------------------------------------------
// libTMachInfo.cs
// Interface library for communicating with the Tracker MachInfo Service.
//-----------------------------------------------------------------------------
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Serialization;
using System.Text;

namespace libTMachInfo
{
    /// <summary>
    /// Solvimex Machine Information XML API
    /// </summary>
    public class CMachInfo
    {
        public const string       m_sSubKeyTSU        = @"SOFTWARE\Solvimex\TSU";
        public const string       m_sRegKey           = @"HKLM\SOFTWARE\Solvimex\TSU";
        public const string       m_sRegKeyFull       = @"HKEY_LOCAL_MACHINE\SOFTWARE\Solvimex\TSU";

        private int m_nPortService = 1233;
        public enum ReturnCode : int
        {
            RC_SUCCESS               = 0,   // Success
            RC_RESOURCE_NOT_FOUND    = 1, 
            RC_ACCESS_DENIED         = 2, 
            RC_FAILURE               = 3, 
            RC_SERVICE_COMM_ERROR    = 4, 
            RC_SERVICE_UNAVAILABLE   = 5,
            RC_UPDATES_NETWORK_ERROR = 6,
            RC_UPDATES_VERIFY_ERROR  = 7,
    
        };

        public enum eGetValue : int
        {
            GetModel = 0,
            GetSerialNum,
            GetSKU,
            GetOemString,
            GetOsVersion,
            GetCulture,
            GetBiosVersion,
            GetOsName,
            GetOsServicePack,
            GetManufacturer
        };

        public int nPortService
        {
            set
            {
                m_nPortService = value;
            }
            get
            {
                return m_nPortService;
            }
        }

        public bool m_fDebug;


        bool MapHKEY(ref string sRegKey)
        {
            if (sRegKey.StartsWith("HKLM"))
            {
                sRegKey = sRegKey.Replace("HKLM", "HKEY_LOCAL_MACHINE");
            }
            else if (sRegKey.StartsWith("HKCR"))
            {
                sRegKey = sRegKey.Replace("HKCR", "HKEY_CLASSES_ROOT");
            }
            else if (sRegKey.StartsWith("HKCC"))
            {
                sRegKey = sRegKey.Replace("HKCC", "HKEY_CURRENT_CONFIG");
            }
            return true;
        }

        /// <summary>
        /// Get the Local Port Number under which the service is listening
        /// </summary>
        /// <returns></returns>
        int getPortFromReg()
        {
            int nPort = m_nPortService;
            try
            {
                Microsoft.Win32.RegistryKey hKey = Registry.LocalMachine.OpenSubKey(m_sSubKeyTSU + @"\Updates");
                object objPort = hKey.GetValue("nPortBind");
                hKey.Close();
                if (objPort != null)
                {
                    string sPort = objPort.ToString();
                    nPort = Int32.Parse(sPort);
                }
            }
            catch (Exception)
            {
            }
            return nPort;
        }


        DateTime ParseDate(string sDate)
        {
            try
            {
                return DateTime.Parse(sDate, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }


        /// <summary>
        /// Submit an XML request to the Tracker MachInfo Service
        /// </summary>
        /// <param name="rgsResult"></param>
        /// <param name="sReqXML"></param>
        /// <returns></returns>
        ReturnCode IssueRequestEx(ref string[] rgsResult, string sReqXML)
        {
            ReturnCode CC = ReturnCode.RC_FAILURE;
            Socket soConn = null;

            try
            {
                // Convert the Request XML into a byte array
                Byte[] rgbXmlReq = (new UTF8Encoding(true)).GetBytes(sReqXML);

                // Establish a connectionless, one-way UDP channel to the local Service
                soConn = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                
                // This a call to the local service
                // Time-out after a reasonable amount of time to let the service do the job
                soConn.ReceiveTimeout = 60000;   // Time out in 1 minute

                // Connect to the service endpoint
                IPEndPoint iep = new IPEndPoint(IPAddress.Parse("127.0.0.1"), getPortFromReg());
                soConn.Connect(iep);

                // Issue the XML Request to the Local MachInfo Service 
                soConn.Send(rgbXmlReq);

                // The return XML is on the wire; block until we get it
                byte[] rgbXmlResp = new byte[49152];
                int nXmlResp = soConn.Receive(rgbXmlResp);

                // Convert the Return XML response from the byte code sequence
                string sXmlResp = (new UTF8Encoding(true)).GetString(rgbXmlResp, 0, nXmlResp);

                // Deserialize the response XML. Specifically, fills the array of strings
                // with the correct return value(s).
                CSerializeXML xmlSer = new CSerializeXML();
                if (!xmlSer.DeSerializeRespXML(ref CC, ref rgsResult, sXmlResp))
                {
                    // Serialized Request or Response XML is not valid. Notify the caller.
                    CC = ReturnCode.RC_SERVICE_COMM_ERROR;
                }
            }
            catch (System.Net.Sockets.SocketException)
            {
                CC = ReturnCode.RC_SERVICE_UNAVAILABLE;
            }
            catch (Exception)
            {
                // Service is unavailable or didn't respond.
                // Notify the caller via a special code.
                CC = ReturnCode.RC_SERVICE_UNAVAILABLE;     
            }
            finally
            {
                if (soConn != null)
                {
                    soConn.Close();
                }
            }

            return CC;
        }


        /// <summary>
        /// "Enable.Run"
        /// </summary>
        /// <param name="fEnable"></param>
        /// <returns></returns>
        public ReturnCode EnableRunAtStartup(bool fEnable)
        {
            CSerializeXML xmlSer = new CSerializeXML();
            string sCmdXML = null;
            xmlSer.SerializeCmdXML(ref sCmdXML, "Enable.Run", new string[] { fEnable.ToString() });

            string[] rgsResult = null;
            return IssueRequestEx(ref rgsResult, sCmdXML);
        }


        /// <summary>
        /// Retrieve the current list of updates.
        /// </summary>
        /// <param name="sUpdatesXML"></param>
        /// <param name="fIgnoreCache"></param>
        /// <returns></returns>
        public ReturnCode GetUpdateXML(out string sUpdatesXML, bool fIgnoreCache)
        {
            CSerializeXML xmlSer = new CSerializeXML();
            string sCmdXML = null;
            xmlSer.SerializeCmdXML(ref sCmdXML, "Get.UpdatesXML", new string[] { fIgnoreCache.ToString() });

            string[] rgsResult = null;
            ReturnCode CC = IssueRequestEx(ref rgsResult, sCmdXML);
            sUpdatesXML = (rgsResult != null)? rgsResult[0] : "<UpdatesNotVailable/>";
            return CC;
        }


        /// <summary>
        /// Get the Value of a (Model, SerialNumber, SKU, OEM String)
        /// </summary>
        /// <param name="sValue"></param>
        /// <param name="getValueType"></param>
        /// <returns></returns>
        public ReturnCode GetValue(out string sValue, eGetValue getValueType)
        {
            sValue = "000";

            ReturnCode CC = ReturnCode.RC_FAILURE;
           
            string sNameXPATH = null;

            if (getValueType == eGetValue.GetModel)
            {
                sNameXPATH = @"/SysInfoWMI/Win32_ComputerSystem/Model";
                sNameXPATH = @"/SysInfoWMI/Win32_ComputerSystemProduct/Name";
            }
            else if (getValueType == eGetValue.GetSerialNum)
            {
                sNameXPATH = @"/SysInfoWMI/Win32_BIOS/SerialNumber";
                sNameXPATH = @"/SysInfoWMI/Win32_ComputerSystemProduct/IdentifyingNumber";
            }
            else if (getValueType == eGetValue.GetSKU)
            {
                sNameXPATH = @"/SysInfoWMI/DORRIVIA/SKU";
                sNameXPATH = @"/SysInfoWMI/Win32_ComputerSystemProduct/Version";
            }
            else if (getValueType == eGetValue.GetOemString)
            {
                sNameXPATH = @"/SysInfoWMI/Win32_ComputerSystem/OEMStringArray/String";
            }
            else if (getValueType == eGetValue.GetCulture)
            {
                sNameXPATH = @"/SysInfoWMI/DORRIVIA/CultureInfo";
            }
            else if (getValueType == eGetValue.GetBiosVersion)
            {
                sNameXPATH = @"/SysInfoWMI/Win32_BIOS/SMBIOSBIOSVersion";
            }
            else if (getValueType == eGetValue.GetOsVersion)
            {
                sNameXPATH = @"/SysInfoWMI/Win32_OperatingSystem/CSDVersion";
                sNameXPATH = @"/SysInfoWMI/DORRIVIA/VerOS";
            }
            else if (getValueType == eGetValue.GetOsName)
            {
                sNameXPATH = @"/SysInfoWMI/Win32_OperatingSystem/Caption";
            }
            else if (getValueType == eGetValue.GetOsServicePack)
            {
                sNameXPATH = @"/SysInfoWMI/Win32_OperatingSystem/CSDVersion";
            }
            else if (getValueType == eGetValue.GetManufacturer)
            {
                sNameXPATH = @"/SysInfoWMI/Win32_ComputerSystemProduct/Vendor";
            }
            // Validate that the Query type is a recognized type
            else
            {
                // Fail immediately on an invalid/unknown type
                CC = ReturnCode.RC_RESOURCE_NOT_FOUND;
            }
            

            // Issue a command to get the computer information
            if (sNameXPATH != null)
            {
                // Get the Request Command XML string
                CSerializeXML xmlSer = new CSerializeXML();
                string sCmdXML = null;
                xmlSer.SerializeCmdXML(ref sCmdXML, "GetValueWMI", new string[] { sNameXPATH });

                // Issue the Command to the Tracker MachInfo Service
                // Obtain the single string in the response
                string[] rgsResult = null;
                CC = IssueRequestEx(ref rgsResult, sCmdXML);
                sValue = (rgsResult != null) ? rgsResult[0] : "n/a";
            }
            // Query type unrecognized
            else
            {
                // Fail immediately on an invalid/unknown type
                CC = ReturnCode.RC_RESOURCE_NOT_FOUND;
            }
            return CC;
        }

        /// <summary>
        /// Get the Values of an XPath
        /// </summary>
        /// <param name="asValues"></param>
        /// <param name="sNameXPATH"></param>
        /// <returns></returns>
        public ReturnCode GetValues(out string[] asValues, string sNameXPATH)
        {
            asValues = null;
            ReturnCode CC = ReturnCode.RC_FAILURE;

            if (!String.IsNullOrEmpty(sNameXPATH))
            {
                // Get the Request Command XML string
                CSerializeXML xmlSer = new CSerializeXML();
                string sCmdXML = null;
                xmlSer.SerializeCmdXML(ref sCmdXML, "GetValuesWMI", new string[] { sNameXPATH });

                // Issue the Command to the Tracker MachInfo Service
                // Obtain multiple strings in the response as array of strings.
                CC = IssueRequestEx(ref asValues, sCmdXML);
            }
            else
            {                
                // Fail immediately on an invalid/unknown type
                CC = ReturnCode.RC_RESOURCE_NOT_FOUND;
            }
            return CC;
        }
        

        /// <summary>
        /// Extract the Part Number from an OEM string
        /// </summary>
        /// <param name="sOemString"></param>
        /// <returns></returns>
        public static string ExtractPartNumFromOemString(string sOemString)
        {
            string sPartNum = "";

            char[] delimiters = new char[] { ',' };
            string[] sOemParts = sOemString.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

            if (sOemParts.Length > 0)
            {
                sPartNum = sOemParts[0];
            }

            // Remove any leading or trailing whitespace
            sPartNum = sPartNum.Trim();

            return sPartNum;
        }


        /// <summary>
        /// Get the Part number from the OEM String
        /// </summary>
        /// <param name="sPartNumOem"></param>
        /// <returns></returns>
        public ReturnCode GetPartNumOem(out string sPartNumOem)
        {
            sPartNumOem = "";
            string sOemString = "";
            ReturnCode CC = GetValue(out sOemString, eGetValue.GetOemString);
            if (CC == ReturnCode.RC_SUCCESS)
            {
                sPartNumOem = ExtractPartNumFromOemString(sOemString);
            }
            return CC;
        }

        /// <summary>
        /// Get the Serial Number of the specified battery
        /// </summary>
        /// <param name="sBatterySerialNum"></param>
        /// <param name="nBattIndex"></param>
        /// <returns></returns>
        public ReturnCode GetBatterySerialNumberACPI(out string sBatterySerialNum, uint nBattIndex)
        {            
            CSerializeXML xmlSer = new CSerializeXML();
            string sCmdXML = null;
            xmlSer.SerializeCmdXML(ref sCmdXML, "Battery.SerialNum.ACPI", new string[] { nBattIndex.ToString() });

            string[] rgsResult = null;
            ReturnCode CC = IssueRequestEx(ref rgsResult, sCmdXML);
            sBatterySerialNum = (rgsResult != null) ? rgsResult[0] : "";
            return CC;
        }


        /// <summary>
        /// Get the Serial Number of the specified battery.
        /// e.g. "M-3835005"
        /// </summary>
        /// <param name="sBatterySerialNum"></param>
        /// <returns></returns>
        public ReturnCode GetBatterySerialNumberWMI(out string sBatterySerialNum)
        {
            CSerializeXML xmlSer = new CSerializeXML();
            string sCmdXML = null;
            xmlSer.SerializeCmdXML(ref sCmdXML, "Battery.SerialNum.WMI", new string[] { "Revision$" });

            string[] rgsResult = null;
            ReturnCode CC = IssueRequestEx(ref rgsResult, sCmdXML);
            sBatterySerialNum = (rgsResult != null) ? rgsResult[0] : "";
            return CC;
        }

        public ReturnCode GetFirstBootDate(out DateTime dtFirstBoot)
        {
            CSerializeXML xmlSer = new CSerializeXML();
            string sCmdXML = null;
            xmlSer.SerializeCmdXML(ref sCmdXML, "Date.FirstBoot", new string[] { "$Revision: 1.99 $" });

            string[] rgsResult = null;
            ReturnCode CC = IssueRequestEx(ref rgsResult, sCmdXML);
            dtFirstBoot = DateTime.MinValue;
            if (CC == ReturnCode.RC_SUCCESS)
            {
                dtFirstBoot = ParseDate(rgsResult[0]);
            }
            return CC;
        }


        /// <summary>
        /// Get the Manufacturer name
        /// </summary>
        /// <param name="sManufacturer"></param>
        /// <returns></returns>
        public ReturnCode GetManufacturer(out string sManufacturer)
        {
            return GetValue(out sManufacturer, eGetValue.GetManufacturer);
        }


        /// <summary>
        /// Get the Region string from the OEM String
        /// </summary>
        /// <param name="sRegion"></param>
        /// <returns></returns>
        public ReturnCode GetRegion(out string sRegion)
        {
            string sCmdXML = null;
            CSerializeXML xmlSer = new CSerializeXML();
            xmlSer.SerializeCmdXML(ref sCmdXML, "Region", new string[] { "" });

            string[] rgsResult = null;
            ReturnCode CC = IssueRequestEx(ref rgsResult, sCmdXML);
            sRegion = (rgsResult != null) ? rgsResult[0] : "";
            return CC;
        }

      


        /// <summary>
        /// Read an integer value from the Registry
        /// </summary>
        /// <param name="nValue"></param>
        /// <param name="sRegKey"></param>
        /// <param name="sName"></param>
        /// <returns></returns>
        public ReturnCode ReadRegistry(out int nValue, string sRegKey, string sName)
        {
            string sValue = "0";
            ReturnCode CC = ReadRegistry(out sValue, sRegKey, sName, "0");
            if (CC == ReturnCode.RC_SUCCESS)
            {
                nValue = Int32.Parse(sValue);
            }
            else
            {
                nValue = 0;
            }
            return CC;
        }


        /// <summary>
        /// Read an integer value from the Registry
        /// </summary>
        /// <param name="nValue"></param>
        /// <param name="sRegKey"></param>
        /// <param name="sName"></param>
        /// <param name="nDefault"></param>
        /// <returns></returns>
        public ReturnCode ReadRegistry(out int nValue, string sRegKey, string sName, int nDefault)
        {
            string sValue = "0";
            ReturnCode CC = ReadRegistry(out sValue, sRegKey, sName, nDefault.ToString());
            if (CC == ReturnCode.RC_SUCCESS)
            {
                nValue = Int32.Parse(sValue);
            }
            else
            {
                nValue = nDefault;
            }
            return ReturnCode.RC_SUCCESS;
        }


        /// <summary>
        /// Read a String value from the Registry
        /// </summary>
        /// <param name="sValue"></param>
        /// <param name="sRegKey"></param>
        /// <param name="sName"></param>
        /// <returns></returns>
        public ReturnCode ReadRegistry(out string sValue, string sRegKey, string sName)
        {
            return ReadRegistry(out sValue, sRegKey, sName, "");
        }


        /// <summary>
        /// Read a String value from the Registry
        /// </summary>
        /// <param name="sValue"></param>
        /// <param name="sRegKey"></param>
        /// <param name="sName"></param>
        /// <param name="sDefault"></param>
        /// <returns></returns>
        public ReturnCode ReadRegistry(out string sValue, string sRegKey, string sName, string sDefault)
        {
            ReturnCode CC = ReturnCode.RC_SUCCESS;

            MapHKEY(ref sRegKey);
            try
            {
                sValue = Registry.GetValue(sRegKey, sName, sDefault).ToString();
                if (sValue == null)
                {
                    sValue = sDefault;
                   
                }
            }
            catch (System.Security.SecurityException)
            {
                sValue = sDefault;
                CC = ReturnCode.RC_ACCESS_DENIED;
            }
            catch (Exception)
            {
                sValue = sDefault;
                CC = ReturnCode.RC_RESOURCE_NOT_FOUND;
            }
            return CC;
        }


        /// <summary>
        /// Write a DWORD to the registry via the Service
        /// e.g. HKLM\comp1\comp2, 
        /// </summary>
        /// <param name="sRegKey"></param>
        /// <param name="sName"></param>
        /// <param name="nValue"></param>
        /// <returns></returns>
        public ReturnCode WriteRegistryDword(string sRegKey, string sName, uint nValue)
        {
            CSerializeXML xmlSer = new CSerializeXML();
            string sCmdXML = null;
            xmlSer.SerializeCmdXML(ref sCmdXML, "Reg.WriteDword", new string[] { sRegKey, sName, nValue.ToString() });

            string[] rgsResult = null;
            return IssueRequestEx(ref rgsResult, sCmdXML);
        }



        /// <summary>
        /// Write a Integer/String to the registry via the Service
        /// e.g. HKLM\comp1\comp2,
        /// </summary>
        /// <param name="sRegKey"></param>
        /// <param name="sName"></param>
        /// <param name="nValue"></param>
        /// <returns></returns>
        public ReturnCode WriteRegistry(string sRegKey, string sName, int nValue)
        {
            CSerializeXML xmlSer = new CSerializeXML();
            string sCmdXML = null;
            xmlSer.SerializeCmdXML(ref sCmdXML, "Reg.Write", new string[] { sRegKey, sName, nValue.ToString() });

            string[] rgsResult = null;
            return IssueRequestEx(ref rgsResult, sCmdXML);
        }


        /// <summary>
        /// Write a Integer/String to the registry via the Service
        /// e.g. HKLM\comp1\comp2,
        /// Value "" - Value not present
        /// Value of "value name" + "" = Default
        /// Value of value name = String Value.
        /// </summary>
        /// <param name="sRegKey"></param>
        /// <param name="sName"></param>
        /// <param name="sValue"></param>
        /// <returns></returns>
        public ReturnCode WriteRegistry(string sRegKey, string sName, string sValue)
        {
            CSerializeXML xmlSer = new CSerializeXML();
            string sCmdXML = null;
            xmlSer.SerializeCmdXML(ref sCmdXML, "Reg.Write", new string[] { sRegKey, sName, sValue });

            string[] rgsResult = null;
            return IssueRequestEx(ref rgsResult, sCmdXML);
        }


        /// <summary>
        /// Delete a key or name from the Registry
        /// </summary>
        /// <param name="sRegKey"></param>
        /// <param name="sName"></param>
        /// <returns></returns>
        public ReturnCode DeleteRegistry(string sRegKey, string sName)
        {
            CSerializeXML xmlSer = new CSerializeXML();
            string sCmdXML = null;
            xmlSer.SerializeCmdXML(ref sCmdXML, "Reg.Delete", new string[] { sRegKey, sName });

            string[] rgsResult = null;
            return IssueRequestEx(ref rgsResult, sCmdXML);
        }



        /// <summary>
        /// Enumerate the value names under a registry key via the Service
        /// </summary>
        /// <param name="rgsNames"></param>
        /// <param name="sRegKey"></param>
        /// <returns></returns>
        public ReturnCode EnumRegNames(out string[] rgsNames, string sRegKey)
        {
            CSerializeXML xmlSer = new CSerializeXML();
            string sCmdXML = null;
            xmlSer.SerializeCmdXML(ref sCmdXML, "Reg.EnumRegNames", new string[] { sRegKey });

            string[] rgsResult = null;
            //  Fill the Registry entries into an array
            ReturnCode CC = IssueRequestEx(ref rgsResult, sCmdXML);
            rgsNames = rgsResult;
            return CC;
        }

       
        /// <summary>
        /// Gets all subkey names under a registry key
        /// </summary>
        /// <param name="rgsKey"></param>
        /// <param name="sRegKey"></param>
        /// <returns></returns>
        public ReturnCode EnumRegSubKeys(out string[] rgsKey, string sRegKey)
        {
            ReturnCode CC = ReturnCode.RC_SUCCESS;
            rgsKey = null;
            MapHKEY(ref sRegKey);
            if (sRegKey.StartsWith(m_sRegKeyFull, StringComparison.OrdinalIgnoreCase))
            {
                // Remove the hive
                string sRegKeyMod = sRegKey.Replace(@"HKEY_LOCAL_MACHINE\", "");
                try
                {
                    RegistryKey hKey = Registry.LocalMachine.OpenSubKey(sRegKeyMod);
                    ArrayList aList = new ArrayList();
                    string[] rgsKeys = hKey.GetSubKeyNames();
                    hKey.Close();
                    foreach (string sSubKey in rgsKeys)
                    {
                        aList.Add(sSubKey);
                    }
                    rgsKey = (string[])aList.ToArray(typeof(string));
                    CC = ReturnCode.RC_SUCCESS;
                }
                catch (NullReferenceException)
                {
                    CC = ReturnCode.RC_RESOURCE_NOT_FOUND;
                }
                catch (Exception)
                {
                    CC = ReturnCode.RC_FAILURE;
                }
            }
            return CC;
        }



        /// <summary>
        /// Get the version number of a file
        /// Works like the VerQueryValue API under the Win32 API.
        /// Returns: Format xx.xx.xx.xxx
        ///  ReturnCode.RC_SUCCESS
        ///  ReturnCode.RC_RESOURCE_NOT_FOUND there is no file version 
        ///  ReturnCode.RC_ACCESS_DENIED ACLs do not permit
        ///  ReturnCode.RC_FAILURE Win32 api failed, for other reason.
        /// </summary>
        /// <param name="sFileSpec"></param>
        /// <returns></returns>
        public ReturnCode GetFileVersion(out string sVersion, string sFileSpec)
        {
            CSerializeXML xmlSer = new CSerializeXML();
            string sCmdXML = null;
            xmlSer.SerializeCmdXML(ref sCmdXML, "File.Ver", new string[] { sFileSpec });

            string[] rgsResult = null;
            ReturnCode CC = IssueRequestEx(ref rgsResult, sCmdXML);
            sVersion = (rgsResult != null) ? rgsResult[0] : "0.0.0.0";
            return CC;
        }


        /// <summary>
        /// Gets the Last Write Date/Time stamp of a file
        /// </summary>
        /// <param name="dtFileDate"></param>
        /// <param name="sFileSpec"></param>
        /// <returns></returns>
        public ReturnCode GetFileDateTime(out DateTime dtFileDate, string sFileSpec)
        {
            CSerializeXML xmlSer = new CSerializeXML();
            string sCmdXML = null;
            xmlSer.SerializeCmdXML(ref sCmdXML, "File.DateTime", new string[] { sFileSpec });

            string[] rgsResult = null;
            ReturnCode CC = IssueRequestEx(ref rgsResult, sCmdXML);
            dtFileDate = DateTime.Now;
            if (CC == ReturnCode.RC_SUCCESS)
            {
                dtFileDate = ParseDate(rgsResult[0]);
            }
            return CC;
        }


        /// <summary>
        /// Gets the size of the file in bytes
        /// </summary>
        /// <param name="nSizeFile"></param>
        /// <param name="sFileSpec"></param>
        /// <returns></returns>
        public ReturnCode GetFileSize(out long nSizeFile, string sFileSpec)
        {
            CSerializeXML xmlSer = new CSerializeXML();
            string sCmdXML = null;
            xmlSer.SerializeCmdXML(ref sCmdXML, "File.Size", new string[] { sFileSpec });

            string[] rgsResult = null;
            ReturnCode CC = IssueRequestEx(ref rgsResult, sCmdXML);
            nSizeFile = 0;
            if (CC == ReturnCode.RC_SUCCESS)
            {
                nSizeFile = Int64.Parse(rgsResult[0]);
            }
            return CC;
        }



        public ReturnCode DeleteFile(string sFileSpec)
        {
            CSerializeXML xmlSer = new CSerializeXML();
            string sCmdXML = null;
            xmlSer.SerializeCmdXML(ref sCmdXML, "File.Delete", new string[] { sFileSpec });

            string[] rgsResult = null;
            return IssueRequestEx(ref rgsResult, sCmdXML);
        }


        /// <summary>
        /// Communicate to the service the latest Culture string (as chosen by external agent)
        /// </summary>
        /// <param name="sCultureInfo"></param>
        /// <returns></returns>
        public ReturnCode SetCultureInfo(string sCultureInfo)
        {
            CSerializeXML xmlSer = new CSerializeXML();
            string sCmdXML = null;
            xmlSer.SerializeCmdXML(ref sCmdXML, "Set.CultureInfo", new string[] { sCultureInfo });

            string[] rgsResult = null;
            return IssueRequestEx(ref rgsResult, sCmdXML);
        }


        /// <summary>
        /// Communicate to the service the Proxy URI to use
        /// </summary>
        /// <param name="sProxyURI"></param>
        /// <returns></returns>
        public ReturnCode SetProxyURI(string sProxyURI)
        {
            CSerializeXML xmlSer = new CSerializeXML();
            string sCmdXML = null;
            xmlSer.SerializeCmdXML(ref sCmdXML, "Set.ProxyURI", new string[] { sProxyURI });

            string[] rgsResult = null;
            return IssueRequestEx(ref rgsResult, sCmdXML);
        }
      

 
        /// <summary>
        /// Get the status of HealthTx Update Service
        /// </summary>
        /// <param name="fEnabled"></param>
        /// <returns></returns>
        public ReturnCode GetHealthTxEnabled(out bool fEnabled)
        {
            string sValue = "False";
            fEnabled = false;
            ReturnCode CC = ReturnCode.RC_SERVICE_UNAVAILABLE;
            try
            {
                string sRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Solvimex\TSU\Health";
                CC = ReadRegistry(out sValue, sRegKey, "fEnabledHealthUpdate", "False");
                fEnabled = Boolean.Parse(sValue);
            }
            catch (Exception)
            {
                // not a flag: no answer to give
                CC = ReturnCode.RC_FAILURE;
            }
            return CC;
        }
    }

    /// <summary>
    /// XML Serializer class for CCmdExec
    /// </summary>
    public class CCmdExec
    {
        public string sCmd;
        public string[] rgsParam;
    }

    /// <summary>
    /// XML Serializer class for CCmdResp
    /// </summary>
    public class CCmdResp
    {
        public CMachInfo.ReturnCode CC;
        public string[] rgsResult;
        public string sPathResult = "";
    }


    /// <summary>
    /// Responsible for Serializing/Deserializing the structures into XML using the Serializer Class
    /// </summary>
    public class CSerializeXML
    {
        // Threshold for sending response via the Loopback UDP Response channel
        private const int nSizeThresholdUDP = 1024 * 16; //16K bytes

        /// <summary>
        /// Assigns a Windows DACL permission to a file for a new account
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="sidAccount"></param>
        /// <param name="rights"></param>
        /// <param name="controlType"></param>
        void AddFileSecurity(string fileName, SecurityIdentifier sidAccount,
            FileSystemRights rights, AccessControlType controlType)
        {
            FileSecurity fSecurity = File.GetAccessControl(fileName);
            
            // Add the FileSystemAccessRule to the security settings. 
            FileSystemAccessRule fRule = new FileSystemAccessRule(sidAccount, rights, controlType);
            fSecurity.AddAccessRule(fRule);
            
            // Set the new access settings.    
            File.SetAccessControl(fileName, fSecurity);
        }

        /// <summary>
        /// Serialize an Command into an XML format
        /// </summary>
        /// <param name="sCmdXML"></param>
        /// <param name="sCmd"></param>
        /// <param name="rgsParam"></param>
        /// <returns></returns>
        public bool SerializeCmdXML(ref string sCmdXML, string sCmd, string[] rgsParam)
        {
            // Fill in the data for the Command structure
            CCmdExec cmdExec = new CCmdExec();
            cmdExec.sCmd = sCmd;
            cmdExec.rgsParam = rgsParam;

            // Create an XML serializer using the CCmdExec structure type
            XmlSerializer xmlSer = new XmlSerializer(cmdExec.GetType());

            // Serialize the structure into an XML storage location
            StringBuilder sbXML = new StringBuilder();
            StringWriter swXML = new StringWriter(sbXML);
            xmlSer.Serialize(swXML, cmdExec);
            sCmdXML = sbXML.ToString();

            return true;
        }


        /// <summary>
        /// Serialize a Response structure into an XML format
        /// </summary>
        /// <param name="sRespXML"></param>
        /// <param name="CC"></param>
        /// <param name="rgsResult"></param>
        /// <returns></returns>
        public bool SerializeRespXML(ref string sRespXML, CMachInfo.ReturnCode CC, string[] rgsResult)
        {
            // Fill in the data for the Command structure
            CCmdResp cmdResp = new CCmdResp();
            cmdResp.CC = CC;
            cmdResp.rgsResult = rgsResult;

            // Create an XML serializer using the CCmdResp structure type
            XmlSerializer xmlSer = new XmlSerializer(cmdResp.GetType());

            // Serialize the structure into an XML storage location
            StringBuilder sbXML = new StringBuilder();
            StringWriter swXML = new StringWriter(sbXML);
            xmlSer.Serialize(swXML, cmdResp);
            sRespXML = sbXML.ToString();

            // Large responses may overflow the UDP packet.
            // Switch to alternate Response communications mechanism (file)
            if (sRespXML.Length > nSizeThresholdUDP)
            {
                // Get a unique temporary file path for the large response
                string sPathResult = Path.GetTempFileName();

                // Make a temporary place for the file so that the Response CMD structure can be serialized
                using (StreamWriter sw = new StreamWriter(sPathResult))
                {
                    sw.Write(sRespXML);
                }

                // Grant Temporary access to the File for the responsibility
                FileSecurity fSecurity = File.GetAccessControl(sPathResult);
                SecurityIdentifier sidEveryone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                AddFileSecurity(sPathResult, sidEveryone, FileSystemRights.Read | FileSystemRights.Delete, AccessControlType.Allow);

                // Define the structure that tells the method responsible for getting the file results
                // where to find the file.
                CCmdResp cmdLargeResp = new CCmdResp();
                cmdLargeResp.CC = cmdResp.CC;
                cmdLargeResp.sPathResult = sPathResult;

                // Create an XML serializer using the CCmdResp structure type
                XmlSerializer xmlLargerSer = new XmlSerializer(cmdLargeResp.GetType());

                // Serialize the structure into an XML storage location
                StringBuilder sbLargeXML = new StringBuilder();
                StringWriter swLargeXML = new StringWriter(sbLargeXML);
                xmlLargerSer.Serialize(swLargeXML, cmdLargeResp);
                sRespXML = sbLargeXML.ToString();
            }

            return true;
        }

        /// <summary>
        /// Deserialize an Command XML into structures
        /// </summary>
        /// <param name="sCmd"></param>
        /// <param name="rgsParam"></param>
        /// <param name="sCmdXML"></param>
        /// <returns></returns>
        public bool DeSerializeCmdXML(ref string sCmd, ref string[] rgsParam, string sCmdXML)
        {
            // Create an XML document containing the Command XML string
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(sCmdXML);

            // Create an XML reader over the source document
            XmlNodeReader xmlNodeReader = new XmlNodeReader(xmlDoc.DocumentElement);

            // Create the new structure to hold the deserialized XML
            CCmdExec cmdExec = new CCmdExec();

            // Create an XML serializer using the CCmdExec structure type
            XmlSerializer xmlSer = new XmlSerializer(cmdExec.GetType());

            // Deserializer the XML source into the target structure
            cmdExec = (CCmdExec)xmlSer.Deserialize(xmlNodeReader);

            sCmd = cmdExec.sCmd;
            rgsParam = cmdExec.rgsParam;

            return true;
        }



        /// <summary>
        /// Deserialize an Response XML into structures
        /// </summary>
        /// <param name="CC"></param>
        /// <param name="rgsResult"></param>
        /// <param name="sRespXML"></param>
        /// <returns></returns>
        public bool DeSerializeRespXML(ref CMachInfo.ReturnCode CC, ref string[] rgsResult, string sRespXML)
        {
            // Create an XML document containing the Command XML string
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(sRespXML);

            // Create an XML reader over the source document
            XmlNodeReader xmlNodeReader = new XmlNodeReader(xmlDoc.DocumentElement);

            // Create the new structure to hold the deserialized XML
            CCmdResp cmdResp = new CCmdResp();

            // Create an XML serializer using the CCmdResp structure type
            XmlSerializer xmlSer = new XmlSerializer(cmdResp.GetType());

            // Deserialize the XML source into the target structure
            cmdResp = (CCmdResp)xmlSer.Deserialize(xmlNodeReader);

            CC = cmdResp.CC;
            rgsResult = cmdResp.rgsResult;

            // Check if this is a Reference here.
            if (cmdResp.sPathResult != null && cmdResp.sPathResult != "")
            {
                // First, retrieve the contents of the file which will contain the serialized XML
                using (StreamReader sr = new StreamReader(cmdResp.sPathResult))
                {
                    // "Replace" the sResult with this new XML
                    string sResp = sr.ReadToEnd();
                    DeSerializeRespXML(ref CC, ref rgsResult, sResp);
                }

                // Then, delete the original file because it is no longer needed.
                try
                {
                    File.Delete(cmdResp.sPathResult);
                }
                catch (Exception)
                {
                }

            }

            return true;
        }

    }
}
