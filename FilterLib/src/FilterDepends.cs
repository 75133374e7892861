using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

using libTMachInfo;
using PluginLib;
using PrivotixXmlData;

namespace FilterLib
{
	// Decides whether a feed item applies to this machine.
	public class FilterDepends
	{
		private static TraceSource tsTracer = new TraceSource("FilterLib.FilterDepends");

		public EventLogger EventLoggerCallback { get; set; }

		// sDependsShow names machine_depends items (ids separated by blanks, commas
		// or semicolons); the item is shown only when the machine meets all of them.
		public bool CheckDepends(string sDependsShow, Dictionary<string, MachDepends> dictMachDepends)
		{
			tsTracer.TraceInformation("[CheckDepends] ==> sDependsShow [{0}]", sDependsShow);

			bool bMet = true;
			string[] asDependIds = (sDependsShow ?? "").Split(new char[] { ' ', '\t', '\r', '\n', ',', ';' },
															   StringSplitOptions.RemoveEmptyEntries);
			foreach (string sDependId in asDependIds)
			{
				MachDepends machDepends;
				if (!dictMachDepends.TryGetValue(sDependId, out machDepends))
				{
					LogEvent(SeverityLevel.Warning, "Unknown machine_depends item [" + sDependId + "]");
					bMet = false;
				}
				else
				{
					bMet = IsMachineMatch(machDepends);
				}

				if (!bMet)
				{
					break;
				}
			}

			tsTracer.TraceInformation("[CheckDepends] <== bMet [{0}]", bMet);
			return bMet;
		}

		private bool IsMachineMatch(MachDepends machDepends)
		{
			string[] asValues;
			CMachInfo.ReturnCode nRC = new CMachInfo().GetValues(out asValues, machDepends.WmiXPath);
			if (nRC != CMachInfo.ReturnCode.RC_SUCCESS || asValues == null)
			{
				LogEvent(SeverityLevel.Warning,
						 string.Format("Machine value [{0}] for [{1}] not available, nRC [{2}]",
									   machDepends.WmiXPath, machDepends.DataId, nRC));
				return false;
			}

			string sPattern = "^(?:" + (machDepends.ValuePattern ?? ".*") + ")$";	// no pattern: any value
			foreach (string sValue in asValues)
			{
				if (Regex.IsMatch(sValue ?? "", sPattern, RegexOptions.IgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		private void LogEvent(SeverityLevel nLevel, string sMessage)
		{
			tsTracer.TraceInformation("[LogEvent] {0}", sMessage);
			if (EventLoggerCallback != null)
			{
				EventLoggerCallback(nLevel, sMessage);
			}
		}
	}	// class FilterDepends
}	// namespace FilterLib
