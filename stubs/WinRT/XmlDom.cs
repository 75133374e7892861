// Stand-in for the WinRT types Windows.Data.Xml.Dom (Windows.winmd): compile stand-in with the members
// TSS calls to fill a toast template, over System.Xml.
namespace Windows.Data.Xml.Dom
{
    public interface IXmlNode
    {
        IXmlNode AppendChild(IXmlNode newChild);
    }

    public class XmlText : IXmlNode
    {
        internal XmlText(System.Xml.XmlNode node)
        {
            m_node = node;
        }

        public IXmlNode AppendChild(IXmlNode newChild)
        {
            m_node.AppendChild(((XmlText)newChild).m_node);
            return newChild;
        }

        internal System.Xml.XmlNode m_node;
    }

    public sealed class XmlNodeList
    {
        internal XmlNodeList(System.Xml.XmlNodeList nodes)
        {
            m_nodes = nodes;
        }

        public IXmlNode this[int nIndex]
        {
            get { return new XmlText(m_nodes[nIndex]); }
        }

        private System.Xml.XmlNodeList m_nodes;
    }

    public sealed class XmlDocument
    {
        internal void LoadXml(string sXml)
        {
            m_doc.LoadXml(sXml);
        }

        public XmlNodeList GetElementsByTagName(string sTagName)
        {
            return new XmlNodeList(m_doc.GetElementsByTagName(sTagName));
        }

        public XmlText CreateTextNode(string sData)
        {
            return new XmlText(m_doc.CreateTextNode(sData));
        }

        private System.Xml.XmlDocument m_doc = new System.Xml.XmlDocument();
    }
}
