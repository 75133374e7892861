using System;
using System.Xml;

namespace PrivotixXmlData
{
	// A software update: an item of type swupdate in the update feed, plus the
	// state the SwUpdates plug-in keeps for it.
	public class SwUpdate
	{
		public enum CategoryType
		{
			OTHER,
			OSUI
		}

		public string DataId { get; private set; }
		public string Name { get; private set; }
		public string Version { get; private set; }
		public CategoryType Category { get; private set; }
		public bool Critical { get; private set; }
		public DateTime? Posted { get; private set; }
		public string HtmlDesc { get; private set; }
		public string PackageUrl { get; private set; }
		public byte[] PackageHash { get; private set; }		// MD5 digest of the package
		public uint? PackageSize { get; private set; }		// bytes
		public bool RebootReq { get; private set; }
		public string SetupArgs { get; private set; }
		public string DependsShow { get; private set; }		// machine_depends ids the machine must meet

		// state:
		public bool DependenciesMet { get; set; }
		public bool Presented { get; set; }
		public bool Viewed { get; set; }
		public bool Ignore { get; set; }
		public bool Downloaded { get; set; }
		public bool Installed { get; set; }

		// A critical update that applies here and is neither installed nor ignored.
		public bool UninstalledCritical
		{
			get { return Critical && DependenciesMet && !Installed && !Ignore; }
		}

		internal SwUpdate(XmlElement xeItem, XmlNamespaceManager nsm)
		{
			DataId = xeItem.GetAttribute("data_id");
			Name = Processor.GetText(xeItem, "title", nsm);
			HtmlDesc = Processor.GetText(xeItem, "description", nsm);
			Posted = Processor.GetDate(xeItem, "pubDate", nsm);
			Version = Processor.GetText(xeItem, "tsu:version", nsm);

			CategoryType nCategory;
			Enum.TryParse(Processor.GetText(xeItem, "tsu:category", nsm), true, out nCategory);
			Category = nCategory;

			Critical = Processor.GetBool(xeItem, "tsu:critical", nsm);
			PackageUrl = Processor.GetText(xeItem, "tsu:package_url", nsm);
			PackageHash = Processor.GetHex(xeItem, "tsu:package_hash", nsm);
			PackageSize = Processor.GetUInt(xeItem, "tsu:package_size", nsm);
			RebootReq = Processor.GetBool(xeItem, "tsu:reboot_required", nsm);
			SetupArgs = Processor.GetText(xeItem, "tsu:setup_args", nsm) ?? "";
			DependsShow = Processor.GetText(xeItem, "tsu:depends_show", nsm);
		}

		public override string ToString()
		{
			return Name;
		}
	}	// class SwUpdate
}	// namespace PrivotixXmlData
