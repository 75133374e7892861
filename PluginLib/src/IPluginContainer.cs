using System;

namespace PluginLib
{
    /// <summary>
    /// The application that hosts the plugins (TSS's MainWindow).
    /// </summary>
    public interface IPluginContainer
    {
        // The plugin has its data ready; the container may show its notify icon.
        void PluginReady(Plugin sender);

        // Enable or disable "Check for Updates" while the plugin is busy.
        void EnableCheckForUpdates(Plugin sender, bool bEnable);

        // Write an event to the application's event log.
        void ErrorLog(Plugin sender, SeverityLevel slSeverity, string sError);

        // Queue a message for the notification area.
        void ShowUserMessage(Plugin sender, string sTitle, string sMessage,
                             UserMessageFlags nMessageFlags, SeverityLevel nSeverity);

        // Next time the plugin has work to do (the container saves it with its settings).
        void SetNextActionDate(DateTime dtNextAction);

        // Show another page of the plugin, by its page name.
        void SwitchPlugin(Plugin sender, string sNewPluginPage);

        // True while the main window is shown.
        bool Visible();
    }
}
