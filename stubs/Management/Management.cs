// Stand-in for System.Management (Windows Management Instrumentation), which Mono lacks.
// Only the members TMachInfo calls. "SELECT * from <Class>" is answered from the XML data file
// named by the environment variable TMACHINFO_WMI_DATA:
//   <wmi><Win32_BIOS><SerialNumber>..</SerialNumber></Win32_BIOS>
//        <Win32_ComputerSystem><OEMStringArray><String>..</String></OEMStringArray></Win32_ComputerSystem></wmi>
// Each element under <wmi> is one instance of its class; a property with child elements is an array of CIM type String.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace System.Management
{
    public enum CimType { None = 0, String = 8 }
    public enum ImpersonationLevel { Default, Anonymous, Identify, Impersonate, Delegate }
    public enum AuthenticationLevel { Default, None, Connect, Call, Packet, PacketIntegrity, PacketPrivacy, Unchanged = -1 }

    public class ManagementException : SystemException
    {
        public ManagementException(string sMessage) : base(sMessage) { }
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string sPath) { Path = sPath; }
        public string Path { get; set; }
    }

    public class ManagementScope
    {
        public ManagementPath Path { get; set; }
        public ConnectionOptions Options { get; set; }
        public void Connect() { }
    }

    public class SelectQuery
    {
        public SelectQuery(string sQuery) { QueryString = sQuery; }
        public string QueryString { get; set; }
    }

    public class QualifierData
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class PropertyData
    {
        internal PropertyData(XmlElement xProperty)
        {
            Name = xProperty.Name;
            List<XmlElement> rgItems = xProperty.ChildNodes.OfType<XmlElement>().ToList();
            IsArray = rgItems.Count > 0;
            Value = IsArray ? (object)rgItems.Select(x => (object)x.InnerText).ToArray() : xProperty.InnerText;
        }
        public string Name { get; private set; }
        public object Value { get; private set; }
        public bool IsArray { get; private set; }
        public CimType Type { get { return CimType.String; } }
        public IEnumerable<QualifierData> Qualifiers { get { return new QualifierData[0]; } }
    }

    public class ManagementObject
    {
        private readonly List<PropertyData> m_rgProperties;
        internal ManagementObject(XmlElement xInstance)
        {
            m_rgProperties = xInstance.ChildNodes.OfType<XmlElement>().Select(x => new PropertyData(x)).ToList();
        }
        public IEnumerable<PropertyData> Properties { get { return m_rgProperties; } }
        public object this[string sName]
        {
            get
            {
                PropertyData pd = m_rgProperties.FirstOrDefault(p => p.Name.Equals(sName, StringComparison.OrdinalIgnoreCase));
                if (pd == null)
                    throw new ManagementException("Not found: " + sName);
                return pd.Value;
            }
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string m_sQuery;
        public ManagementObjectSearcher(string sQuery) { m_sQuery = sQuery; }
        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query) { m_sQuery = query.QueryString; }

        public IEnumerable<ManagementObject> Get()
        {
            string[] rgsWords = m_sQuery.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (rgsWords.Length != 4 || !rgsWords[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase)
                || !rgsWords[2].Equals("from", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Invalid query: " + m_sQuery);

            string sPathData = Environment.GetEnvironmentVariable("TMACHINFO_WMI_DATA");
            if (String.IsNullOrEmpty(sPathData) || !IO.File.Exists(sPathData))
                return new ManagementObject[0];

            XmlDocument doc = new XmlDocument();
            doc.Load(sPathData);
            return doc.DocumentElement.ChildNodes.OfType<XmlElement>()
                .Where(x => x.Name.Equals(rgsWords[3], StringComparison.OrdinalIgnoreCase))
                .Select(x => new ManagementObject(x)).ToList();
        }
    }
}
