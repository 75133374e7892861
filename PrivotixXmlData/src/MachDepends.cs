using System.Xml;

namespace PrivotixXmlData
{
	// An item of type machine_depends: a condition on the machine. It is met when a
	// value that the TMachInfo service gives for WmiXPath (e.g.
	// /SysInfoWMI/Win32_ComputerSystemProduct/Name) matches ValuePattern, a regular
	// expression for the whole value, case ignored (FilterLib.FilterDepends checks it).
	public class MachDepends
	{
		public string DataId { get; private set; }
		public string WmiXPath { get; private set; }
		public string ValuePattern { get; private set; }

		internal MachDepends(XmlElement xeItem, XmlNamespaceManager nsm)
		{
			DataId = xeItem.GetAttribute("data_id");
			WmiXPath = Processor.GetText(xeItem, "tsu:wmi_xpath", nsm);
			ValuePattern = Processor.GetText(xeItem, "tsu:value_pattern", nsm);
		}
	}	// class MachDepends
}	// namespace PrivotixXmlData
