using System;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using PluginLib;
using PrivotixXmlData;

namespace SwUpdates
{
    public partial class SettingsPage : PluginPage
    {
        private static TraceSource tsTracer = new TraceSource("SwUpdates.SettingsPage");
        private SwUpdatesPlugin m_piSwUpdates;

        public SettingsPage(Plugin piParent)
            : base(piParent)
        {
            tsTracer.TraceInformation("[SettingsPage] ==>");

            m_piSwUpdates = (SwUpdatesPlugin) piParent;
            m_sCaption = Properties.Resources.SettingsPageCaption;
            m_sPageName = "SwUpdates.settings";

            this.InitializeComponent();

            tsTracer.TraceInformation("[SettingsPage] <==");
        }

        public override uint Init(IPluginContainer picContainerApp)
        {
            tsTracer.TraceInformation("[Init] ==>");
            uint nRC = base.Init(picContainerApp);

            // Show the level the plugin loaded
            bool bCritical = m_piSwUpdates.NotificationLevel == SwUpdatesPlugin.NotificationLevelType.NL_CRITICAL_SWUPDATES;
            m_rbCriticalSwUpdates.IsChecked = bCritical;
            m_rbAllSwUpdates.IsChecked = !bCritical;

            tsTracer.TraceInformation("[Init] <== nRC [{0}]", nRC);
            return nRC;
        }

        private void NotificationLevel_Checked(object sender, RoutedEventArgs e)
        {
            SwUpdatesPlugin.NotificationLevelType nLevel = (m_rbCriticalSwUpdates.IsChecked == true) ?
                SwUpdatesPlugin.NotificationLevelType.NL_CRITICAL_SWUPDATES :
                SwUpdatesPlugin.NotificationLevelType.NL_ALL_SWUPDATES;

            tsTracer.TraceInformation("[NotificationLevel_Checked] ==> nLevel [{0}]", nLevel);

            if (nLevel != m_piSwUpdates.NotificationLevel)
            {
                try
                {
                    m_piSwUpdates.NotificationLevel = nLevel;   // saved as the plugin's NotificationLevel property
                    m_piSwUpdates.OnNotificationLevelChanged(this);
                }
                catch (Exception eX)
                {
                    m_piSwUpdates.DisplayMessage(Properties.Resources.PluginCaption, eX.Message, SeverityLevel.Error);
                }
            }

            tsTracer.TraceInformation("[NotificationLevel_Checked] <==");
        }

        // Brings the ignored software updates back into the home page's list.
        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            tsTracer.TraceInformation("[Restore_Click] ==>");

            foreach (SwUpdate swu in m_piSwUpdates.SwUpdatesList.Where(c => c.Ignore).ToList())
            {
                m_piSwUpdates.IgnoreSwUpdate(this, swu, false);
            }

            tsTracer.TraceInformation("[Restore_Click] <==");
        }

        private void Home_LinkClicked(object sender, RoutedEventArgs e)
        {
            tsTracer.TraceInformation("[Home_LinkClicked] ==>");

            m_picContainerApp.SwitchPlugin(m_piSwUpdates, "SwUpdates.home");

            tsTracer.TraceInformation("[Home_LinkClicked] <==");
        }
    }
}
