using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace PrivotixXmlData
{
	// Writes an RSS 2.0 file in the feed's format (items carry their attributes,
	// e.g. data_id) for consumers outside TSS.
	public class RssXmlPublisher
	{
		private DateTime m_dtPubDate;
		private string m_sPath;
		private XmlWriter m_xwRss;

		public RssXmlPublisher(DateTime dtPubDate, string sPath)
		{
			m_dtPubDate = dtPubDate;
			m_sPath = sPath;
		}

		public void BeginPublishing(string sComment, string sVersion, string sTitle, string sDescription)
		{
			XmlWriterSettings xwsSettings = new XmlWriterSettings();
			xwsSettings.Indent = true;
			xwsSettings.Encoding = new UTF8Encoding(false);

			m_xwRss = XmlWriter.Create(m_sPath, xwsSettings);
			m_xwRss.WriteStartDocument();
			m_xwRss.WriteComment(" " + sComment + " ");
			m_xwRss.WriteStartElement("rss");
			m_xwRss.WriteAttributeString("version", "2.0");
			m_xwRss.WriteAttributeString("xmlns", "tsu", null, Processor.S_TSU_NAMESPACE);
			m_xwRss.WriteStartElement("channel");
			m_xwRss.WriteElementString("title", sTitle);
			m_xwRss.WriteElementString("description", sDescription);
			m_xwRss.WriteElementString("pubDate", m_dtPubDate.ToUniversalTime().ToString("r"));
			m_xwRss.WriteElementString("version", Processor.S_TSU_NAMESPACE, sVersion);
		}

		public void WriteChannelItem(string sTitle, Dictionary<string, string> dictAttr)
		{
			m_xwRss.WriteStartElement("item");
			foreach (KeyValuePair<string, string> kvpAttr in dictAttr)
			{
				m_xwRss.WriteAttributeString(kvpAttr.Key, kvpAttr.Value);
			}
			m_xwRss.WriteElementString("title", sTitle);
			m_xwRss.WriteEndElement();
		}

		public void EndPublishing()
		{
			m_xwRss.WriteEndDocument();
			m_xwRss.Close();
			m_xwRss = null;
		}
	}	// class RssXmlPublisher
}	// namespace PrivotixXmlData
