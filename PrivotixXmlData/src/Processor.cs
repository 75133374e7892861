using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Xml;

using PluginLib;

namespace PrivotixXmlData
{
	// Reads the update feed (RSS 2.0, extension elements in the tsu namespace):
	// the channel's pubDate and its items of type swupdate, alert and machine_depends.
	public class Processor
	{
		public const string S_TSU_NAMESPACE = "http://www.dorrivia.com/";

		public delegate bool InterestedInItem(string sItem);

		private static TraceSource tsTracer = new TraceSource("PrivotixXmlData.Processor");

		private XmlReader m_xrFeed;
		private DateTime m_dtPublishDate;
		private List<SwUpdate> m_listSwUpdates = new List<SwUpdate>();
		private List<Alert> m_listAlerts = new List<Alert>();
		private List<MachDepends> m_listMachDepends = new List<MachDepends>();

		public InterestedInItem InterestedInItemCallback { get; set; }

		public EventLogger EventLoggerCallback { get; set; }

		public DateTime PublishDate
		{
			get { return m_dtPublishDate; }
		}

		public List<SwUpdate> SwUpdatesList
		{
			get { return m_listSwUpdates; }
		}

		public List<Alert> AlertsList
		{
			get { return m_listAlerts; }
		}

		public List<MachDepends> MachDependsList
		{
			get { return m_listMachDepends; }
		}

		public bool CreateXmlReader(string sXmlData)
		{
			XmlReaderSettings xrsSettings = new XmlReaderSettings();
			xrsSettings.DtdProcessing = DtdProcessing.Prohibit;
			xrsSettings.XmlResolver = null;

			m_xrFeed = XmlReader.Create(new StringReader(sXmlData), xrsSettings);
			return true;
		}

		public void CloseXmlReader()
		{
			if (m_xrFeed != null)
			{
				m_xrFeed.Close();
				m_xrFeed = null;
			}
		}

		// Returns false (and logs the reason) when the feed can't be read.
		public bool ReadXmlData()
		{
			tsTracer.TraceInformation("[ReadXmlData] ==>");

			bool bRC = false;
			try
			{
				XmlDocument xdFeed = new XmlDocument();
				xdFeed.XmlResolver = null;
				xdFeed.Load(m_xrFeed);

				XmlNamespaceManager nsm = new XmlNamespaceManager(xdFeed.NameTable);
				nsm.AddNamespace("tsu", S_TSU_NAMESPACE);

				XmlNode xnChannel = xdFeed.SelectSingleNode("/rss/channel");
				if (xnChannel == null)
				{
					throw new XmlException("The feed holds no /rss/channel");
				}

				DateTime? dtPublishDate = GetDate(xnChannel, "pubDate", nsm);
				m_dtPublishDate = dtPublishDate ?? DateTime.MinValue;

				foreach (XmlElement xeItem in xnChannel.SelectNodes("item"))
				{
					string sType = xeItem.GetAttribute("type");
					if (InterestedInItemCallback != null && !InterestedInItemCallback(sType))
					{
						continue;
					}

					switch (sType)
					{
						case "swupdate":
							m_listSwUpdates.Add(new SwUpdate(xeItem, nsm));
							break;
						case "alert":
							m_listAlerts.Add(new Alert(xeItem, nsm));
							break;
						case "machine_depends":
							m_listMachDepends.Add(new MachDepends(xeItem, nsm));
							break;
						default:
							tsTracer.TraceInformation("Item type [{0}] skipped", sType);
							break;
					}
				}

				bRC = true;
			}
			catch (Exception e)
			{
				tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", e);
				if (EventLoggerCallback != null)
				{
					EventLoggerCallback(SeverityLevel.Error, "Update feed not readable: " + e.Message);
				}
			}

			tsTracer.TraceInformation("[ReadXmlData] <== bRC [{0}]", bRC);
			return bRC;
		}

		//
		// Field readers for the item classes; an absent field gives null / false.
		//
		internal static string GetText(XmlNode xnParent, string sName, XmlNamespaceManager nsm)
		{
			XmlNode xn = xnParent.SelectSingleNode(sName, nsm);
			return (xn == null) ? null : xn.InnerText.Trim();
		}

		internal static bool GetBool(XmlNode xnParent, string sName, XmlNamespaceManager nsm)
		{
			string sValue = GetText(xnParent, sName, nsm);
			return sValue == "1" || string.Equals(sValue, "true", StringComparison.OrdinalIgnoreCase);
		}

		// RFC 822 dates as RSS writes them.
		internal static DateTime? GetDate(XmlNode xnParent, string sName, XmlNamespaceManager nsm)
		{
			string sValue = GetText(xnParent, sName, nsm);
			return string.IsNullOrEmpty(sValue) ? (DateTime?)null : DateTime.Parse(sValue, CultureInfo.InvariantCulture);
		}

		internal static uint? GetUInt(XmlNode xnParent, string sName, XmlNamespaceManager nsm)
		{
			string sValue = GetText(xnParent, sName, nsm);
			return string.IsNullOrEmpty(sValue) ? (uint?)null : uint.Parse(sValue, CultureInfo.InvariantCulture);
		}

		internal static byte[] GetHex(XmlNode xnParent, string sName, XmlNamespaceManager nsm)
		{
			string sValue = GetText(xnParent, sName, nsm);
			return string.IsNullOrEmpty(sValue) ? null : SoapHexBinary.Parse(sValue).Value;
		}
	}	// class Processor
}	// namespace PrivotixXmlData
