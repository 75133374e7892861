using System;
using PrivotixXmlData;

namespace Alerts
{
	public class AlertsChangedEventArgs : EventArgs
	{
		public enum ChangeType
		{
			N_ALERT_DELETED,
			N_ALERT_UNDELETED,
			N_SERVER_REFRESH,
			N_ALERTS_MODIFIED
		}

		private Alert m_alt;
		private ChangeType m_nChange;

		// The alert concerned (null for a change to the whole list)
		public Alert Alert
		{
			get { return m_alt; }
		}

		public ChangeType Change
		{
			get { return m_nChange; }
		}

		public AlertsChangedEventArgs(Alert alt, ChangeType nChange)
		{
			m_alt = alt;
			m_nChange = nChange;
		}
	}
}
