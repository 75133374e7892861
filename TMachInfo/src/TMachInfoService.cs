using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Xml;
using libTMachInfo;
using Microsoft.Win32;

namespace TMachInfo
{
    /// <summary>
    /// The TMachInfo Windows service: answers the XML commands that CMachInfo sends over UDP on 127.0.0.1.
    /// </summary>
    public class TMachInfoService : ServiceBase
    {
        private const String S_ADDR_BIND = "127.0.0.1";
        private const int N_PORT_BIND_DEFAULT = 1233;
        private const String S_REGKEY_UPDATES = @"HKEY_LOCAL_MACHINE\SOFTWARE\Solvimex\TSU\Updates";
        private const String S_REGKEY_RUN = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const String S_RUN_NAME = "TSS";
        private const String S_XPATH_OEMSTRING = @"/SysInfoWMI/Win32_ComputerSystem/OEMStringArray/String";
        private const String S_XPATH_MODEL = @"/SysInfoWMI/Win32_ComputerSystemProduct/Name";
        private const String S_XPATH_SERNUM = @"/SysInfoWMI/Win32_ComputerSystemProduct/IdentifyingNumber";
        private const String S_UPDATES_CACHE_FILE = "UpdatesXML.cache";

        private CSockUDP m_sockUDP;
        private String m_sInfoWMI;
        private String m_sCultureInfo = CultureInfo.CurrentCulture.ToString();
        private String m_sProxyURI;

        public TMachInfoService()
        {
            ServiceName = "TMachInfo";
        }

        protected override void OnStart(string[] args)
        {
            StartListening();
        }

        protected override void OnStop()
        {
            StopListening();
        }

        /// <summary>
        /// Gather the machine information, bind the UDP socket and wait for the first request.
        /// </summary>
        public void StartListening()
        {
            String sInfoWMI = null;
            new CInfoWMI().GatherInfo(ref sInfoWMI);
            m_sInfoWMI = sInfoWMI;

            int nPortBind = N_PORT_BIND_DEFAULT;
            Object objPort = Registry.GetValue(S_REGKEY_UPDATES, "nPortBind", null);
            if (objPort != null)
            {
                nPortBind = Int32.Parse(objPort.ToString());
            }

            m_sockUDP = new CSockUDP();
            try
            {
                m_sockUDP.CreateAndBindSocket(S_ADDR_BIND, nPortBind);
            }
            catch (Exception)
            {
                // Where SIO_UDP_CONNRESET isn't supported (Mono), go on with the socket already bound
                if (CSockUDP.m_Sock == null || !CSockUDP.m_Sock.IsBound)
                    throw;
            }
            m_sockUDP.SetupCallback(OnReceive);
        }

        public void StopListening()
        {
            m_sockUDP.ShutdownSocket();
        }

        private void OnReceive(IAsyncResult ar)
        {
            EndPoint epRemote = new IPEndPoint(IPAddress.Any, 0);
            String sCmdXML;
            try
            {
                int cbRx = CSockUDP.m_Sock.EndReceiveFrom(ar, ref epRemote);
                sCmdXML = Encoding.UTF8.GetString(m_sockUDP.m_rgbDataRx, 0, cbRx);
                m_sockUDP.SetupCallback(OnReceive);
            }
            catch (ObjectDisposedException)
            {
                return;     // the socket was closed on stop
            }
            catch (SocketException)
            {
                m_sockUDP.SetupCallback(OnReceive);
                return;
            }

            CSerializeXML xmlSer = new CSerializeXML();
            CMachInfo.ReturnCode rc;
            String[] rgsResult = null;
            try
            {
                String sCmd = null;
                String[] rgsParam = null;
                xmlSer.DeSerializeCmdXML(ref sCmd, ref rgsParam, sCmdXML);
                rc = ProcessCmd(sCmd, rgsParam ?? new String[0], ref rgsResult);
            }
            catch (Exception)
            {
                rc = CMachInfo.ReturnCode.RC_FAILURE;
            }

            String sRespXML = null;
            xmlSer.SerializeRespXML(ref sRespXML, rc, rgsResult);
            m_sockUDP.SendMsg(sRespXML, epRemote);
        }

        private static CMachInfo.ReturnCode Found(ref String[] rgsResult, params String[] rgsValue)
        {
            if (rgsValue == null || rgsValue.Length == 0 || rgsValue[0] == null || rgsValue[0] == "")
                return CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND;
            rgsResult = rgsValue;
            return CMachInfo.ReturnCode.RC_SUCCESS;
        }

        public CMachInfo.ReturnCode ProcessCmd(String sCmd, String[] rgsParam, ref String[] rgsResult)
        {
            CCmdGet cmdGet = new CCmdGet();
            CCmdReg cmdReg = new CCmdReg();
            switch (sCmd)
            {
                case "GetValueWMI":
                    return Found(ref rgsResult, cmdGet.GetValueWMI(rgsParam[0], m_sInfoWMI));
                case "GetValuesWMI":
                    rgsResult = cmdGet.GetValuesWMI(rgsParam[0], m_sInfoWMI);
                    return (rgsResult == null) ? CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND : CMachInfo.ReturnCode.RC_SUCCESS;
                case "Region":
                    // The OEM string carries the part number, then the region code: "<part number>,<region>"
                    String sOemString = cmdGet.GetValueWMI(S_XPATH_OEMSTRING, m_sInfoWMI) ?? "";
                    String[] rgsOemParts = sOemString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    return Found(ref rgsResult, (rgsOemParts.Length > 1) ? rgsOemParts[1].Trim() : "");
                case "Date.FirstBoot":
                    return Found(ref rgsResult, new CFirstBoot().getDateFirstBoot());
                case "Battery.SerialNum.ACPI":
                    return Found(ref rgsResult, new CBatteryACPI().GetBatterySerialNumber(UInt32.Parse(rgsParam[0])));
                case "Battery.SerialNum.WMI":
                    return Found(ref rgsResult, new CBatteryWMI().GetBatterySerialNumber());
                case "Reg.Write":
                    return cmdReg.WriteReg(rgsParam[0], rgsParam[1], rgsParam[2], RegistryValueKind.String);
                case "Reg.WriteDword":
                    return cmdReg.WriteReg(rgsParam[0], rgsParam[1], rgsParam[2], RegistryValueKind.DWord);
                case "Reg.Delete":
                    return cmdReg.DelReg(rgsParam[0], rgsParam[1]);
                case "Reg.EnumRegNames":
                    return cmdReg.EnumRegNames(ref rgsResult, rgsParam[0]);
                case "File.Ver":
                case "File.DateTime":
                case "File.Size":
                case "File.Delete":
                    return ProcessFileCmd(sCmd, rgsParam[0], ref rgsResult);
                case "Set.CultureInfo":
                    m_sCultureInfo = rgsParam[0];
                    return CMachInfo.ReturnCode.RC_SUCCESS;
                case "Set.ProxyURI":
                    m_sProxyURI = String.IsNullOrEmpty(rgsParam[0]) ? null : rgsParam[0];
                    CHealthUpdate.SetProxyURL(m_sProxyURI);
                    return CMachInfo.ReturnCode.RC_SUCCESS;
                case "Enable.Run":
                    return EnableRun(Boolean.Parse(rgsParam[0]));
                case "Get.UpdatesXML":
                    return GetUpdatesXML(Boolean.Parse(rgsParam[0]), ref rgsResult);
                default:
                    return CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND;
            }
        }

        private CMachInfo.ReturnCode ProcessFileCmd(String sCmd, String sFileSpec, ref String[] rgsResult)
        {
            if (!File.Exists(sFileSpec))
                return CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND;
            try
            {
                switch (sCmd)
                {
                    case "File.Ver":
                        FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(sFileSpec);
                        if (fvi.FileVersion == null)
                            return CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND;
                        return Found(ref rgsResult, String.Format("{0}.{1}.{2}.{3}", fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart));
                    case "File.DateTime":
                        return Found(ref rgsResult, File.GetLastWriteTime(sFileSpec).ToString(CultureInfo.InvariantCulture));
                    case "File.Size":
                        return Found(ref rgsResult, new FileInfo(sFileSpec).Length.ToString());
                    default:
                        File.Delete(sFileSpec);
                        return CMachInfo.ReturnCode.RC_SUCCESS;
                }
            }
            catch (UnauthorizedAccessException)
            {
                return CMachInfo.ReturnCode.RC_ACCESS_DENIED;
            }
        }

        /// <summary>
        /// Fetch the update feed for this machine from the update server (setting sUpdatesURL), or serve the cached one.
        /// A good feed is cached, the reported item states are saved and the health settings and log posting follow it.
        /// </summary>
        private CMachInfo.ReturnCode GetUpdatesXML(bool fIgnoreCache, ref String[] rgsResult)
        {
            String sPathCache = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, S_UPDATES_CACHE_FILE);
            if (!fIgnoreCache && File.Exists(sPathCache))
                return Found(ref rgsResult, File.ReadAllText(sPathCache, Encoding.UTF8));

            CCmdGet cmdGet = new CCmdGet();
            String sNumSer = cmdGet.GetValueWMI(S_XPATH_SERNUM, m_sInfoWMI) ?? "";
            String sNumPart = CMachInfo.ExtractPartNumFromOemString(cmdGet.GetValueWMI(S_XPATH_OEMSTRING, m_sInfoWMI) ?? "");
            ClientBehavior clientBehavior = new ClientBehavior();
            clientBehavior.ProcessPluginData();

            String sUpdatesXML;
            try
            {
                WebClient wc = new WebClient();
                wc.Encoding = Encoding.UTF8;
                if (m_sProxyURI != null)
                {
                    wc.Proxy = new WebProxy(m_sProxyURI);
                }
                wc.QueryString["sModel"] = cmdGet.GetValueWMI(S_XPATH_MODEL, m_sInfoWMI) ?? "";
                wc.QueryString["sSerNum"] = sNumSer;
                wc.QueryString["sPartNum"] = sNumPart;
                wc.QueryString["sCulture"] = m_sCultureInfo;
                wc.QueryString["sItems"] = clientBehavior.BuildQueryString();
                sUpdatesXML = wc.DownloadString((String)Registry.GetValue(S_REGKEY_UPDATES, "sUpdatesURL", null));
            }
            catch (Exception)
            {
                return CMachInfo.ReturnCode.RC_UPDATES_NETWORK_ERROR;
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(sUpdatesXML);
            }
            catch (XmlException)
            {
                return CMachInfo.ReturnCode.RC_UPDATES_VERIFY_ERROR;
            }

            File.WriteAllText(sPathCache, sUpdatesXML, Encoding.UTF8);
            clientBehavior.SaveLastReportedItemStates();
            CHealthUpdate healthUpdate = new CHealthUpdate();
            healthUpdate.SetHealthUpdateUrlFromXml(sUpdatesXML, sNumPart, sNumSer);
            healthUpdate.PostLogFilesIfEnabled(sNumPart, sNumSer);
            return Found(ref rgsResult, sUpdatesXML);
        }

        /// <summary>
        /// Write or remove the log-on Run entry that starts TSS hidden.
        /// </summary>
        private CMachInfo.ReturnCode EnableRun(bool fEnable)
        {
            if (fEnable)
            {
                String sPathTSS = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TSS.exe");
                Registry.SetValue(S_REGKEY_RUN, S_RUN_NAME, "\"" + sPathTSS + "\" /hide");
            }
            else
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(S_REGKEY_RUN.Replace(@"HKEY_LOCAL_MACHINE\", ""), true))
                {
                    if (key != null)
                        key.DeleteValue(S_RUN_NAME, false);
                }
            }
            return CMachInfo.ReturnCode.RC_SUCCESS;
        }

        public static void Main(string[] args)
        {
            ServiceBase.Run(new TMachInfoService());
        }
    }
}
