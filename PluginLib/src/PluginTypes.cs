using System;

namespace PluginLib
{
    /// <summary>
    /// Why the container stops or refreshes its plugins (Plugin.Stop, Plugin.Refresh).
    /// </summary>
    public enum ActionCode
    {
        NONE,                           // plain stop (application closing)
        SUSPEND,                        // system suspends, or the plugins are stopped to take new server data
        BACKGROUND,                     // the main window is shown again (restored)
        BACKGROUND_MINIMIZED,           // the main window is minimized
        BACKGROUND_RESOLUTION_CHANGED   // display or layout changed: content is placed anew
    }

    /// <summary>
    /// Severity of a logged event or a user message.
    /// </summary>
    public enum SeverityLevel
    {
        Error,
        Warning,
        Info
    }

    /// <summary>
    /// Run state of a plugin, kept by the Plugin base class.
    /// </summary>
    public enum RunState
    {
        NONE,           // created, not initialized
        INITIALIZED,    // Init done
        STARTED,        // Start done
        STOPPED         // Stop done
    }

    /// <summary>
    /// Plugin result codes. Success, UserIgnored and Reboot are also installer exit codes.
    /// </summary>
    public enum ReturnCode : uint
    {
        Success             = 0,
        PropertyKeyNotFound = 1,
        CriticalError       = 2,      // also the plug-ins' literal 2 for an unexpected error
        Busy,
        FileInvalid,
        XmlError,
        EmptyDataFromServer,
        UserIgnored         = 1602,
        Reboot              = 3010
    }

    /// <summary>
    /// How the container presents a user message (IPluginContainer.ShowUserMessage).
    /// </summary>
    public enum UserMessageFlags
    {
        DEFAULT,
        PM_ADD_TO_SYSTEM_TRAY,
        YesNo
    }

    /// <summary>
    /// Callback through which helper libraries log events into the container's event log.
    /// </summary>
    public delegate void EventLogger(SeverityLevel nSeverity, string sMessage);
}
