using System;
using System.Xml;

namespace PrivotixXmlData
{
	// An alert: an item of type alert in the update feed, plus the state the
	// Alerts plug-in keeps for it.
	public class Alert
	{
		public string DataId { get; private set; }
		public string Name { get; private set; }
		public bool Critical { get; private set; }
		public string HtmlDesc { get; private set; }
		public DateTime? Posted { get; private set; }
		public DateTime? Updated { get; private set; }
		public bool Marketing { get; private set; }
		public string DependsShow { get; private set; }		// machine_depends ids the machine must meet

		// state:
		public bool DependenciesMet { get; set; }
		public bool Viewed { get; set; }
		public bool Deleted { get; set; }

		internal Alert(XmlElement xeItem, XmlNamespaceManager nsm)
		{
			DataId = xeItem.GetAttribute("data_id");
			Name = Processor.GetText(xeItem, "title", nsm);
			HtmlDesc = Processor.GetText(xeItem, "description", nsm);
			Posted = Processor.GetDate(xeItem, "pubDate", nsm);
			Updated = Processor.GetDate(xeItem, "tsu:updated", nsm);
			Critical = Processor.GetBool(xeItem, "tsu:critical", nsm);
			Marketing = Processor.GetBool(xeItem, "tsu:marketing", nsm);
			DependsShow = Processor.GetText(xeItem, "tsu:depends_show", nsm);
		}

		public override string ToString()
		{
			return Name;
		}
	}	// class Alert
}	// namespace PrivotixXmlData
