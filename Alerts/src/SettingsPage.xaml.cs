using System;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using PluginLib;
using PrivotixXmlData;

namespace Alerts
{
	public partial class SettingsPage : PluginPage
	{
		private static TraceSource tsTracer = new TraceSource("Alerts.SettingsPage");
		private AlertsPlugin m_piAlerts;

		public SettingsPage(Plugin piParent)
			: base(piParent)
		{
			tsTracer.TraceInformation("[SettingsPage] ==>");

			m_piAlerts = (AlertsPlugin)piParent;
			m_sCaption = Properties.Resources.SettingsPageCaption;
			m_sPageName = "alerts.settings";

			this.InitializeComponent();

			tsTracer.TraceInformation("[SettingsPage] <==");
		}

		public override uint Init(IPluginContainer picContainerApp)
		{
			tsTracer.TraceInformation("[Init] ==>");
			uint nRC = base.Init(picContainerApp);

			// Show the level the plugin loaded
			bool bCritical = m_piAlerts.NotificationLevel == AlertsPlugin.NotificationLevelType.NL_CRITICAL_ALERTS;
			m_rbCriticalAlerts.IsChecked = bCritical;
			m_rbAllAlerts.IsChecked = !bCritical;

			tsTracer.TraceInformation("[Init] <== nRC [{0}]", nRC);
			return nRC;
		}

		private void NotificationLevel_Checked(object sender, RoutedEventArgs e)
		{
			AlertsPlugin.NotificationLevelType nLevel = (m_rbCriticalAlerts.IsChecked == true) ?
				AlertsPlugin.NotificationLevelType.NL_CRITICAL_ALERTS :
				AlertsPlugin.NotificationLevelType.NL_ALL_ALERTS;

			tsTracer.TraceInformation("[NotificationLevel_Checked] ==> nLevel [{0}]", nLevel);

			if (nLevel != m_piAlerts.NotificationLevel)
			{
				try
				{
					m_piAlerts.NotificationLevel = nLevel;	// saved as the plugin's NotificationLevel property
					m_piAlerts.OnNotificationLevelChanged(this);
				}
				catch (Exception eX)
				{
					m_piAlerts.DisplayMessage(Properties.Resources.PluginCaption, eX.Message, SeverityLevel.Error);
				}
			}

			tsTracer.TraceInformation("[NotificationLevel_Checked] <==");
		}

		// Brings the deleted alerts back into the home page's list.
		private void Restore_Click(object sender, RoutedEventArgs e)
		{
			tsTracer.TraceInformation("[Restore_Click] ==>");

			foreach (Alert alt in m_piAlerts.AlertsList.Where(c => c.Deleted).ToList())
			{
				m_piAlerts.DeleteAlert(this, alt, false);
			}

			tsTracer.TraceInformation("[Restore_Click] <==");
		}

		private void Home_LinkClicked(object sender, RoutedEventArgs e)
		{
			tsTracer.TraceInformation("[Home_LinkClicked] ==>");

			m_picContainerApp.SwitchPlugin(m_piAlerts, "alerts.home");

			tsTracer.TraceInformation("[Home_LinkClicked] <==");
		}
	}
}
