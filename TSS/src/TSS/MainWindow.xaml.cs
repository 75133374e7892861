using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.ServiceProcess;
using System.Threading;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using Windows.Foundation;
using Windows.UI.Notifications;
using Microsoft.Win32;
using TSensLib;
using WinForms = System.Windows.Forms;
using Utility;
using PluginLib;
using libTMachInfo;


namespace TSS
{
    /// <summary>
    /// Main application window.
    /// </summary>
    public partial class MainWindow : Window, IPluginContainer
    {
        #region Declarations

        // Tracer
        private static TraceSource tsTracer = new TraceSource("TSS.TSSForm");

        // Timeout
        private const int BUBBLE_TIMEOUT = 5000;

        // Registry value names
        private const string m_csFirstCheckForUpdates = "FirstCheckForUpdates";
        /// <summary>
        /// Value names read by ReadSettings and written by SaveSettings under m_csRegKey; the dates
        /// among them are stored as text in the invariant culture, so DateTime.Parse with the same
        /// culture reads them back on any locale.
        /// </summary>
        private const string m_csFirstServiceDate = "FirstServiceDate";
        private const string m_csLastCheckForUpdates = "LastCheckForUpdates";
        private const string m_csNextActionDate = "NextActionDate";
        /// <summary>
        /// Read only by GetAccessAgreementStatus, which turns a non-empty value of this name into
        /// the AccessAgreementAccepted DWORD and then deletes it.
        /// </summary>
        private const string m_csPrivacyAgreementAcceptedDate = "PrivacyAgreementAcceptedDate";
        private const string m_csAccessAgreementAccepted = "AccessAgreementAccepted";
        /// <summary>
        /// Stores the count of consecutive failed background update fetches; RetrieveGabaiUpdates
        /// doubles the retry delay with each failure and resets the count to zero on success.
        /// </summary>
        private const string m_csUpdateRetryCount = "RetryCount";

        // TSS registry key
        private const string m_csRegKey = @"HKLM\SOFTWARE\Solvimex\TSU\TSS";

        // TSS OOBE registry key
        private const string m_csTSSOOBEActivatedPath = @"HKLM\SOFTWARE\SOLVIMEX\OOBE_EULA";
        /// <summary>
        /// ReadSettings sets m_bTSSOOBEActivated only when this DWORD equals 1; a missing value
        /// counts as 0.
        /// </summary>
        private const string m_csTSSOOBEActivatedValue = "TSS OOBE Activated";

        // Specific COM error codes for toast failure
        private const int WPN_E_NOTIFICATION_TYPE_DISABLED = unchecked((int)0x803E0114);
        /// <summary>
        /// HRESULTs compared with ToastFailedEventArgs.ErrorCode; ToastFailed acts only on the
        /// dropped-toast code, by putting the message back in the queue.
        /// </summary>
        private const int WPN_E_TOAST_NOTIFICATION_DROPPED = unchecked((int)0x803E0207);

        /// <summary>
        /// Minutes between plugin CheckForCriticalItems passes; StartPlugins schedules the first
        /// pass this far ahead and CheckForCriticalItems keeps the next one no further away than
        /// this.
        /// </summary>
        private const int m_cnCriticalItemCheckInterval = 30;

        // Bubble message timer
        static WinForms.Timer m_timerUserMessage = null;

        // Main instance filtered messages
        public static uint wm_ShowOrigInstance = 0;
        /// <summary>
        /// Message numbers that WndProc tests before any fixed Windows message: show the window,
        /// close it, or close it as a rejected agreement. They are public static so other code can
        /// assign them.
        /// </summary>
        public static uint wm_ExitOrigInstance = 0;
        public static uint wm_RejectAgreement = 0;

        // Language support
        private bool m_bMenuToolTipEnabled = false;

        /// <summary>
        /// Selects the alternate access-agreement label in OverlayControlLabels, is passed to every
        /// PrivacyForm, and GetProperty hands it to plugins as text.
        /// </summary>
        private bool m_bTSSOOBEActivated = false;

        // Exit Codes
        public enum ExitCode
        {
            /// <summary>
            /// Window_Closing_1 reads these: ServiceNotAvailable, PreinstallIncomplete,
            /// InitializationError and NoPluginsFound close without saving anything, while the
            /// others save settings, and AccessAgreementRejected and UnsupportedSystem also turn
            /// off run-at-startup.
            /// </summary>
            NormalExit = 0,
            ServiceNotAvailable,
            PreinstallIncomplete,
            UnsupportedSystem,
            InitializationError,
            NoPluginsFound,
            TSSIsExpired,
            AccessAgreementRejected,
        };

        /// <summary>
        /// Set just before a forced Close; it stays NormalExit for a quit from the tray menu, a
        /// session end or the exit message.
        /// </summary>
        private ExitCode m_nExitCode = ExitCode.NormalExit;

        // If TRUE, closing the window exits the program, otherwise it only hides.
        private bool m_bAllowQuit = false;

        // Current directory where TSU.EXE is running
        private string m_sWorkingDir;

        // Current plugin displayed in the window
        private Plugin m_pluginCurrent = null;

        // Current plugin page
        private PluginPage m_pluginPageCurrent = null;

        // Selected plugin.
        private int m_pluginListSelectedIndex;

        // Machine information (read from service)
        private string m_sModel;
        /// <summary>
        /// Filled by ReadSettings; a failed read of model, serial or SKU makes ReadSettings fail,
        /// while the two OS values are read without checking the result.
        /// </summary>
        private string m_sSerial;
        private string m_sPartNum;
        private string m_sRegion;
        private string m_sOsName;
        private string m_sOsServicePack;

        // Date of first access to TSS
        private DateTime m_dtFirstServiceDate = DateTime.MinValue;

        // Time when next access agreement or check for updates will occur
        private DateTime m_dtNextActionDate = DateTime.MinValue;

        // Time when next item level protection update occurs
        private DateTime m_dtCheckForCriticalItems;

        // Last time the check for updates occurred.
        private DateTime m_dtLastCheckForUpdates = DateTime.MinValue;

        // Time when first check for updates occurred.
        private DateTime m_dtFirstCheckForUpdates = DateTime.MinValue;

        // Number of failed update retries
        private uint m_nUpdateRetryCount;

        // Privacy agreement status
        private bool m_bAccessAgreementAccepted = false;

        /// <summary>
        /// Static guard used by ShowUI so a second restore request while the privacy dialog is open
        /// returns instead of opening another dialog.
        /// </summary>
        private static bool m_PrivacyFormDialogActive = false;

        public bool AccessAgreementAccepted
        {
            // Loaded from the registry in CheckTEWActiveEULAState during Window_Loaded_1, then
            // changed only by the privacy dialogs and the reject-agreement message.
            get { return m_bAccessAgreementAccepted; }
        }

        // Hide window?
        private bool m_bHide = true;

        // TSU Plugins
        private ArrayList m_aPlugins = new ArrayList();

        // Plugins to disable check for updates.
        private ArrayList m_aDisableUpdatePlugins = new ArrayList();

        // Plugin page buttons
        private List<TSSPluginListItem> m_aPluginListItems = new List<TSSPluginListItem>();

        // TSS app launch date
        private DateTime m_dtAppLaunchDate = DateTime.Now;

        // The last user notification message
        private UserMessage m_umsgLastUserMessage;

        // Notification message interval - default setting for first verying time
        private int m_nNotificationMsgInterval = 120;

        // Background check interval
        private int m_nBgCheckInterval = 43200;

        // Is a user message available but not displayed?
        private bool m_bUserNotificationMsgActive;

        // Plugin that sent the last user notification message
        private Plugin m_pluginMessage;

        // Message queue
        private Queue m_qMessages = new Queue();


        // Managed Windows
        private Window windowPlugin = null;

        // System tray service icon
        private WinForms.NotifyIcon notifyIcon = null;
        /// <summary>
        /// Built once in CreateNotifyIcon; ShowPluginButtons inserts one item per plugin ahead of
        /// the separator, restore and exit entries.
        /// </summary>
        private WinForms.ContextMenuStrip mnuNotify = null;
        private WinForms.ToolStripSeparator toolStripSeparator1 = null;
        private WinForms.ToolStripMenuItem restoreToolStripMenuItem = null;
        private WinForms.ToolStripMenuItem exitToolStripMenuItem = null;

        // Background check timer
        System.Windows.Threading.DispatcherTimer timerBgCheck = null;

        /// <summary>
        /// Last known screen size in physical pixels; UpdateWindowsPosition re-fits the window only
        /// when the current size differs from it, and portrait checks for the link layout and the
        /// privacy dialogs read it.
        /// </summary>
        private Win32Type.AREA LastDisplayArea = new Win32Type.AREA();

        /// <summary>
        /// Read once per window during field initialisation; when true, the plugin named
        /// pchealthinfo sorts with DisplayOrder 1000 and gets no button.
        /// </summary>
        private bool bPCHMActivateDataTransfer = CheckPCHMActivateDataTransfer().Value;
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="bHide">true to hide the window, false otherwise.</param>
        public MainWindow(bool bHide = false)
        {
            App.LoadResources();
            m_bHide = bHide;
            // Plugins are later searched in the Plugins subfolder of this current directory, not
            // of the executable's own folder.
            m_sWorkingDir = Directory.GetCurrentDirectory();

            InitializeComponent();
            // InitWindowsPosition touches named XAML elements, so it must follow
            // InitializeComponent; it also sets Win32Type.dDpi, which every later size calculation
            // divides by.
            InitWindowsPosition();

            // The background timer and the tray icon both start inactive; EnableBgCheckTimer and
            // the show and hide paths switch them on later.
            CreateDispatcherTimer();
            CreateNotifyIcon();

            // Must run before ShowPluginButtons, because CreatePluginButton copies
            // m_bMenuToolTipEnabled into each item's tooltip.
            EnableLeftMenuToolTip();
            m_pluginListSelectedIndex = 0;
            // The selection is set before the handlers are attached, so this initial index does
            // not trigger a plugin switch while no plugin is loaded.
            this.ListBoxLeftMenu.SelectedIndex = m_pluginListSelectedIndex;
            this.ListBoxLeftMenu.SelectionChanged += ListBoxLeftMenu_SelectionChanged;
            this.PortraitComboMenu.SelectedIndex = m_pluginListSelectedIndex;
            this.PortraitComboMenu.SelectionChanged += PortraitComboMenu_SelectionChanged;

            // Runs on any display-settings change; raising MaxWidth before Width and lowering it
            // after keeps the cap from blocking the one-unit change, so the size ends where it
            // started while the window is resized twice.
            System.EventHandler h = (sender, e) => {
                //workaround
                this.MaxWidth += 1;
                this.Width += 1;
                this.Width -= 1;
                this.MaxWidth -= 1;
            };
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += h;

            // The queue timer sits in a static field but is created here per window;
            // DestroyFormsTimer sets it to null, which is why its users test for null. It is
            // created stopped and ShowUserMessage starts it.
            m_timerUserMessage = new WinForms.Timer();
            m_timerUserMessage.Interval = 15000;
            m_timerUserMessage.Tick += new System.EventHandler(TimerUserMessage_Tick);
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Decides between hiding to the tray and a real shutdown; every forced Close in
        /// Window_Loaded_1 also lands here with m_nExitCode and m_bAllowQuit already set.
        /// </summary>
        private void Window_Closing_1 (object sender, CancelEventArgs e)
        {
            try
            {
                // The four startup failures throw to skip the save path: the empty catch swallows
                // the exception and e.Cancel stays false, so the window closes with nothing
                // written and no plugin stopped.
                switch (m_nExitCode)
                {
                    case ExitCode.ServiceNotAvailable:
                    case ExitCode.PreinstallIncomplete:
                    case ExitCode.InitializationError:
                    case ExitCode.NoPluginsFound:
                        DestroyFormsTimer();
                        DestroyNotifyIcon();
                        throw new Exception("Exiting without saving settings.");

                    default:
                        // An expired service period forces a real exit even when m_bAllowQuit is
                        // false, and also turns run-at-startup off below.
                        bool bExpired = CheckExpiration(false);

                        if (!m_bAllowQuit
                          && !bExpired)
                        {
                            // Clicking on the X only minimizes the app.
                            HideUI();
                            e.Cancel = true;
                        }
                        else
                        {
                            DestroyFormsTimer();
                            DestroyNotifyIcon();

                            if (m_nExitCode == ExitCode.AccessAgreementRejected
                              || m_nExitCode == ExitCode.UnsupportedSystem
                              || bExpired)
                            {
                                EnableRunAtStartup(false);
                            }

                            // The background timer is stopped first so no update check starts
                            // before the dispatcher shuts down; each plugin saves before
                            // StopPlugins stops it, and SaveSettings then writes the final values.
                            EnableBgCheckTimer (false);
                            foreach (Plugin p in m_aPlugins)
                            {
                                p.Save();
                            }
                            StopPlugins (ActionCode.NONE);
                            SaveSettings();

                            // Removes the WndProc hook added in Window_ContentRendered_1, then
                            // ends the dispatcher loop so the UI thread stops processing messages.
                            HwndSource source = HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle);
                            source.RemoveHook(WndProc);
                            System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
                            e.Cancel = false;
                        }
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs the startup checks in a fixed order; each failure sets m_nExitCode and throws, and
        /// the catch sets m_bAllowQuit and calls Close so Window_Closing_1 sees the reason. The
        /// service check comes first because the audit-mode, agreement, manufacturer and settings
        /// checks all go through CMachInfo.
        /// </summary>
        private void Window_Loaded_1 (object sender, RoutedEventArgs e)
        {
            try
            {
                // Hide the window on startup for accelerated kick-off
                if (m_bHide)
                {
                    Hide();
                }

                this.btnUpdate.ToolTip = TSS.Properties.Resources.CheckForUpdatesToolTip;

                // Give the service a chance to fully open
                if (!CheckServiceRunning())
                {
                    ErrorLog(null, SeverityLevel.Error, "TSS Load: could not communicate with TMachInfo service");

                    // Message boxes are skipped on a hidden start, so such a start fails silently
                    // apart from any event-log entry.
                    if (!m_bHide)
                    {
                        PluginLib.MessageBox.Show(TSS.Properties.Resources.ReadSettingsFailed,
                            TSS.Properties.Resources.ApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    m_nExitCode = ExitCode.ServiceNotAvailable;
                    throw new Exception("TSS Service is not running!");
                }

                // Only a readable image state other than complete stops startup here.
                if (CheckPreinstallAuditMode())
                {
                    m_nExitCode = ExitCode.PreinstallIncomplete;
                    throw new Exception("Machine is still in Preinstall Audit mode.");
                }

                // Delay access to any drives, including the partition where
                // TSS might be stored, if EULA has not been accepted.
                if (CheckTEWActiveEULAState())
                {
                    // The check above also loaded the saved agreement flag into
                    // m_bAccessAgreementAccepted, which ReadSettings, TSSForm_Shown and
                    // StartPlugins rely on later.
                    m_nExitCode = ExitCode.AccessAgreementRejected;
                    throw new Exception("TEW is present and user has not accepted EULA.");
                }

                // Rejects machines whose manufacturer string lacks the expected maker name; the
                // UnsupportedSystem code also turns off run-at-startup on close.
                if (!IsSolvimexSystem())
                {
                    if (!m_bHide)
                    {
                        PluginLib.MessageBox.Show(TSS.Properties.Resources.NotSolvimexSystem,
                            TSS.Properties.Resources.ApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                    m_nExitCode = ExitCode.UnsupportedSystem;
                    throw new Exception("Unsupported computer.");
                }

                // ReadSettings fails on any failed mandatory service read or on a stored date that
                // cannot be parsed.
                if (!ReadSettings())
                {
                    if (!m_bHide)
                    {
                        PluginLib.MessageBox.Show(TSS.Properties.Resources.ReadSettingsFailed,
                            TSS.Properties.Resources.ApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    m_nExitCode = ExitCode.InitializationError;
                    throw new Exception("ReadSettings() failed!");
                }

                // If elevated, add to event log
                if (PluginLib.Util.IsProcessElevated())
                {
                   ErrorLog(null, SeverityLevel.Info, TSS.Properties.Resources.ApplicationTitle + " started");
                }

                // Find plugins in program directory's \Plugins subdirectory
                string sPluginFolder = m_sWorkingDir + @"\Plugins";

                try
                {
                    // TopDirectoryOnly keeps subfolders out; the empty catch turns a missing
                    // Plugins folder into zero plugins, which the next check reports. Each file is
                    // tried with a class name that CalcPluginClassName derives from the file name.
                    string[] sFiles = Directory.GetFiles(sPluginFolder, "*.dll", SearchOption.TopDirectoryOnly);
                    foreach (string sFile in sFiles)
                    {
                        AddPlugin(sFile, CalcPluginClassName(sFile));
                    }
                }
                catch {}

                // Unlike the earlier failures, this message box appears even when the window
                // started hidden.
                if (m_aPlugins.Count == 0)
                {
                    string strMsg = TSS.Properties.Resources.PluginLoadFailed;
                    string strTitle = TSS.Properties.Resources.ApplicationTitle;
                    PluginLib.MessageBox.Show(strMsg, strTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    m_nExitCode = ExitCode.NoPluginsFound;
                    throw new Exception("No plugins found!");
                }

                // ShowPluginButtons sorts m_aPlugins by DisplayOrder, so index 0 below is the
                // lowest-ordered plugin, and its first page is shown.
                ShowPluginButtons();
                SwitchPluginPage((Plugin)m_aPlugins.ToArray()[0], 0);

                OverlayControlLabels();

                // Expired?
                if (m_bHide && CheckExpiration(true))
                {
                    // Checked here only on a hidden start, where the expiry notice is shown before
                    // the exit; an expired period also forces a real exit in Window_Closing_1.
                    m_nExitCode = ExitCode.TSSIsExpired;
                    throw new Exception("TSS has expired.");
                }

                // Show build number with Title
                AppendVersionToTitle();
            }
            catch (Exception)
            {
                // Every startup failure ends here; m_bAllowQuit makes Window_Closing_1 take the
                // exit path instead of hiding to the tray.
                m_bAllowQuit = true;
                Close();
            }
        }

        /// <summary>
        /// Any state other than minimized re-fits the window, reruns TSSForm_Shown and refreshes
        /// plugins with BACKGROUND, so each restore also reruns StartPlugins; minimizing only tells
        /// plugins BACKGROUND_MINIMIZED.
        /// </summary>
        private void Window_StateChanged_1 (object sender, EventArgs e)
        {
            try
            {
                if (System.Windows.WindowState.Minimized != ((Window)sender).WindowState)
                {
                    UpdateWindowsPosition();
                    TSSForm_Shown(sender, e);
                    RefreshPlugins(ActionCode.BACKGROUND);
                }
                else if (System.Windows.WindowState.Minimized == ((Window)sender).WindowState)
                {
                    RefreshPlugins(ActionCode.BACKGROUND_MINIMIZED);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The native handle is zero until the window has been created, so the hook is attached
        /// here and skipped if no handle exists; without it none of the custom, session or power
        /// messages reach WndProc.
        /// </summary>
        private void Window_ContentRendered_1(object sender, EventArgs e)
        {
            try
            {
                TSSForm_Shown(sender, null);

                // For custom community messages
                System.Windows.Interop.WindowInteropHelper helper = new System.Windows.Interop.WindowInteropHelper(this);
                if (helper != null)
                {
                    if (helper.Handle != IntPtr.Zero)
                    {
                        HwndSource source = HwndSource.FromHwnd(helper.Handle);
                        if (source != null)
                        {
                            source.AddHook(WndProc);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// UpdateWindowsPosition defaults brefreshplugins to true, so this command also refreshes
        /// every plugin.
        /// </summary>
        private void WinRefresh(object sender, ExecutedRoutedEventArgs e)
        {
            UpdateWindowsPosition();
        }

        /// <summary>
        /// The first call after a hidden start only hides and clears m_bHide; later calls show the
        /// privacy dialog owned by this window while the agreement is open, and hide to the tray if
        /// it stays unaccepted. Either way it then enables run-at-startup once both agreements are
        /// accepted and the period has not expired, saves settings and starts the plugins.
        /// </summary>
        private void TSSForm_Shown (object sender, EventArgs e)
        {
            if (m_bHide)
            {
                HideUI();
                m_bHide = false;
            }
            else
            {
                CheckAccessAgreement(true);

                if (AccessAgreementAccepted)
                {
                    if (notifyIcon != null)
                    {
                        notifyIcon.Visible = true;
                    }
                }
                else
                {
                    HideUI();
                }
            }

            // If the TEW EULA has been accepted and the user has accepted the TSS EULA
            if (Program.TEWActivated && AccessAgreementAccepted && !CheckExpiration(false))
            {
                EnableRunAtStartup(true);

                // Only fills in a missing date; an existing schedule is kept.
                if (m_dtNextActionDate == DateTime.MinValue)
                {
                    m_dtNextActionDate = CalcNextActionDate();
                }
            }

            SaveSettings();
            // StartPlugins does nothing while the agreement is unaccepted, so a run that has not
            // been accepted starts no plugin here.
            StartPlugins();

            Program.InitComplete();
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Ticks every 60 seconds on the UI thread once started; EnableBgCheckTimer is the only
        /// place that starts it, and only while btnUpdate is enabled.
        /// </summary>
        private void CreateDispatcherTimer()
        {
            timerBgCheck = new DispatcherTimer();
            timerBgCheck.Interval = new TimeSpan(0, 0, 60);
            timerBgCheck.Tick += new EventHandler(timerBgCheck_Tick);
            timerBgCheck.Stop();
        }

        /// <summary>
        /// Builds each tray piece only if it is still null, so repeated calls attach no handler
        /// twice. The icon starts hidden, and the menu holds a separator, restore and exit, with
        /// plugin entries inserted above them by ShowPluginButtons.
        /// </summary>
        private void CreateNotifyIcon()
        {
            if (toolStripSeparator1 == null)
            {
                this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
                this.toolStripSeparator1.Name = "toolStripSeparator1";
                this.toolStripSeparator1.Size = new System.Drawing.Size(85, 6);
            }

            if (restoreToolStripMenuItem == null)
            {
                this.restoreToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
                this.restoreToolStripMenuItem.Name = "restoreToolStripMenuItem";
                this.restoreToolStripMenuItem.Size = new System.Drawing.Size(88, 22);
                this.restoreToolStripMenuItem.Text = TSS.Properties.Resources.TSSForm_restoreToolStripMenuItem;
                restoreToolStripMenuItem.Click += new System.EventHandler(this.SysTrayRestore);
            }

            if (exitToolStripMenuItem == null)
            {
                this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
                this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
                this.exitToolStripMenuItem.Size = new System.Drawing.Size(88, 22);
                this.exitToolStripMenuItem.Text = TSS.Properties.Resources.TSSForm_exitToolStripMenuItem;
                exitToolStripMenuItem.Click += new System.EventHandler(this.SysTrayExit);
            }

            if (mnuNotify == null)
            {
                mnuNotify = new System.Windows.Forms.ContextMenuStrip();
                this.mnuNotify.Name = "notifyMenu";
                mnuNotify.Size = new System.Drawing.Size(89, 54);
                mnuNotify.ShowImageMargin = false;
                mnuNotify.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { toolStripSeparator1,
                                                                                     restoreToolStripMenuItem,
                                                                                     exitToolStripMenuItem});
            }

            if (notifyIcon == null)
            {
                notifyIcon = new System.Windows.Forms.NotifyIcon();
                notifyIcon.Visible = false;
                notifyIcon.Text = TSS.Properties.Resources.ApplicationTitle;
                notifyIcon.ContextMenuStrip = mnuNotify;
                notifyIcon.DoubleClick += new System.EventHandler(this.SysTrayRestore);
                notifyIcon.BalloonTipClosed += new System.EventHandler(BubbleMessageClosed);
                notifyIcon.BalloonTipClicked += new EventHandler(BubbleMessageClicked);
                notifyIcon.BalloonTipShown += new System.EventHandler(BubbleMessageShown);

                System.IO.Stream iconStream =
                          Application.GetResourceStream(new Uri(@"pack://application:,,,/Resource/12_ServiceStation.ico")).Stream;
                if (iconStream != null)
                {
                    notifyIcon.Icon = new System.Drawing.Icon(iconStream);
                }
            }
        }

        /// <summary>
        /// Balloon path for systems older than Windows 8, chosen in ProcessUserMessage; it records
        /// the sender so a click can jump to that plugin, and marks a message as showing so the
        /// queue timer waits.
        /// </summary>
        public void ShowBubbleMessage(Plugin sender, string sTitle, string sMessage, WinForms.ToolTipIcon ttiIcon)
        {
            try 
            {
                notifyIcon.Visible = true;
                m_pluginMessage = sender;
                notifyIcon.ShowBalloonTip(MainWindow.BUBBLE_TIMEOUT, sTitle, sMessage, ttiIcon);
                m_bUserNotificationMsgActive = true;
            }
            catch (Exception)
            {
            }
        }

        private void BubbleMessageShown(object sender, EventArgs e)
        {
            m_bUserNotificationMsgActive = true;
        }

        /// <summary>
        /// In landscape, selecting the sender's index in the left list switches the page through
        /// ListBoxLeftMenu_SelectionChanged; then the window is shown and the message state is
        /// cleared as a close would.
        /// </summary>
        private void BubbleMessageClicked(object sender, EventArgs e)
        {
            if (m_pluginMessage != null)
            {
                ListBoxLeftMenu.SelectedIndex = m_aPlugins.IndexOf(m_pluginMessage);
                m_pluginMessage.NotificationMessageClicked();
            }

            ShowUI();
            BubbleMessageClosed(sender, e);
        }

        /// <summary>
        /// Clears the showing flag so the next queue tick may show another message; the icon stays
        /// only while the agreement is accepted or the window is visible.
        /// </summary>
        private void BubbleMessageClosed(object sender, EventArgs e)
        {
            m_bUserNotificationMsgActive = false;
            m_umsgLastUserMessage = null;

            if (notifyIcon != null)
            {
                notifyIcon.Visible = AccessAgreementAccepted || this.IsVisible;
            }
        }

        /// <summary>
        /// Hides the icon before disposing it so it leaves the tray at once; unhooking with new
        /// delegate instances works because delegates compare equal by target and method.
        /// </summary>
        private void DestroyNotifyIcon()
        {
            if (notifyIcon != null)
            {
                notifyIcon.Visible = false;
                notifyIcon.DoubleClick -= new System.EventHandler(this.SysTrayRestore);
                notifyIcon.BalloonTipClosed -= new System.EventHandler(BubbleMessageClosed);
                notifyIcon.BalloonTipClicked -= new EventHandler(BubbleMessageClicked);
                notifyIcon.BalloonTipShown -= new System.EventHandler(BubbleMessageShown);
                notifyIcon.Dispose();
                notifyIcon = null;
            }
        }

        private void DestroyFormsTimer()
        {
            // Destroy timer last or controls will throw exceptions
            if (m_timerUserMessage != null)
            {
                // Stopped before Dispose so no further Tick runs; the field is then nulled, which
                // TimerUserMessage_Tick and ShowUserMessage test for.
                m_timerUserMessage.Stop();
                m_timerUserMessage.Tick -= new System.EventHandler(TimerUserMessage_Tick);
                m_timerUserMessage.Dispose();
                m_timerUserMessage = null;
            }
        }

        // Enable the menu tool tips for languages with long captions.
        private void EnableLeftMenuToolTip()
        {
            try
            {
                CultureInfo ci = Thread.CurrentThread.CurrentUICulture;
                // Only cultures with a language name reach the switch; each listed two-letter code
                // turns the tooltips on and any other code turns them off.
                if (!String.IsNullOrEmpty(ci.ThreeLetterISOLanguageName))
                {
                    switch (ci.TwoLetterISOLanguageName)
                    {
                        case "ca":
                        case "cs":
                        case "da":
                        case "de":
                        case "it":
                        case "no":
                        case "pl":
                        case "pt":
                        case "ru":
                        case "sk":
                        case "es":
                            m_bMenuToolTipEnabled = true;
                            break;

                        default:
                            m_bMenuToolTipEnabled = false;
                            break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Goes through Window_Closing_1, so without m_bAllowQuit this hides to the tray instead of
        /// exiting.
        /// </summary>
        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Raises Window_StateChanged_1, which tells plugins BACKGROUND_MINIMIZED.
        /// </summary>
        private void ButtonMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }
        #endregion
        #region Event Handlers

        private void Window_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is not down, so it is called only for a pressed
            // button.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // allow window dragging from anywhere
                this.DragMove();
            }
        }
        #endregion


        #region Utility Methods

        /// <summary>
        /// Runs every 60 seconds while the window is hidden: before acceptance it only schedules
        /// agreement reminders; after acceptance it runs the 30-minute critical-item pass and, once
        /// m_dtNextActionDate has passed, an update fetch. One DateTime.Now is shared so both
        /// checks see the same moment.
        /// </summary>
        private void timerBgCheck_Tick(object sender, EventArgs e)
        {
            DateTime dtNow = DateTime.Now;

            if (AccessAgreementAccepted)
            {
                CheckForCriticalItems(dtNow);
                CheckForUpdates(dtNow);
            }
            else
            {
                // Data collection not yet accepted
                CheckForAccessAgreement(dtNow);
            }
        }

        /// <summary>
        /// Every 15 seconds, if nothing is on screen, shows the next queued message; the timer
        /// stops when a tick leaves the queue empty, and ShowUserMessage starts it again.
        /// </summary>
        private void TimerUserMessage_Tick(object sender, EventArgs e)
        {
            if (!m_bUserNotificationMsgActive)
            {
                uint nRemainingMessages = ProcessUserMessage();

                if (nRemainingMessages == 0 && m_timerUserMessage != null)
                {
                    m_timerUserMessage.Stop();
                }
            }
        }

        /// <summary>
        /// Returns how many messages remain after taking one, or 0 when the queue was already
        /// empty; with three queued it shows one and returns 2. m_pluginMessage is cleared first so
        /// a message without a plugin selects none on click.
        /// </summary>
        private uint ProcessUserMessage()
        {
            int iRet;
            iRet = m_qMessages.Count;
            m_pluginMessage = null;

            if (iRet > 0)
            {
                m_umsgLastUserMessage = (UserMessage)m_qMessages.Dequeue();
                iRet = m_qMessages.Count;
                // With long-caption tooltips on, the plugin's list item shows the message text as
                // its tooltip until OnPluginButton or a mouse-leave restores the caption.
                if ((m_umsgLastUserMessage.Plugin != null) && m_bMenuToolTipEnabled)
                {
                    try
                    {
                        if (m_aPluginListItems!= null)
                        {
                            TSSPluginListItem plg = m_aPluginListItems.Find(
                                x => x.Name == m_umsgLastUserMessage.Plugin.Name);
                            if (plg != null) plg.sTipInfo = m_umsgLastUserMessage.Message;
                        }
                    }
                    catch
                    { }
                }


                    // 6.2 is the Windows 8 version number: earlier systems get a tray balloon,
                    // later ones a toast.
                    Version osVersion = Environment.OSVersion.Version;
                    Version win8Version = new Version(6, 2);

                    if (osVersion.CompareTo(win8Version) < 0)
                    {
                        ShowBubbleMessage(m_umsgLastUserMessage.Plugin, m_umsgLastUserMessage.Title, 
                            m_umsgLastUserMessage.Message, m_umsgLastUserMessage.Icon);
                    }
                    else
                    {
                        MakeToast(m_umsgLastUserMessage.Plugin, m_umsgLastUserMessage.Title, 
                            m_umsgLastUserMessage.Message);
                    }
                }
            else
            {
                m_umsgLastUserMessage = null;
            }

            return (uint)iRet;
        }
        #endregion

        // For custom notification messages
        protected IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Registered instance messages are tested first; everything else falls through to the
            // switch on fixed Windows codes. The return value is always zero, and handled marks
            // only the messages consumed here.
            if (msg == wm_ShowOrigInstance)
            {
                ShowUI();
                handled = true;
            }
            else if (msg == wm_ExitOrigInstance)
            {
                m_bAllowQuit = true;
                Close();
                handled = true;
            }
            else if (msg == wm_RejectAgreement)
            {
                // Same as the exit message, plus clearing the agreement so the save on close
                // writes 0, and AccessAgreementRejected turns off run-at-startup.
                m_nExitCode = ExitCode.AccessAgreementRejected;
                m_bAllowQuit = true;
                m_bAccessAgreementAccepted = false;
                Close();
                handled = true;
            }
            else
            {
                switch (msg)
                {
                    case 0x001A: // WM_SETTINGCHANGE
                        // The re-fit isn't done inline: posting WM_USER+1 to the main window
                        // handle defers it until case 0x0401 handles that message.
                        Win32Type.PostMessage(Process.GetCurrentProcess().MainWindowHandle, 0x0401, 0, 0);
                        handled = true;
                        break;

                    // handle end of session: allow the application to quit
                    case 0x0011: // WM_QUERYENDSESSION
                    case 0x0016: // WM_ENDSESSION
                        // Lets the session-end close take Window_Closing_1's exit path, so
                        // settings are saved instead of the close being cancelled.
                        m_bAllowQuit = true;
                        break;

                    // READSETTINGS: refresh to get build
                    // after build info is written by infra installer
                    case 0x001C: // WM_ACTIVATEAPP
                        // A zero wParam means the application is being deactivated; only
                        // activation refreshes each plugin's UI.
                        if (wParam.ToInt32() == 0)
                            break;
                        foreach (Plugin p in m_aPlugins)
                            p.RefreshUI();
                        break;

                    case 0x007E: // WM_DISPLAYCHANGE
                        Win32Type.PostMessage(Process.GetCurrentProcess().MainWindowHandle, 0x0401, 0, 0);
                        handled = true;
                        break;

                    case 0x0218: // WM_POWERBROADCAST
                        PowerBroadcastHandler(wParam.ToInt32());
                        break;

                    case 0x0401: // window changed (WM_USER + 1)
                        // Re-fits to the current screen and refreshes plugins, then nudges
                        // MaxWidth and Width by one as the constructor's display handler does.
                        UpdateWindowsPosition();
                        this.MaxWidth += 1;
                        this.Width += 1;
                        this.Width -= 1;
                        this.MaxWidth -= 1;
                        break;

                    default:
                        break;
                }
            }

            return IntPtr.Zero;
        }

        private delegate void PowerBroadcastDelegate(int nWParam);

        /// <summary>
        /// Suspend stops the timer, stops plugins with SUSPEND and saves; automatic resume restarts
        /// the plugins and restarts the timer only while the window is hidden. Other power events
        /// are ignored.
        /// </summary>
        public void PowerBroadcastHandler(int nWParam)
        {
            switch (nWParam)
            {
                case 4: // PBT_APMSUSPEND
                    EnableBgCheckTimer(false);
                    StopPlugins(ActionCode.SUSPEND);
                    SaveSettings();
                    break;

                case 18: // PBT_APMRESUMEAUTOMATIC
                    StartPlugins();

                    if (!this.IsVisible)
                    {
                        EnableBgCheckTimer(true);
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Builds Name.NamePlugin from the file name: for ...\Plugins\Alerts.dll, nDir points just
        /// after the last backslash and nExt at .dll, giving Alerts and then Alerts.AlertsPlugin.
        /// IndexOf finds the first .dll, ignoring case.
        /// </summary>
        private string CalcPluginClassName(string sPluginFile)
        {
            int nExt = sPluginFile.IndexOf(".dll", StringComparison.OrdinalIgnoreCase);
            int nDir = sPluginFile.LastIndexOf(@"\") + 1;
            string sPlugin = sPluginFile.Substring(nDir, nExt-nDir);
            StringBuilder s = new StringBuilder(sPlugin);
            s.Append(".");
            s.Append(sPlugin);
            s.Append("Plugin");
            return s.ToString();
        }

        /// <summary>
        /// Loads the assembly, creates the type by name and calls Init with this window as
        /// container. A plugin is kept only if Init returns 0 and it offers at least one page; its
        /// pages join PluginGrid hidden until SwitchPluginPage shows one. Any exception, including
        /// the null that CreateInstance returns for an absent type, is swallowed, so that DLL is
        /// skipped.
        /// </summary>
        private void AddPlugin(string sLocation, string sControlName)
        {
            try
            {
                Assembly a = Assembly.LoadFrom(sLocation);
                Plugin p = (Plugin)a.CreateInstance(sControlName);
                uint nRc = p.Init(this);

                if (nRc == 0)
                {
                    PluginPage[] pages = p.GetPluginPages();
                    if (pages.Length > 0)
                    {
                        foreach (PluginPage page in pages)
                        {
                            page.Visibility = Visibility.Hidden;
                            PluginGrid.Children.Add(page);
                        }

                        // Force plugin to show last
                        if (sControlName.Equals("PCHealthInfo.PCHealthInfoPlugin") && bPCHMActivateDataTransfer)
                        {
                            // Order 1000 sorts this plugin after any plugin with a smaller
                            // DisplayOrder; ShowPluginButtons also leaves it without a button.
                            p.DisplayOrder = 1000;
                        }

                        m_aPlugins.Add(p);
                    }
                    else
                    {
                        p = null;
                    }
                }
                else
                {
                    // The plugin is not added to m_aPlugins.
                    p.ErrorCodeToString(nRc);
                }
            }
            catch(Exception)
            {
            }
        }

        private static bool? CheckPCHMActivateDataTransfer()
        {
            bool? bRet = null;

            try
            {
                int nVal = 0;
                string regPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVIMEX\TSU\Plugins\pchealthinfo\settings";

                // Registry.GetValue returns the default 0 for a missing value but null for a
                // missing key; the cast then throws and the catch yields false, as it does for a
                // value that is not an int.
                nVal = (int)Registry.GetValue(regPath, "PCHMActivateDataTransfer", 0);
                bRet = (nVal == 1);
            }
            catch (Exception)
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Add control buttons on the UI for each plugin in the m_aPlugins array.
        /// </summary>
        private void ShowPluginButtons()
        {
            // Sorts by DisplayOrder, with no guaranteed order among equal values since
            // ArrayList.Sort is unstable, then rebuilds the list and combo and inserts tray
            // entries. nButton counts only plugins that get a button, so an item's ID, combo index
            // and tray position agree; OnPluginButton also uses that index into m_aPlugins, which
            // lines up as long as a skipped plugin sorts last.
            if (m_aPlugins != null && m_aPluginListItems != null)
            {
                IComparer cmp = new myPluginCompareClass();
                m_aPlugins.Sort(cmp);

                m_aPluginListItems.Clear();
                this.PortraitComboMenu.Items.Clear();

                uint nButton = 0;
                foreach (Plugin p in m_aPlugins)
                {
                    if (p.Name.Equals("pchealthinfo") && bPCHMActivateDataTransfer) continue;

                    //Toolbox button
                    TSSPluginListItem tssPluginListItem = CreatePluginButton(
                        p.Name,
                        p.Caption,
                        p.TabImage,
                        nButton,
                        OnPluginButton,
                        OnPluginButtonMouseLeave);
                    m_aPluginListItems.Add(tssPluginListItem);

                    //System tray menu
                    WinForms.ToolStripMenuItem menuItem = new WinForms.ToolStripMenuItem(p.Caption, null, this.OnPluginMenu);
                    // Inserting at nButton keeps plugin entries in display order above the
                    // separator, restore and exit items.
                    mnuNotify.Items.Insert((int)nButton, menuItem);

                    //PortraitComboMenu item
                    this.PortraitComboMenu.Items.Add(p.Caption);
                    nButton++;
                }
            }
            this.ListBoxLeftMenu.ItemsSource = m_aPluginListItems;

            // A previous selection past the end of the new list falls back to the first plugin in
            // both menus.
            if (this.ListBoxLeftMenu.Items.Count - 1 < m_pluginListSelectedIndex)
            {
                m_pluginListSelectedIndex = 0;
                this.ListBoxLeftMenu.SelectedIndex = m_pluginListSelectedIndex;
                this.PortraitComboMenu.SelectedIndex = m_pluginListSelectedIndex;
            }
        }

        /// <summary>
        /// Japanese captions get a line break before each opening parenthesis; the culture test is
        /// a substring match on a name such as ja-JP. The tooltip keeps the unwrapped caption, and
        /// OnPluginMenu undoes the break to match tray entries.
        /// </summary>
        private TSSPluginListItem CreatePluginButton(string sName, string sCaption,
            System.Windows.Media.Imaging.BitmapImage bmpImg, uint nButtonCount, EventHandler btnclickhandler, EventHandler btnleavehandler)
        {

            string wrappedCaption = sCaption;
            if (Thread.CurrentThread.CurrentUICulture.ToString().Contains("ja"))
            {
                wrappedCaption = wrappedCaption.Replace("(", "\r\n(");
            }

            TSSPluginListItem tssPluginListItem = new TSSPluginListItem();
            tssPluginListItem.ID = nButtonCount;
            tssPluginListItem.Name = sName;
            tssPluginListItem.sText = wrappedCaption;
            tssPluginListItem.sTipInfo = m_bMenuToolTipEnabled? sCaption : null;
            tssPluginListItem.OnPluginButton = btnclickhandler;
            tssPluginListItem.OnPluginButtonMouseLeave = btnleavehandler;

            return tssPluginListItem;
        }

        /// <summary>
        /// Acts only in portrait, where the combo is enabled: records the index, re-evaluates the
        /// link layout for the new caption, runs the item's OnPluginButton and mirrors the index
        /// into the left list. That list is disabled in portrait, so its handler returns at once
        /// and the two handlers do not loop.
        /// </summary>
        public void PortraitComboMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (!this.PortraitComboMenu.IsEnabled)
                {
                    // Portrait layout not enabled
                    return;
                }

                if (-1 == ((ComboBox)e.Source).SelectedIndex)
                {
                    // No items selected
                    return;
                }

                m_pluginListSelectedIndex = ((ComboBox)e.Source).SelectedIndex;
                if (m_pluginListSelectedIndex < m_aPluginListItems.Count)
                {
                    TSSPluginListItem listItem = m_aPluginListItems[m_pluginListSelectedIndex];
                    if ((listItem != null) && (listItem.OnPluginButton != null))
                    {
                        SetMenuLinkPosition();
                        listItem.OnPluginButton(sender, e);
                    }

                    this.ListBoxLeftMenu.SelectedIndex = m_pluginListSelectedIndex;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Landscape twin of PortraitComboMenu_SelectionChanged; setting the combo index at the end
        /// is harmless because the combo handler returns while the combo is disabled.
        /// </summary>
        public void ListBoxLeftMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (!this.ListBoxLeftMenu.IsEnabled)
                {
                    // Left Menu not enabled, do nothing 
                    return;
                }

                if (-1 == ((ListBox)e.Source).SelectedIndex)
                {
                    // No items selected
                    return;
                }

                m_pluginListSelectedIndex = ((ListBox)e.Source).SelectedIndex;
                if (m_pluginListSelectedIndex < m_aPluginListItems.Count)
                {
                    TSSPluginListItem listItem = m_aPluginListItems[m_pluginListSelectedIndex];
                    if ((listItem != null) && (listItem.OnPluginButton != null))
                    {
                        listItem.OnPluginButton(sender, e);
                    }

                    this.PortraitComboMenu.SelectedIndex = m_pluginListSelectedIndex;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ignores sender and e and uses m_pluginListSelectedIndex, which both selection handlers
        /// set before calling, as an index into m_aPlugins.
        /// </summary>
        private void OnPluginButton(object sender, EventArgs e)
        {
            try
            {
                if (m_pluginListSelectedIndex >= m_aPlugins.Count)
                {
                    return;
                }

                String str = m_pluginListSelectedIndex.ToString("d");
                Plugin p = (Plugin)m_aPlugins[m_pluginListSelectedIndex];
                if (p != null)
                {
                    SwitchPluginPage(p, 0);

                    // Restores the caption tooltip that ProcessUserMessage may have replaced with
                    // message text.
                    if (m_bMenuToolTipEnabled)
                    {
                        m_aPluginListItems[m_pluginListSelectedIndex].sTipInfo = p.Caption;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // Private MouseLeave event handler for pluginListItems.
        private void OnPluginButtonMouseLeave(object sender, EventArgs e)
        {
            try
            {
                // sender is the TSSPluginListItem passed on by
                // ListBoxLeftMenu_ListBoxItem_MouseLeave, not a control.
                if ((sender != null) && m_bMenuToolTipEnabled)
                {
                    String sPluginName = ((TSSPluginListItem)sender).Name;

                    // If the TSU Tool Tip is set to the selected listItem 
                    // restore it to the default text else leave the Tool Tip
                    // as is.
                    if ((m_pluginCurrent != null) && (sPluginName == m_pluginCurrent.Name))
                    {
                        ((TSSPluginListItem)sender).sTipInfo = ((TSSPluginListItem)sender).sText;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Forwards a list item's MouseLeave to the handler stored in its TSSPluginListItem;
        /// e.Handled stays false so the event keeps routing.
        /// </summary>
        private void ListBoxLeftMenu_ListBoxItem_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                if (sender == null)
                {
                    return;
                }

                ListBoxItem item = sender as ListBoxItem;
                TSSPluginListItem tssPluginListItem = item.Content as TSSPluginListItem;
                if (tssPluginListItem == null || tssPluginListItem.OnPluginButtonMouseLeave == null)
                {
                    return;
                }

                tssPluginListItem.OnPluginButtonMouseLeave(tssPluginListItem, e);
            }
            catch
            {
            }

            e.Handled = false;
        }

        // System tray menu handler: select the plugin and show the window.
        private void OnPluginMenu(object sender, EventArgs e)
        {
            try
            {
                // ToolStripItem.ToString returns the item's text, the plain caption; list captions
                // may carry the line break from CreatePluginButton, so it is removed before
                // comparing.
                string sCaption = ((WinForms.ToolStripDropDownItem)sender).ToString();
                TSSPluginListItem listItem = m_aPluginListItems.Find(x => x.sText.Replace("\r\n(", "(") == sCaption);
                if (listItem != null)
                {
                    this.ListBoxLeftMenu.SelectedIndex = (int)listItem.ID;
                    this.PortraitComboMenu.SelectedIndex = (int)listItem.ID;
                }

                // ShowUI is queued rather than called so it runs after the tray menu has finished
                // handling the click.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(ShowUI));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Informs the TSS that the plugin now has items to display and may show its notifyicon.
        /// </summary>
        /// <param name="sender">The plugin object.</param>
        public void PluginReady(Plugin sender)
        {
            // Only shows the icon; hiding it is left to HideUI and the message close handlers.
            if (notifyIcon != null && !notifyIcon.Visible && sender.GetActiveItemCount() > 0)
            {
                notifyIcon.Visible = true;
            }
        }

        /// <summary>
        /// Enable "Check for Updates" menu item.
        /// </summary>
        /// <param name="sender">Plugin sending this call.</param>
        /// <param name="bEnable">True if actively checking for updates, False otherwise.</param>
        public void EnableCheckForUpdates(Plugin sender, bool bEnable)
        {
            // m_aDisableUpdatePlugins holds names of plugins blocking updates, and the button is
            // enabled only while it is empty: if A and B both disable, A enabling still leaves it
            // off until B enables. Enabling removes every copy of the name, disabling adds it
            // once; the timer then runs only when updates are allowed and the window is hidden.
            if (bEnable)
            {
                while (m_aDisableUpdatePlugins.Contains(sender.Name))
                {
                    m_aDisableUpdatePlugins.Remove(sender.Name);
                }
            }
            else
            {
                if (!m_aDisableUpdatePlugins.Contains(sender.Name))
                {
                    m_aDisableUpdatePlugins.Add(sender.Name);
                }
            }

            this.btnUpdate.IsEnabled = m_aDisableUpdatePlugins.Count == 0;

            EnableBgCheckTimer((btnUpdate.IsEnabled && !this.IsVisible));
        }

        /// <summary>
        /// Generate an error to the Event Log file.
        /// </summary>
        /// <param name="sender">The sending object or plugin.</param>
        /// <param name="slSeverity">The severity level for the event.</param>
        /// <param name="sError">Text to log.</param>
        public void ErrorLog(Plugin sender, SeverityLevel slSeverity, string sError)
        {
            // Maps severity to an event-log entry type, with Info and unknown values as
            // Information, and writes under the application title in the Application log, creating
            // that source first if needed. Creating a source needs administrative rights, and
            // every failure is swallowed, so an entry can be lost silently.
            string sEventSource = TSS.Properties.Resources.ApplicationTitle;
            EventLogEntryType entryType;

            switch (slSeverity)
            {
                case SeverityLevel.Error:
                    entryType = EventLogEntryType.Error;
                    break;

                case SeverityLevel.Warning:
                    entryType = EventLogEntryType.Warning;
                    break;

                case SeverityLevel.Info:
                default:
                    entryType = EventLogEntryType.Information;
                    break;
            }

            try
            {
                if (!EventLog.SourceExists(sEventSource))
                {
                    EventLog.CreateEventSource(sEventSource, "Application");
                }

                EventLog.WriteEntry(sEventSource, sError, entryType);
            }
            catch(Exception)
            { }
        }

        /// <summary>
        /// Get sPropertyName from the Update class.
        /// </summary>
        /// <param name="sPropertyName">The UpdateClass property name.</param>
        /// <returns>String value of the property.</returns>
        public string GetProperty(string sPropertyName)
        {
            // Only Region and TSSOOBEActivated are known; the flag comes back as True or False
            // text, and any other name throws ArgumentException to the calling plugin.
            string strRetVal = "";

            if (sPropertyName == "Region")
            {
                strRetVal = m_sRegion;
            }
            else if (sPropertyName == "TSSOOBEActivated")
            {
                strRetVal = m_bTSSOOBEActivated.ToString();
            }
            else
            {
                throw new ArgumentException(sPropertyName);
            }

            return strRetVal;
        }

        /// <summary>
        /// Notifies TSS that plugin has new startup details.
        /// </summary>
        /// <param name="dtNextAction">Next time for the plugin to perform an operation.</param>
        public void SetNextActionDate(DateTime dtNextAction)
        {
            // Past dates are rejected; an accepted date replaces the schedule used by the
            // background timer and is saved at once.
            if (dtNextAction < DateTime.Now)
            {
                throw new ArgumentException("[SetNextActionDate] Invalid date specified: " + dtNextAction.ToString());
            }

            m_dtNextActionDate = dtNextAction;
            SaveSettings();
        }

        /// <summary>
        /// Set the tab image for the calling plug-in.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="bmTabImage">Tab image passed as a bitmap.</param>
        public void SetTabImage(Plugin sender, System.Windows.Media.Imaging.BitmapImage bmTabImage)
        {
        }

        /// <summary>
        /// Show a notification message in the notify icon area.
        /// </summary>
        /// <param name="sender">Plugin calling the function (can be null).</param>
        /// <param name="sTitle">Title of the message.</param>
        /// <param name="sMessage">Text of the message.</param>
        /// <param name="nMessageFlags">Message flags.</param>
        /// <param name="nSeverity">Severity of the message.</param>
        public void ShowUserMessage(Plugin sender, string sTitle, string sMessage,
                                    UserMessageFlags nMessageFlags, SeverityLevel nSeverity)
        {
            // The title becomes the application title, then a colon and the plugin's title; an
            // empty title leaves the application title alone.
            StringBuilder sb = new StringBuilder(TSS.Properties.Resources.ApplicationTitle);
            if (!String.IsNullOrEmpty(sTitle))
            {
                sb.Append(": ");
                sb.Append(sTitle);
            }

            try
            {
                UserMessage umsg = new UserMessage(sender, sb.ToString(), sMessage, nMessageFlags, nSeverity);

                // Add to queue if this is not the current message or has been previously queued
                if ((umsg != m_umsgLastUserMessage) && !m_qMessages.Contains(umsg))
                {
                    m_qMessages.Enqueue(umsg);

                    // The duplicate checks use UserMessage's own != and Equals; the new message is
                    // shown on a later tick, not right away.
                    if (m_timerUserMessage != null && !m_timerUserMessage.Enabled)
                    {
                        m_timerUserMessage.Start();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Switch the UI to a specific plugin's page.  If the plugin is not the one that is currently
        /// displaying on the UI, ignore this call.
        /// </summary>
        /// <param name="sender">Plugin sending function call.</param>
        /// <param name="sNewPluginPage">Page name to display.</param>
        public void SwitchPlugin(Plugin sender, string sNewPluginPage)
        {
            // Ignored unless sender is the plugin on screen; the page is found by name, and an
            // unknown name changes nothing.
            if (sender.Name == m_pluginCurrent.Name)
            {
                PluginPage[] pages = sender.GetPluginPages();
                uint i = 0;
                while (i < pages.Length && sNewPluginPage != pages[i].PageName)
                {
                    ++i;
                }

                if (i < pages.Length && sNewPluginPage == pages[i].PageName)
                {
                    SwitchPluginPage(sender, i);
                }
            }
        }

        /// <summary>
        /// Based on Visibility, so a minimized but shown window still counts as visible.
        /// </summary>
        public bool Visible()
        {
            return (this.Visibility == Visibility.Visible);
        }

        /// <summary>
        /// Switch a plugin into view.
        /// </summary>
        /// <param name="pluginNew">The plugin to switch in.</param>
        /// <param name="nPageIndex">The index of the page to display.</param>
        private void SwitchPluginPage(Plugin pluginNew, uint nPageIndex)
        {
            // Hides the previous page before showing the new one so only one page in PluginGrid is
            // visible; nPageIndex must lie within the plugin's pages.
            if ((m_pluginCurrent != null) && (m_pluginPageCurrent != null))
            {
                m_pluginPageCurrent.Visibility = Visibility.Hidden;
            }

            m_pluginCurrent = pluginNew;
            m_pluginPageCurrent = m_pluginCurrent.GetPluginPages()[nPageIndex];
            m_pluginPageCurrent.Visibility = Visibility.Visible;

            // SPECIAL CASE for Software Updates
            if ("swupdates" == pluginNew.Name || "alerts" == pluginNew.Name)
            {
                // The update button appears only on the pages of the plugins named swupdates and
                // alerts.
                btnUpdate.Visibility = Visibility.Visible;
            }
            else
            {
                btnUpdate.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Find first plugin that matches the caption
        /// </summary>
        /// <param name="sCaption">Caption to search for.</param>
        /// <returns>Plugin object or null.</returns>
        private Plugin FindPluginFromCaption(string sCaption)
        {
            // Needs at least one plugin in m_aPlugins. The loop stops on a match or at the last
            // plugin, and the test after it turns a non-match there into null.
            int nIndex = 0;
            Plugin p = (Plugin)m_aPlugins[nIndex];
            while(sCaption != p.Caption && nIndex < m_aPlugins.Count - 1)
            {
                ++nIndex;
                p = (Plugin)m_aPlugins[nIndex];
            }

            if (sCaption != p.Caption)
            {
                p = null;
            }

            return p;
        }

        private Plugin FindPluginFromName(string sName)
        {
            // Same scan as FindPluginFromCaption, comparing Name instead of Caption.
            int nIndex = 0;
            Plugin p = (Plugin)m_aPlugins[nIndex];
            while (sName != p.Name && nIndex < m_aPlugins.Count - 1)
            {
                ++nIndex;
                p = (Plugin)m_aPlugins[nIndex];
            }

            if (sName != p.Name)
            {
                p = null;
            }

            return p;
        }
        // Add up the number of plugin alerts.
        private uint GetPluginActiveItems()
        {
            // Sum over all plugins; HideUI keeps the tray icon only when this is nonzero.
            uint nRetVal = 0;

            foreach (Plugin p in m_aPlugins)
            {
                nRetVal += p.GetActiveItemCount();
            }

            return nRetVal;
        }
        /// <summary>
        /// Start all the plugins.
        /// </summary>
        private void StartPlugins()
        {
            try
            {
                // The PluginException jumps to its empty catch, so without an accepted agreement
                // no plugin starts.
                if (!AccessAgreementAccepted)
                {
                    throw new PluginException(ReturnCode.CriticalError, "Privacy agreement not accepted.");
                }

                // Retrieve Gabai update data
                string sServerData = "";
                CMachInfo tmi = new CMachInfo();
                // Fetched with the false flag, unlike GetUpdateXmlFromServer which passes true; a
                // failure or empty data starts no plugin at all.
                CMachInfo.ReturnCode nRc = tmi.GetUpdateXML(out sServerData, false);

                CheckServiceRc(nRc, "[StartPlugins]");
                if (nRc == CMachInfo.ReturnCode.RC_SUCCESS && sServerData != "")
                {
                    // The first critical-item pass is scheduled 30 minutes from now.
                    m_dtCheckForCriticalItems = DateTime.Now.AddMinutes(m_cnCriticalItemCheckInterval);

                    foreach (Plugin p in m_aPlugins)
                    {
                        // A plugin starts only if it accepted the server data; a nonzero code from
                        // either step is logged as a warning and the loop goes on to the next
                        // plugin.
                        uint nStart = p.ProcessServerData(sServerData);
                        if (nStart == 0)
                        {
                           nStart = p.Start();
                        }

                        if (nStart != 0)
                        {
                            string sErr = p.ErrorCodeToString(nStart);
                            ErrorLog(p, SeverityLevel.Warning, sErr);
                        }
                    }
                }
            }
            catch(PluginException)
            {
                // Nothing to do
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Stop all the plugins.
        /// </summary>
        /// <param name="bSuspend">The reason for stopping the plugins.</param>
        private void StopPlugins(ActionCode bSuspend)
        {
            // Every plugin is asked to stop even after an earlier failure; failures are logged as
            // errors with the caption and the plugin's own error text.
            foreach (Plugin p in m_aPlugins)
            {
                uint nStop = p.Stop(bSuspend);
                if (nStop != 0)
                {
                    string strMsg = string.Format(TSS.Properties.Resources.PluginStopFailed, p.Caption, p.ErrorCodeToString(nStop));
                    ErrorLog(p, SeverityLevel.Error, strMsg);
                }
            }
        }

        /// <summary>
        /// Refresh all of the plugins.
        /// </summary>
        /// <param name="bActionCode">The reason for the refresh is passed in.</param>
        private void RefreshPlugins(ActionCode bActionCode)
        {
            foreach (Plugin p in m_aPlugins)
            {
                p.Refresh(bActionCode);
            }
        }

        /// <summary>
        /// Throws ApplicationException when toasts are not enabled for this app; any other
        /// exception from reading Setting is swallowed, so MakeToast goes ahead.
        /// </summary>
        private void CheckToastSettings(ToastNotifier toastNotifier)
        {
            try
            {
                if (toastNotifier.Setting != Windows.UI.Notifications.NotificationSetting.Enabled)
                {
                    throw new System.ApplicationException("Toast notifications are not enabled.");
                }
            }
            catch (System.Exception e)
            {
                if (e.GetType() == typeof(ApplicationException))
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// Dispatches a toast message to the user.
        /// </summary>
        /// <param name="sender">The plugin sender (or null if any plugin).</param>
        /// <param name="sTitle">The title of the message.</param>
        /// <param name="sMessage">The text of the message.</param>
        private void MakeToast(Plugin sender, string sTitle, string sMessage)
        {
            // Creates a notifier for the app ID, checks it is enabled, fills the template and
            // wires the three toast events before showing. Any failure, disabled toasts included,
            // ends in the empty catch with the showing flag still false, so the next queue tick
            // moves on to the following message.
            try 
            {
                if (notifyIcon != null)
                {
                    notifyIcon.Visible = true;
                }

                ToastNotifier toastNotifier = 
                            ToastNotificationManager.CreateToastNotifier("Solvimex.ServiceStation");
                CheckToastSettings(toastNotifier);
                m_pluginMessage = sender;

                Windows.Data.Xml.Dom.XmlDocument toastXml = 
                        ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText02);
                Windows.Data.Xml.Dom.XmlNodeList textNodes = toastXml.GetElementsByTagName("text");
                // ToastText02 has two text elements: the first takes the title, the second the
                // body.
                textNodes[0].AppendChild(toastXml.CreateTextNode(sTitle));
                textNodes[1].AppendChild(toastXml.CreateTextNode(sMessage));

                ToastNotification notification = new ToastNotification(toastXml);
                notification.Activated += new TypedEventHandler<ToastNotification, object>(ToastActivated);
                notification.Dismissed += new TypedEventHandler<ToastNotification, ToastDismissedEventArgs>(ToastDismissed);
                notification.Failed += new TypedEventHandler<ToastNotification, ToastFailedEventArgs>(ToastFailed);
                toastNotifier.Show(notification);

                m_bUserNotificationMsgActive = true;
            }
            catch (Exception)
            {
            }
        }

        private delegate void ToastActivatedDelegate(ToastNotification sender);

        /// <summary>
        /// Runs on the UI thread, posted there by ToastActivated; it does for a toast what
        /// BubbleMessageClicked does for a balloon.
        /// </summary>
        private void ToastActivatedHandler(ToastNotification sender)
        {
            if (m_pluginMessage != null)
            {
                ListBoxLeftMenu.SelectedIndex = m_aPlugins.IndexOf(m_pluginMessage);
                m_pluginMessage.NotificationMessageClicked();
            }

            ShowUI();
            ToastDismissed(sender, null);
        }

        /// <summary>
        /// Posts the handling to this window's dispatcher, because the list and the window may only
        /// be touched on that thread.
        /// </summary>
        private void ToastActivated(ToastNotification sender, object e)
        {
            object[] paramList = { sender };
            this.Dispatcher.BeginInvoke(new ToastActivatedDelegate(ToastActivatedHandler), paramList);
        }

        private void ToastDismissed(ToastNotification sender, ToastDismissedEventArgs args)
        {
            // Toast events arrive on a worker thread: the window and the message queue belong to the UI thread
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action<ToastNotification, ToastDismissedEventArgs>(ToastDismissed), sender, args);
                return;
            }

            // Same reset as BubbleMessageClosed.
            m_bUserNotificationMsgActive = false;
            m_umsgLastUserMessage = null;

            if (notifyIcon != null)
            {
                notifyIcon.Visible = AccessAgreementAccepted || this.IsVisible;
            }
        }

        private void ToastFailed(ToastNotification sender, ToastFailedEventArgs args)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action<ToastNotification, ToastFailedEventArgs>(ToastFailed), sender, args);
                return;
            }

            // Re-queue if toast is dropped and no message is currently being displayed.
            if ((m_umsgLastUserMessage != null) && 
                (args.ErrorCode.HResult == WPN_E_TOAST_NOTIFICATION_DROPPED))
            {
                // The message goes to the back of the queue, behind anything queued meanwhile;
                // ToastDismissed then clears the state so a later tick can show it again.
                m_qMessages.Enqueue(m_umsgLastUserMessage);
            }
            ToastDismissed(sender, null);
        }

        private void SysTrayRestore(object sender, EventArgs e)
        {
            ShowUI();
        }

        /// <summary>
        /// Sets m_bAllowQuit so Window_Closing_1 takes the save-and-exit path.
        /// </summary>
        private void SysTrayExit(object sender, EventArgs e)
        {
            m_bAllowQuit = true;
            Close();
        }

        /// <summary>
        /// Append version to title bar.
        /// </summary>
        private void AppendVersionToTitle()
        {
            // Adds a build string read from the registry through the service; a failed read leaves
            // the title unchanged.
            CMachInfo tmi = new CMachInfo();
            string strBuild;
            CMachInfo.ReturnCode nRc = tmi.ReadRegistry(out strBuild, @"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVIMEX\LansaDex", "CurrentVersion");

            if (nRc == CMachInfo.ReturnCode.RC_SUCCESS)
            {
                Title = Title + " " + strBuild;
            }
        }

        /// <summary>
        /// Overlay control labels if the OOBE agreement style is activated.
        /// </summary>
        private void OverlayControlLabels()
        {
            if (m_bTSSOOBEActivated)
            {
                btnAccessAgreement.Content = TSS.Properties.Resources.TSSForm_linkAccessAgreement_OE;
            }
        }

        /// <summary>
        /// Starts the background timer if updates are allowed, keeps the tray icon only while some
        /// plugin has active items, and hides any plugin window before this one.
        /// </summary>
        private void HideUI()
        {
            EnableBgCheckTimer(true);

            if (notifyIcon != null)
            {
                notifyIcon.Text = TSS.Properties.Resources.ApplicationTitle;
                notifyIcon.Visible = GetPluginActiveItems() != 0;
            }

            if (windowPlugin != null)
            {
                windowPlugin.Hide();
            }

            Hide();
        }
        
        /// <summary>
        /// Restoring a hidden window stops the background timer, re-fits without refreshing plugins
        /// and offers the privacy dialog if the agreement is open. When accepted, the window is
        /// shown, restored and brought forward, and plugins start if acceptance just happened;
        /// otherwise it goes back to the tray. An already visible window is only brought to the
        /// front.
        /// </summary>
        private void ShowUI()
        {
            if (!this.IsVisible)
            {
                EnableBgCheckTimer(false);

                if (notifyIcon != null)
                {
                    notifyIcon.Visible = true;
                }

                UpdateWindowsPosition(false);

                bool bUpdated = false;
                // A nested call while the dialog is open returns here, with the timer already
                // stopped and the icon shown.
                if (!m_PrivacyFormDialogActive)
                {
                    m_PrivacyFormDialogActive = true;
                    bUpdated = CheckAccessAgreement();
                    m_PrivacyFormDialogActive = false;
                }
                else
                {
                    return;
                }

                if (AccessAgreementAccepted)
                {
                    this.Show();

                    if (this.WindowState == WindowState.Minimized)
                    {
                        this.WindowState = WindowState.Normal;
                    }

                    NativeMethods.User32.SetForegroundWindow(Process.GetCurrentProcess().MainWindowHandle);

                    if (bUpdated)
                    {
                        StartPlugins();
                    }

                    m_bHide = false;
                }
                else
                {
                    HideUI();
                }

            }
            else
            {
                Utility.SingletonApp.SetForegroundWindow(new WindowInteropHelper(this).Handle);
            }
        }

        /// <summary>
        /// Show Access Agreement Notice dialog.
        /// </summary>
        /// <returns>True if the Collection Agreement was Accepted, False otherwise.</returns>
        private bool CheckAccessAgreement(bool brunning = false)
        {
            // Returns false at once when already accepted. Otherwise the modal dialog has three
            // outcomes: decline closes the app with AccessAgreementRejected; accept records
            // acceptance, schedules the next action, enables run-at-startup and saves; anything
            // else reschedules the reminder. Only accept returns true, which ShowUI uses to start
            // the plugins.
            bool bRetVal = false;

            if (!AccessAgreementAccepted)
            {
                PrivacyForm dialogPrivacy = new PrivacyForm(false, m_sRegion, m_bTSSOOBEActivated, isPortraitLayout(LastDisplayArea), GetContentCenterX(), this.myViewbox.Width / this.myViewbox.MaxWidth);
                // Only calls made with brunning give the dialog this window as owner; ShowUI calls
                // without it while this window is still hidden.
                if (brunning)
                {
                    dialogPrivacy.Owner = this;
                }
                dialogPrivacy.Topmost = true;
                dialogPrivacy.ShowDialog();
                dialogPrivacy.Owner = null;
                if (PrivacyForm.PrivacyResult.Decline == dialogPrivacy.Result)
                {
                    m_nExitCode = ExitCode.AccessAgreementRejected;
                    m_bAllowQuit = true;
                    this.Close();
                }
                else if (PrivacyForm.PrivacyResult.Accept == dialogPrivacy.Result)
                {
                    bRetVal = true;
                    m_bAccessAgreementAccepted = true;
                    m_dtNextActionDate = CalcNextActionDate();
                    EnableRunAtStartup(true);
                    // Write registry after call to service to avoid HKLM permission issues.
                    SaveSettings();
                }
                else
                {
                    int nRemindMeDays = dialogPrivacy.RemindMeDays;
                    // Days become minutes: 3 days gives 3 * 24 * 60 = 4320, which
                    // CalcNextActionDate uses when the current reminder date is later than the
                    // first service date.
                    m_nNotificationMsgInterval = nRemindMeDays * 24 * 60;
                    m_dtNextActionDate = CalcNextActionDate();
                    SaveSettings();
                }
            }

            return bRetVal;
        }

        /// <summary>
        /// Check whether the service period has expired.
        /// </summary>
        /// <param name="bShowExpiredMessage">Show the "expired message" if TSS is expired.</param>
        /// <returns>True if expired, false otherwise.</returns>
        private bool CheckExpiration(bool bShowExpiredMessage)
        {
            // Expired means five years have passed since the first service date; a MinValue date
            // never expires. With the flag set, the notice is shown before returning true.
            bool bRetVal = false;

        if (m_dtFirstServiceDate != DateTime.MinValue && m_dtFirstServiceDate.AddYears(5) < DateTime.Now)//max 5year
            {
                if (bShowExpiredMessage)
                {
                    PluginLib.MessageBox.Show(TSS.Properties.Resources.ExpiredNotice, TSS.Properties.Resources.ApplicationTitle,
                                              MessageBoxButton.OK, MessageBoxImage.Information);
                }

                bRetVal = true;
            }

            return bRetVal;
        }
        /// <summary>
        /// Remind the user of the access agreement when it is due.
        /// </summary>
        /// <param name="dtNow">The current time.</param>
        private void CheckForAccessAgreement(DateTime dtNow)
        {
            // Each due reminder queues the initial message and pushes the date forward; with the
            // agreement unaccepted, CalcNextActionDate adds m_nNotificationMsgInterval minutes,
            // 120 by default, or 60 minutes for the very first reminder.
            if (dtNow > m_dtNextActionDate)
            {
                ShowUserMessage(null, "", TSS.Properties.Resources.InitialBubbleMessage,
                                UserMessageFlags.DEFAULT, SeverityLevel.Info);

                // Delay until the next reminder
                m_dtNextActionDate = CalcNextActionDate();
                SaveSettings();
            }
        }
        /// <summary>
        /// Let the plugins check for critical items when the interval has elapsed.
        /// </summary>
        /// <param name="dtNow">The current time.</param>
        private void CheckForCriticalItems(DateTime dtNow)
        {
            // Waits until the scheduled time; a schedule lying more than 30 minutes ahead, as
            // after the clock was set back, is pulled in to now plus 30. The field starts at
            // DateTime's default, so the first tick after acceptance runs a pass unless
            // StartPlugins already scheduled one.
            DateTime dtNextCheckForCriticalItems = dtNow.AddMinutes(m_cnCriticalItemCheckInterval);

            if (dtNow >= m_dtCheckForCriticalItems)
            {
                m_dtCheckForCriticalItems = dtNextCheckForCriticalItems;
                foreach (Plugin p in m_aPlugins)
                {
                    p.CheckForCriticalItems();
                }
            }
            else if (m_dtCheckForCriticalItems > dtNextCheckForCriticalItems)
            {
                m_dtCheckForCriticalItems = dtNextCheckForCriticalItems;
            }
        }
        /// <summary>
        /// Retrieve updates when the next action date has passed.
        /// </summary>
        /// <param name="dtNow">The current time.</param>
        private void CheckForUpdates(DateTime dtNow)
        {
            // The timer is stopped around the fetch so no tick starts another check while this one
            // runs, even if a message box pumps messages, and restarted only while the window is
            // hidden.
            if (dtNow > m_dtNextActionDate)
            {
                EnableBgCheckTimer(false);
                RetrieveGabaiUpdates(false);
                if (!this.IsVisible)
                {
                    EnableBgCheckTimer(true);
                }
            }
        }

        private bool CheckPreinstallAuditMode()
        {
            bool bRetVal = false;
            string strRegEntry = "";
            CMachInfo tmi = new CMachInfo();
            CMachInfo.ReturnCode nRc = tmi.ReadRegistry(out strRegEntry, @"HKLM\Software\Microsoft\Windows\CurrentVersion\Setup\State", "ImageState");
            CheckServiceRc(nRc, "[CheckAuditMode]");

            // A failed read counts as not in audit mode; only a readable image state other than
            // IMAGE_STATE_COMPLETE returns true.
            if (nRc == CMachInfo.ReturnCode.RC_SUCCESS && strRegEntry != "IMAGE_STATE_COMPLETE")
            {
                bRetVal = true;
            }

            return bRetVal;
        }

        /// <summary>
        /// True once a fetch has succeeded at least once and that last success is more than six
        /// months old; with no success recorded it stays false, so retries go on.
        /// </summary>
        private bool CheckRetryTimeout()
        {
            return ((m_dtLastCheckForUpdates != DateTime.MinValue) && (m_dtLastCheckForUpdates.AddMonths(6) < DateTime.Now));
        }

        /// <summary>
        /// Log TMachInfo service return codes.
        /// </summary>
        /// <param name="nRc">The actual return code.</param>
        /// <param name="sPrefix">The method name prefix.</param>
        private void CheckServiceRc(CMachInfo.ReturnCode nRc, string sPrefix)
        {
            // Builds text of the form prefix, colon, code description, and logs it as a warning
            // only when the code is not RC_SUCCESS.
            StringBuilder sMsg = new StringBuilder(sPrefix);
            sMsg.Append(": ");

            switch (nRc)
            {
                case CMachInfo.ReturnCode.RC_SUCCESS:
                    sMsg.Append("Success");
                    break;

                case CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND:
                    sMsg.Append("Resource Not Found");
                    break;

                case CMachInfo.ReturnCode.RC_ACCESS_DENIED:
                    sMsg.Append("Access Denied");
                    break;

                case CMachInfo.ReturnCode.RC_FAILURE:
                    sMsg.Append("Failure");
                    break;

                case CMachInfo.ReturnCode.RC_SERVICE_COMM_ERROR:
                    sMsg.Append("Communication Error");
                    break;

                case CMachInfo.ReturnCode.RC_SERVICE_UNAVAILABLE:
                    sMsg.Append("Service Unavailable");
                    break;

                case CMachInfo.ReturnCode.RC_UPDATES_NETWORK_ERROR:
                    sMsg.Append("Network Error");
                    break;

                case CMachInfo.ReturnCode.RC_UPDATES_VERIFY_ERROR:
                    sMsg.Append("Update File Verification Error");
                    break;

                default:
                    sMsg.Append("Unknown return code!");
                    break;
            }

            if (nRc != CMachInfo.ReturnCode.RC_SUCCESS)
            {
                ErrorLog(null, SeverityLevel.Warning, sMsg.ToString());
            }
        }

        /// <summary>
        /// Contacts the TMACHINFO service to ensure that it is running.
        /// </summary>
        /// <returns>true if the service is already running or is successfully started, false otherwise.</returns>
        private bool CheckServiceRunning()
        {
            // Starts the service if it is stopped or stopping, waits up to 60 seconds for Running,
            // then checks it answers by asking for the manufacturer. A timeout or a missing
            // service throws, and its message is logged as an error before false is returned.
            bool bRetVal = false;
            try
            {
                ServiceController sc = new ServiceController("TMachInfo");
                if (sc.Status == ServiceControllerStatus.Stopped ||
                    sc.Status == ServiceControllerStatus.StopPending)
                {
                    sc.Start();
                }

                TimeSpan tsStartup = TimeSpan.FromMilliseconds(60000);
                sc.WaitForStatus(ServiceControllerStatus.Running, tsStartup);

                if (sc.Status == ServiceControllerStatus.Running)
                {
                    //query for data - now running
                    string Result;
                    CMachInfo tmi = new CMachInfo();
                    CMachInfo.ReturnCode nRc = tmi.GetManufacturer(out Result);
                    bRetVal = (nRc == CMachInfo.ReturnCode.RC_SUCCESS);
                }
            }
            catch (Exception e)
            {
                ErrorLog(null, SeverityLevel.Error, e.Message);
            }

            return bRetVal;
        }

        /// <summary>
        /// Contacts the TEW service to ensure that EULA has been accepted.
        /// </summary>
        /// <returns>true if the EULA was not accepted, false otherwise.</returns>
        private bool CheckTEWActiveEULAState()
        {
            // Loads the agreement flag as a side effect, then reports a blocking state only on a
            // hidden start not marked by Program.Signalled, while tew.TEWActive() is true and the
            // agreement is still unaccepted.
            bool bRetVal = false;
            SolvimexEulaWizard tew = new SolvimexEulaWizard();
            bool bTEW = tew.TEWActive();
            m_bAccessAgreementAccepted = GetAccessAgreementStatus();

            if (m_bHide && !Program.Signalled)
            {
                if (bTEW)
                {
                    bRetVal = !m_bAccessAgreementAccepted;
                }
            }

            return bRetVal;
        }

        /// <summary>
        /// Only a successful read of a non-empty manufacturer containing the expected maker name,
        /// in any letter case, counts; a failed read is logged and counts as unsupported.
        /// </summary>
        private bool IsSolvimexSystem()
        {
            CMachInfo tmi = new CMachInfo();
            CMachInfo.ReturnCode nRc;
            bool bRetVal = true;

            string Manufacturer = "";
            nRc = tmi.GetManufacturer(out Manufacturer);
            if (nRc != CMachInfo.ReturnCode.RC_SUCCESS)
            {
                CheckServiceRc(nRc, "[GetManufacturer]");
                bRetVal = false;
            }
            else
            {
                if (Manufacturer == ""
                    || Manufacturer.IndexOf("SOLVIMEX", StringComparison.InvariantCultureIgnoreCase) < 0)
                {
                    bRetVal = false;
                }
            }

            return bRetVal;
        }

        /// <summary>
        /// Read the basic settings from the registry.
        /// </summary>
        /// <returns>true if successful, false otherwise.</returns>
        private bool ReadSettings()
        {
            // Reads machine values and stored settings through one CMachInfo. For stored values a
            // missing entry gives a default while any other failure throws; an unparsable date
            // string also throws. Every throw is caught here and turns into false.
            bool bRetVal = false;

            try
            {
                CMachInfo tmi = new CMachInfo();
                CMachInfo.ReturnCode nRc;

                // Sentinel: a first boot date equal to wpTime is treated like a failed read.
                DateTime wpTime = new DateTime(2001, 01, 1);

                nRc = tmi.GetRegion(out m_sRegion);
                if (nRc != CMachInfo.ReturnCode.RC_SUCCESS)
                {
                    CheckServiceRc(nRc, "[ReadSettings] GetRegion");
                    throw new Exception("Call to service failed with " + nRc.ToString());
                }

                nRc = tmi.GetValue(out m_sModel, CMachInfo.eGetValue.GetModel);
                if (nRc != CMachInfo.ReturnCode.RC_SUCCESS)
                {
                    CheckServiceRc(nRc, "[ReadSettings] GetModel");
                    throw new Exception("Call to service failed with " + nRc.ToString());
                }

                nRc = tmi.GetValue(out m_sSerial, CMachInfo.eGetValue.GetSerialNum);
                if (nRc != CMachInfo.ReturnCode.RC_SUCCESS)
                {
                    CheckServiceRc(nRc, "[ReadSettings] GetSerialNum");
                    throw new Exception("Call to service failed with " + nRc.ToString());
                }

                nRc = tmi.GetValue(out m_sPartNum, CMachInfo.eGetValue.GetSKU);
                if (nRc != CMachInfo.ReturnCode.RC_SUCCESS)
                {
                    CheckServiceRc(nRc, "[ReadSettings] GetSKU");
                    throw new Exception("Call to service failed with " + nRc.ToString());
                }

                tmi.GetValue(out m_sOsName, CMachInfo.eGetValue.GetOsName);
                tmi.GetValue(out m_sOsServicePack, CMachInfo.eGetValue.GetOsVersion);

                string strDate = "";
                nRc = tmi.GetFirstBootDate(out m_dtFirstServiceDate);
                // The service's first boot date wins; the registry copy is only a fallback, and if
                // both are missing the date is set to now near the end of this method.
                if (nRc != CMachInfo.ReturnCode.RC_SUCCESS ||
                    m_dtFirstServiceDate == wpTime)
                {
                    nRc = tmi.ReadRegistry(out strDate, m_csRegKey, m_csFirstServiceDate);
                    if (nRc != CMachInfo.ReturnCode.RC_SUCCESS &&
                        nRc != CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND)
                    {
                        CheckServiceRc(nRc, "[ReadSettings] FirstServiceDate");
                        throw new Exception("Call to service failed with " + nRc.ToString());
                    }

                    if (strDate != "")
                    {
                        m_dtFirstServiceDate = DateTime.Parse(strDate, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        m_dtFirstServiceDate = DateTime.MinValue;
                        ErrorLog(null, SeverityLevel.Info, "Using default value for FirstServiceDate");
                    }
                }
                strDate = "";
                nRc = tmi.ReadRegistry(out strDate, m_csRegKey, m_csNextActionDate);
                if (nRc != CMachInfo.ReturnCode.RC_SUCCESS &&
                    nRc != CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND)
                {
                    CheckServiceRc(nRc, "[ReadSettings] NextActionDate");
                    throw new Exception("Call to service failed with " + nRc.ToString());
                }

                // CheckTEWActiveEULAState has already loaded the agreement flag, so a default
                // computed below follows the accepted or unaccepted rule of CalcNextActionDate.
                if (strDate != "")
                {
                    m_dtNextActionDate = DateTime.Parse(strDate, CultureInfo.InvariantCulture);
                }

                if (m_dtNextActionDate == DateTime.MinValue)
                {
                    m_dtNextActionDate = CalcNextActionDate();
                    ErrorLog(null, SeverityLevel.Info, "Using default value for NextActionDate");
                }

                strDate = "";
                nRc = tmi.ReadRegistry(out strDate, m_csRegKey, m_csLastCheckForUpdates);
                if (nRc != CMachInfo.ReturnCode.RC_SUCCESS &&
                    nRc != CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND)
                {
                    CheckServiceRc(nRc, "[ReadSettings] LastCheckForUpdates");
                    throw new Exception("Call to service failed with " + nRc.ToString());
                }

                if (strDate != "")
                {
                    m_dtLastCheckForUpdates = DateTime.Parse(strDate, CultureInfo.InvariantCulture);
                }
                else
                {
                    m_dtLastCheckForUpdates = DateTime.MinValue;
                    ErrorLog(null, SeverityLevel.Info, "Using default value for LastCheckForUpdates");
                }

                strDate = "";
                nRc = tmi.ReadRegistry(out strDate, m_csRegKey, m_csFirstCheckForUpdates);
                if (nRc != CMachInfo.ReturnCode.RC_SUCCESS &&
                    nRc != CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND)
                {
                    CheckServiceRc(nRc, "[ReadSettings] FirstCheckForUpdates");
                    throw new Exception("Call to service failed with " + nRc.ToString());
                }

                if (strDate != "")
                {
                    m_dtFirstCheckForUpdates = DateTime.Parse(strDate, CultureInfo.InvariantCulture);
                }
                else
                {
                    m_dtFirstCheckForUpdates = DateTime.MinValue;
                    ErrorLog(null, SeverityLevel.Info, "Using default value for FirstCheckForUpdates");
                }

                int nRetryCount = 0;
                nRc = tmi.ReadRegistry(out nRetryCount, m_csRegKey, m_csUpdateRetryCount);
                if (nRc != CMachInfo.ReturnCode.RC_SUCCESS &&
                    nRc != CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND)
                {
                    CheckServiceRc(nRc, "[ReadSettings] UpdateRetryCount");
                    throw new Exception("Call to service failed with " + nRc.ToString());
                }

                // A missing count reads as 0; otherwise the stored int is cast to unsigned.
                if (nRc == CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND)
                {
                    m_nUpdateRetryCount = 0;
                }
                else
                {
                    m_nUpdateRetryCount = (uint)nRetryCount;
                }

                int nTSSOOBEActivated = 0;
                nRc = tmi.ReadRegistry(out nTSSOOBEActivated, m_csTSSOOBEActivatedPath, m_csTSSOOBEActivatedValue);
                if (nRc != CMachInfo.ReturnCode.RC_SUCCESS &&
                    nRc != CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND)
                {
                    CheckServiceRc(nRc, "[ReadSettings] TSS OOBE Activated");
                    throw new Exception("Call to service failed with " + nRc.ToString());
                }

                m_bTSSOOBEActivated = (nTSSOOBEActivated == 1);

                // Adopts the update interval only from server data the service already returns;
                // otherwise the default 43200 minutes, 30 days, stays.
                string sServerData = "";
                nRc = tmi.GetUpdateXML(out sServerData, false);
                if (nRc == CMachInfo.ReturnCode.RC_SUCCESS && sServerData != "")
                {
                    m_nBgCheckInterval = GetBgCheckIntervalFromXml(sServerData);
                }

                // A machine with no known first date starts its five-year period now; SaveSettings
                // stores this value later.
                if (m_dtFirstServiceDate == DateTime.MinValue)
                {
                    m_dtFirstServiceDate = DateTime.Now;
                }

                bRetVal = true;
            }
            catch (Exception)
            {
            }

            return bRetVal;
        }

        /// <summary>
        /// Save the basic settings to the registry.
        /// </summary>
        private void SaveSettings()
        {
            // Writes all six values every time through the service; each result is only logged by
            // CheckServiceRc, so a failed write leaves no other trace. Dates use the invariant
            // culture to match the DateTime.Parse calls in ReadSettings and keep whole seconds.
            CMachInfo tmi = new CMachInfo();

            CheckServiceRc(tmi.WriteRegistry
                           (
                                m_csRegKey,
                                m_csFirstServiceDate,
                                m_dtFirstServiceDate.ToString(CultureInfo.InvariantCulture)
                           ),
                           "[SaveSettings] FirstServiceDate");

            CheckServiceRc(tmi.WriteRegistry
                           (
                                m_csRegKey,
                                m_csNextActionDate,
                                m_dtNextActionDate.ToString(CultureInfo.InvariantCulture)
                           ),
                           "[SaveSettings] NextActionDate");

            // Stored as DWORD 1 or 0, the form GetAccessAgreementStatus reads.
            uint nAccessAgreementAccepted = AccessAgreementAccepted ? (uint)1 : (uint)0;

            CheckServiceRc(tmi.WriteRegistryDword
                           (
                                m_csRegKey,
                                m_csAccessAgreementAccepted,
                                nAccessAgreementAccepted
                           ),
                           "[SaveSettings] AccessAgreementAccepted");

            CheckServiceRc(tmi.WriteRegistry
                           (
                                m_csRegKey,
                                m_csLastCheckForUpdates,
                                m_dtLastCheckForUpdates.ToString(CultureInfo.InvariantCulture)
                           ),
                           "[SaveSettings] LastCheckForUpdates");

            CheckServiceRc(tmi.WriteRegistry
                           (
                                m_csRegKey,
                                m_csFirstCheckForUpdates,
                                m_dtFirstCheckForUpdates.ToString(CultureInfo.InvariantCulture)
                           ),
                           "[SaveSettings] FirstCheckForUpdates");

            CheckServiceRc(tmi.WriteRegistry
                           (
                                m_csRegKey,
                                m_csUpdateRetryCount,
                                (int)m_nUpdateRetryCount
                           ),
                           "[SaveSettings] UpdateRetryCount");
        }

        /// <summary>
        /// Screen x in DIPs used to place the privacy dialog: window centre plus 90 scaled by the
        /// viewbox ratio. Left 100, Width 848 and ratio 1 give 100 + 424 + 90 = 614.
        /// </summary>
        private double GetContentCenterX () {
            double wwidth = this.Width;
            double windowleft = this.Left;
            double x_center = windowleft + wwidth/2;
            double x_offset = 90;
            return x_center + x_offset * this.myViewbox.Width / this.myViewbox.MaxWidth;
        }

        /// <summary>
        /// After acceptance: once a fetch has succeeded after the first service date, the next
        /// comes m_nBgCheckInterval minutes after it; before that a random first fetch time is
        /// drawn, unless the current date equals the recorded first check date, which is kept.
        /// Before acceptance it is a reminder date: m_nNotificationMsgInterval minutes from now, or
        /// 60 minutes for the first one.
        /// </summary>
        private DateTime CalcNextActionDate()
        {
            DateTime dtRetVal;

            if (AccessAgreementAccepted)
            {
                if (m_dtLastCheckForUpdates > m_dtFirstServiceDate)
                {
                    dtRetVal = m_dtLastCheckForUpdates.AddMinutes(m_nBgCheckInterval);
                }
                else
                {
                    if ((m_dtNextActionDate != m_dtFirstCheckForUpdates) ||
                        (m_dtNextActionDate == DateTime.MinValue))
                    {
                        Random rnd = new Random();
                        // Random.Next(4320) gives 0 to 4319, so with the base of 60 the delay
                        // falls between one hour and 72 hours 59 minutes.
                        int nDelayMinutes = 60 + rnd.Next(4320);
                        DateTime dt = DateTime.Now;
                        dtRetVal = dt.AddMinutes(nDelayMinutes);
                    }
                    else
                    {
                        dtRetVal = m_dtNextActionDate;
                    }
                }
            }
            else
            {
                if (m_dtNextActionDate > m_dtFirstServiceDate)
                {
                    DateTime dtNow = DateTime.Now;
                    dtRetVal = dtNow.AddMinutes(m_nNotificationMsgInterval);
                }
                else
                {
                    // Initial data collection - first message
                    dtRetVal = DateTime.Now.AddMinutes(60);
                }
            }

            return dtRetVal;
        }

        /// <summary>
        /// Always stops first, so repeated calls never stack, and a restart begins a fresh
        /// 60-second interval.
        /// </summary>
        private void EnableBgCheckTimer(bool bEnabled)
        {
            if (timerBgCheck != null)
            {
                timerBgCheck.Stop();
                if (bEnabled && this.btnUpdate.IsEnabled)
                {
                    timerBgCheck.Start();
                }
            }
        }

        private void EnableRunAtStartup(bool bEnable)
        {
            CMachInfo tmi = new CMachInfo();
            CMachInfo.ReturnCode nRc = tmi.EnableRunAtStartup(bEnable);

            CheckServiceRc(nRc, "[EnableRunAtStartup]");
        }

        /// <summary>
        /// The DWORD decides first: 1 means accepted, missing or any other value not. A non-empty
        /// legacy date value is then deleted; if the DWORD was not 1, a parseable date later than
        /// DateTime.MinValue counts as acceptance and is written back as a DWORD, so the migration
        /// runs once. A parse failure is caught and gives false.
        /// </summary>
        private bool GetAccessAgreementStatus()
        {
            bool bRetVal = false;

            try
            {
                CMachInfo tmi = new CMachInfo();
                CMachInfo.ReturnCode nRc;

                int iValue = 0;

                nRc = tmi.ReadRegistry(out iValue, m_csRegKey, m_csAccessAgreementAccepted);

                bRetVal = (iValue == 1);

                // Support legacy method of regkey for privacy flag
                string strDate = "";
                nRc = tmi.ReadRegistry(out strDate, m_csRegKey, m_csPrivacyAgreementAcceptedDate);
                if (nRc == CMachInfo.ReturnCode.RC_SUCCESS && strDate.Length > 0)
                {
                    tmi.DeleteRegistry(m_csRegKey, m_csPrivacyAgreementAcceptedDate);

                    if (!bRetVal)
                    {
                        // Update on legacy accepted date
                        DateTime dtPrivAcceptDate = DateTime.Parse(strDate, CultureInfo.InvariantCulture);
                        bRetVal = (dtPrivAcceptDate > DateTime.MinValue);
                        tmi.WriteRegistryDword(m_csRegKey, m_csAccessAgreementAccepted, bRetVal ? (uint)1 : (uint)0);
                    }
                }
            }
            catch (Exception)
            {
                // private accepted status will return false
            }

            return bRetVal;
        }

        /// <summary>
        /// Looks for the first element named tsu:update_interval by its prefixed name and reads its
        /// integer content; no such element, malformed XML or a non-integer keeps the current
        /// interval. CalcNextActionDate uses the value as minutes.
        /// </summary>
        private int GetBgCheckIntervalFromXml(string sData)
        {
            int nRetVal = m_nBgCheckInterval;

            if (sData != "")
            {
                try
                {
                    XmlReaderSettings xSettings = new XmlReaderSettings();
                    xSettings.IgnoreComments = true;
                    xSettings.IgnoreWhitespace = true;

                    System.IO.StringReader reader = new System.IO.StringReader(sData);
                    XmlReader rdr = XmlReader.Create(reader, xSettings);
                    rdr.MoveToContent();

                    if (rdr.ReadToDescendant("tsu:update_interval"))
                    {
                        nRetVal = rdr.ReadElementContentAsInt();
                    }

                    rdr.Close();
                }
                catch (Exception)
                {
                    // Ignore malformed data.
                }
            }

            return nRetVal;
        }

        /// <summary>
        /// Saves every plugin first, passes the UI culture and proxy to the service, then asks for
        /// update XML with the true flag. The fetch runs only when the last service call before it
        /// succeeded.
        /// </summary>
        private CMachInfo.ReturnCode GetUpdateXmlFromServer(out string sServerData)
        {
            CMachInfo.ReturnCode nRc = CMachInfo.ReturnCode.RC_FAILURE;
            sServerData = "";

            foreach (Plugin p in m_aPlugins)
            {
                p.Save();
            }

            CMachInfo tmi = new CMachInfo();
            nRc = tmi.SetCultureInfo(Thread.CurrentThread.CurrentUICulture.ToString());
            CheckServiceRc(nRc, "[RetrieveGabaiUpdates] SetCultureInfo");

            IWebProxy webProxy = WebRequest.DefaultWebProxy;
            Uri pxyUri = webProxy.GetProxy(new Uri("http://www.proxycheck.example/"));
            if (pxyUri != null)
            {
                string sProxyUri = "";
                // When the default proxy hands back the probe address itself, no proxy applies and
                // an empty string is sent; a null result skips SetProxyURI, leaving the culture
                // call's result to decide.
                if ("http://www.proxycheck.example/" != pxyUri.ToString())
                {
                    sProxyUri = pxyUri.ToString();
                }

                nRc = tmi.SetProxyURI(sProxyUri);
                CheckServiceRc(nRc, "[RetrieveGabaiUpdates] SetProxyURI");
            }

            if (nRc == CMachInfo.ReturnCode.RC_SUCCESS)
            {
                nRc = tmi.GetUpdateXML(out sServerData, true);
                CheckServiceRc(nRc, "[GetUpdateXmlFromServer] GetUpdateXML Invoked By User");
            }

            return nRc;
        }

        /// <summary>
        /// User-invoked fetches only report a failure in a message box. Background fetches first
        /// check expiry, then need a network connection; without one nothing is rescheduled, so the
        /// next 60-second tick tries again. Failures back off until six months without success
        /// close the app. A successful fetch restarts every plugin with the new data and schedules
        /// the next check.
        /// </summary>
        private void RetrieveGabaiUpdates(bool bInvokedByUser)
        {
            this.Cursor = Cursors.Wait;
            CMachInfo.ReturnCode nRc = CMachInfo.ReturnCode.RC_FAILURE;
            string sServerData = "";

            if (bInvokedByUser)
            {
                nRc = GetUpdateXmlFromServer(out sServerData);
                if (nRc != CMachInfo.ReturnCode.RC_SUCCESS)
                {
                    string title = TSS.Properties.Resources.ApplicationTitle;
                    string strMsg;

                    if (nRc == CMachInfo.ReturnCode.RC_SERVICE_UNAVAILABLE)
                    {
                        strMsg = TSS.Properties.Resources.ReadSettingsFailed;
                    }
                    else
                    {
                        strMsg = TSS.Properties.Resources.CheckForUpdatesError;
                    }

                    PluginLib.MessageBox.Show(strMsg, title, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                nRc = CMachInfo.ReturnCode.RC_FAILURE;
                if (CheckExpiration(true))
                {
                    m_nExitCode = ExitCode.TSSIsExpired;
                    m_bAllowQuit = true;
                    Close();
                }

                // Can we get updates
                if (Sens.NetworkIsConnected)
                {
                    nRc = GetUpdateXmlFromServer(out sServerData);
                    if (nRc != CMachInfo.ReturnCode.RC_SUCCESS)
                    {
                        ++m_nUpdateRetryCount;

                        if (CheckRetryTimeout())
                        {
                            // Close TSS
                            m_bAllowQuit = true;
                            Close();
                        }
                        else
                        {
                            // Compute retry interval
                            double nRetryHours = Math.Pow(2, m_nUpdateRetryCount);
                            // Backoff doubles per failure: counts 1, 2 and 3 give 2, 4 and 8
                            // hours, and the count is saved so the backoff survives a restart.
                            m_dtNextActionDate = DateTime.Now.AddHours(nRetryHours);
                            SaveSettings();
                        }
                    }
                }
            }

            if(nRc == CMachInfo.ReturnCode.RC_SUCCESS)
            {
                m_nBgCheckInterval = GetBgCheckIntervalFromXml(sServerData);

                // Each plugin is stopped with SUSPEND and, only if that succeeded, fed the new
                // data and started again; codes from these calls are not logged here.
                foreach (Plugin p in m_aPlugins)
                {
                    uint nStop = p.Stop(ActionCode.SUSPEND);
                    if (nStop == 0)
                    {
                        uint nStart = p.ProcessServerData(sServerData);
                        if (nStart == 0)
                        {
                           nStart = p.Start();
                        }
                    }
                }

                DateTime dt = DateTime.Now;
                // The first successful fetch is recorded once and never overwritten; the last one
                // and a zero retry count are stored each time before the next date is computed.
                if (m_dtFirstCheckForUpdates == DateTime.MinValue)
                {
                    m_dtFirstCheckForUpdates = dt;
                }

                m_dtLastCheckForUpdates = dt;
                m_nUpdateRetryCount = 0;
                m_dtNextActionDate = CalcNextActionDate();
                SaveSettings();
            }

            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Shows the agreement with its current state; only a decline acts, clearing acceptance and
        /// closing with AccessAgreementRejected, so run-at-startup is turned off and 0 is saved.
        /// </summary>
        private void btnAccessAgreement_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PrivacyForm dialogPrivacy = new PrivacyForm(AccessAgreementAccepted, m_sRegion, m_bTSSOOBEActivated, isPortraitLayout(LastDisplayArea), GetContentCenterX(), this.myViewbox.Width / this.myViewbox.MaxWidth);
                dialogPrivacy.Owner = this;
                dialogPrivacy.Topmost = true;

                dialogPrivacy.ShowDialog();
                dialogPrivacy.Owner = null;
                if (PrivacyForm.PrivacyResult.Decline == dialogPrivacy.Result)
                {
                    m_bAccessAgreementAccepted = false;
                    m_nExitCode = ExitCode.AccessAgreementRejected;
                    m_bAllowQuit = true;
                    this.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            RetrieveGabaiUpdates(true);
        }

        /// <summary>
        /// Toggles the layout by which menu is enabled and tells plugins the size changed;
        /// LastDisplayArea is not updated, so SetMenuLinkPosition still follows the real screen
        /// orientation.
        /// </summary>
        private void btnDebugClick(object sender, RoutedEventArgs e)
        {
            if (this.PortraitComboMenu.IsEnabled)
            {
                SwitchToLandscapeLayout();
            }
            else
            {
                SwitchToPortraitLayout();
            }
            RefreshPlugins(ActionCode.BACKGROUND_RESOLUTION_CHANGED);
        }

        /// <summary>
        /// Stores the DPI factor in the shared Win32Type.dDpi and the screen size in
        /// LastDisplayArea, picks the layout by orientation, and narrows the window to the screen
        /// width in DIPs minus 40 when the layout's MaxWidth does not fit. At factor 1.25 on a
        /// 1024-pixel screen, 848 * 1.25 = 1060 exceeds 1024, so the width becomes 1024 / 1.25 - 40
        /// = 779.2.
        /// </summary>
        private void InitWindowsPosition()
        {
            this.GetDisplayAreaAndDpi(ref Win32Type.dDpi, ref LastDisplayArea);
            if (isPortraitLayout(LastDisplayArea))
            {
                SwitchToPortraitLayout();
            }
            else
            {
                SwitchToLandscapeLayout();
            }
            
            double zoomRate = 0;
            if (isZoomView(LastDisplayArea, ref zoomRate))
            {
                this.myViewbox.MinWidth = LastDisplayArea.Width / Win32Type.dDpi - 40;
                this.myViewbox.Width = this.myViewbox.MinWidth;
                this.MinWidth = this.myViewbox.Width;
                this.Width = this.myViewbox.Width;
            }
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>
        /// Picks the layout from the current screen every call, but resizes and moves only when the
        /// size changed by more than one pixel since LastDisplayArea. The zoom case shrinks both
        /// sizes and pins the window 20 DIPs from the left; otherwise the full size is centred, so
        /// 1366 x 768 at factor 1 in landscape gives Left (1366 - 848) / 2 = 259 and Top (768 -
        /// 480) / 2 = 144.
        /// </summary>
        private void UpdateWindowsPosition(bool brefreshplugins=true)
        {
            Win32Type.AREA CurrDisplayArea = new Win32Type.AREA();
            GetDisplayArea(ref CurrDisplayArea);
            if (isPortraitLayout(CurrDisplayArea))
            {
                SwitchToPortraitLayout();
            }
            else
            {
                SwitchToLandscapeLayout();
            }

            if (isResolutionChanged(LastDisplayArea, CurrDisplayArea))
            {
                LastDisplayArea.Width = CurrDisplayArea.Width;
                LastDisplayArea.Height = CurrDisplayArea.Height;
                double zoomRate = 0;
                if (isZoomView(CurrDisplayArea, ref zoomRate))
                {
                    this.myViewbox.MinWidth = LastDisplayArea.Width / Win32Type.dDpi - 40;
                    this.myViewbox.Width = this.myViewbox.MinWidth;
                    this.MinWidth = this.myViewbox.MinWidth;
                    this.Width = this.myViewbox.MinWidth;
                    // Height shrinks by the same rate as the width overflow: a zoomRate of 0.07
                    // gives 480 * 0.93 = 446.4.
                    this.Height = this.MaxHeight * (1 - zoomRate);
                    this.Top = ((CurrDisplayArea.Height / Win32Type.dDpi) - this.MaxHeight * (1 - zoomRate)) / 2;
                    this.Left = 20;
                }
                else
                {
                    this.myViewbox.MinWidth = this.MaxWidth;
                    this.myViewbox.Width = this.myViewbox.MinWidth;
                    this.MinWidth = this.myViewbox.MinWidth;
                    this.Width = this.myViewbox.MinWidth;
                    this.Height = this.MaxHeight;
                    this.Top = ((CurrDisplayArea.Height / Win32Type.dDpi) - this.MaxHeight) / 2;
                    this.Left = ((CurrDisplayArea.Width / Win32Type.dDpi) - this.MaxWidth) / 2;
                }
            }
            if (brefreshplugins)
                RefreshPlugins(ActionCode.BACKGROUND_RESOLUTION_CHANGED);
        }

        /// <summary>
        /// Reads the current display mode in physical pixels; unlike GetDisplayAreaAndDpi it leaves
        /// dDpi as it was.
        /// </summary>
        private void GetDisplayArea(ref Win32Type.AREA displayArea)
        {
            Win32Type.DEVMODE tempDM = new Win32Type.DEVMODE();
            Win32Type.EnumDisplaySettings(null, Win32Type.ENUM_CURRENT_SETTINGS, ref tempDM);
            displayArea.Width = tempDM.dmPelsWidth;
            displayArea.Height = tempDM.dmPelsHeight;
        }

        private void GetDisplayAreaAndDpi(ref double dDpi, ref Win32Type.AREA displayArea)
        {
            Win32Type.DEVMODE tempDM = new Win32Type.DEVMODE();
            Win32Type.EnumDisplaySettings(null, Win32Type.ENUM_CURRENT_SETTINGS, ref tempDM);
            // Physical width over the WPF work-area width in DIPs: 1920 pixels over 1536 gives
            // 1.25, the factor other methods divide pixel sizes by.
            dDpi = (double)tempDM.dmPelsWidth/SystemParameters.WorkArea.Width*1.0;
            displayArea.Width = tempDM.dmPelsWidth;
            displayArea.Height = tempDM.dmPelsHeight;
        }

        /// <summary>
        /// A square screen counts as portrait, since only width greater than height is landscape.
        /// </summary>
        private bool isPortraitLayout(Win32Type.AREA displayArea)
        {
            bool isPortraitLayout = false;
            if (displayArea.Width > displayArea.Height)
            {
                isPortraitLayout = false;
            }
            else
            {
                isPortraitLayout = true;
            }
            return isPortraitLayout;
        }

        /// <summary>
        /// Differences of up to one pixel either way count as unchanged: 1920 against 1921 is no
        /// change, 1920 against 1280 is.
        /// </summary>
        private bool isResolutionChanged(Win32Type.AREA LastArea, Win32Type.AREA CurrArea)
        {
            bool isResolutionChanged = false;
            double dx = LastArea.Width - CurrArea.Width;
            double dy = LastArea.Height - CurrArea.Height;
            double threshold = 1; // pix
            if ((dx <= threshold && dx >= -threshold) && (dy <= threshold && dy >= -threshold))
            {
                isResolutionChanged = false;
            }
            else
            {
                isResolutionChanged = true;
            }
            return isResolutionChanged;
        }

        /// <summary>
        /// Zoom is needed when the layout's MaxWidth in pixels exceeds the screen width; zoomRate
        /// is that overflow plus a 40-pixel margin as a share of the layout width. MaxWidth 848 at
        /// 1.25 is 1060 against 1024, so zoomRate = (1060 - 1024 + 40) / 1060, about 0.072.
        /// </summary>
        private bool isZoomView(Win32Type.AREA displayArea, ref double zoomRate)
        {
            bool isZoomView = false;
            zoomRate = 0;
            if ((this.MaxWidth) * Win32Type.dDpi > displayArea.Width)
            {
                zoomRate = ((this.MaxWidth) * Win32Type.dDpi - displayArea.Width + 40) / ((this.MaxWidth) * Win32Type.dDpi);
                isZoomView = true;
            }
            else
            {
                isZoomView = false;
            }
            return isZoomView;
        }

        /// <summary>
        /// Landscape is a fixed 848 x 480 window and viewbox, with the background inset by 12 and
        /// its border by 16; the left list is enabled and the combo disabled, which the selection
        /// handlers rely on.
        /// </summary>
        private void SwitchToLandscapeLayout()
        {
            double mywidth = 848.0;
            double myheight = 480.0;
            this.BackgroundDialogBase.Width = mywidth - 12;
            this.BackgroundDialogBase.Height = myheight - 12;

            this.BackgroundDialogBorder.Width = mywidth - 16;
            this.BackgroundDialogBorder.Height = myheight - 16;

            this.MaxWidth = mywidth;
            this.Width = mywidth;
            this.MaxHeight = myheight;
            this.Height = myheight;
            
            myViewbox.MaxWidth = mywidth;
            myViewbox.Width = mywidth;
            myViewbox.MaxHeight = myheight;
            myViewbox.Height = myheight;
            
            ListBoxLeftMenu.IsEnabled = true;
            LeftGrid.Visibility = Visibility.Visible;
            ToolBarPanel.Visibility = Visibility.Visible;
            PortraitToolBarPanel.Visibility = Visibility.Collapsed;
            PortraitComboMenu.IsEnabled = false;
            PluginGrid.Margin = new Thickness(50, 0, 50, 0);
        }

        private void SwitchToPortraitLayout()
        {
            // Portrait width is the landscape width less the left column and 74 more DIPs, so a
            // 200-wide LeftGrid would give 574; the height is fixed at 562.
            double width = 848.0 - LeftGrid.Width - 74;
            double height = 562.0;
            
            ListBoxLeftMenu.IsEnabled = false;
            LeftGrid.Visibility = Visibility.Collapsed;
            ToolBarPanel.Visibility = Visibility.Collapsed;
            PortraitToolBarPanel.Visibility = Visibility.Visible;
            PortraitComboMenu.IsEnabled = true;
            PluginGrid.Margin = new Thickness(13, 0, 13, 0);

            this.BackgroundDialogBase.Width = width-12;
            this.BackgroundDialogBase.Height = height-12;

            this.BackgroundDialogBorder.Width = width-16;
            this.BackgroundDialogBorder.Height = height-16;

            this.MaxWidth = width;
            this.Width = width;
            this.MaxHeight = height;
            this.Height = height;

            myViewbox.MaxWidth = width;
            myViewbox.Width = width;
            myViewbox.MaxHeight = height;
            myViewbox.Height = height;
            // Called last so the link layout is measured against the new portrait sizes; it acts
            // only when LastDisplayArea is portrait.
            SetMenuLinkPosition();
        }

        /// <summary>
        /// Measures the string in the control's font size with the given typeface; -1 signals a
        /// failure, which both callers treat as too wide.
        /// </summary>
        private double ComputeTextWidth(string s, Typeface typeface, Control ctrl)
        {
            try
            {
                FormattedText ft = new FormattedText(
                    s,
                    System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    ctrl.FontSize,
                    Brushes.Black);

                return ft.Width;
            }
            catch (Exception)
            {
            }
            return -1;
        }

        /// <summary>
        /// Decides whether the access link needs its own row in portrait, against a fixed budget of
        /// 416 DIPs; with no combo items it returns false. It returns true when the link text and
        /// the narrow button each overflow the budget next to the combo's minimum width, or when
        /// the selected caption plus 56 overflows it with either added: caption 200 and link text
        /// 170 make 426, but a 100-wide narrow button makes 356, so false. Failures also give true.
        /// </summary>
        private bool UseSeparateMenuLinkLines()
        {
            try
            {
                double myViewWidth = myViewbox.Width;
                double myWidth = this.Width;
                double checkbtnPortraitAppIcon = this.Width - 13 - 96 - 26 - 39;
                if (!PortraitComboMenu.HasItems)
                {
                    return false;
                }
                checkbtnPortraitAppIcon = 416;
                double myminwid = PortraitComboMenu.MinWidth;
                double widthperchar = 56;
                Button btn = this.PortraitbtnAccessAgreementWide;
                Typeface typeface = new Typeface(btn.FontFamily, btn.FontStyle, btn.FontWeight, btn.FontStretch);
                // Check the length of the text in the access button.
                string s = btn.Content.ToString();
                double textLength = ComputeTextWidth(s, typeface, btn);

                if (textLength < 0)
                {
                    return true;
                }
                else if (textLength + myminwid > checkbtnPortraitAppIcon && PortraitbtnAccessAgreement.Width + myminwid > checkbtnPortraitAppIcon)
                {
                    return true;
                }

                object selectedItem = this.PortraitComboMenu.SelectedItem;
                double twidth;
                string s2;
                if (selectedItem != null)
                {
                    s2 = selectedItem.ToString();
                    twidth = ComputeTextWidth(s2, typeface, btn);
                    if (twidth < 0 || (twidth+ widthperchar+ textLength) > checkbtnPortraitAppIcon && twidth + widthperchar + PortraitbtnAccessAgreement.Width > checkbtnPortraitAppIcon)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception)
            {
            }
            return true;
        }

        /// <summary>
        /// The selected caption's width plus 56 beyond the combo's Width means two lines; having no
        /// selection throws inside and also gives true.
        /// </summary>
        private bool UseMultiLineCombobox()
        {
            try
            {
                double myComboWidth = PortraitComboMenu.Width;

                double widthperchar = 56;
                string s2;
                ComboBox cb = this.PortraitComboMenu;
                Typeface typeface = new Typeface(cb.FontFamily, cb.FontStyle, cb.FontWeight, cb.FontStretch);
                s2 = PortraitComboMenu.SelectedItem.ToString();
                double twidth = ComputeTextWidth(s2, typeface, cb);

                if (twidth + widthperchar > myComboWidth)
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
            }
            return true;
        }

        /// <summary>
        /// Only portrait changes anything: the wide grid when the link needs its own row, the
        /// narrow one otherwise; landscape leaves both as they are.
        /// </summary>
        private void SetMenuLinkPosition()
        {
            if (isPortraitLayout(LastDisplayArea))
            {
                // Should we use the wide or the narrow link area.
                if (UseSeparateMenuLinkLines())
                {
                    PortraitbtnAccessAgreementWideGrid.Visibility = Visibility.Visible;
                    PortraitbtnAccessAgreementGrid.Visibility = Visibility.Collapsed;
                }
                else
                {
                    PortraitbtnAccessAgreementWideGrid.Visibility = Visibility.Collapsed;
                    PortraitbtnAccessAgreementGrid.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Portrait only: 34 DIPs tall when the selected caption needs two lines, 22 for one.
        /// </summary>
        private void SetMultiLineCombobox()
        {
            if (isPortraitLayout(LastDisplayArea))
            {
                // Should we use the wide or the narrow link area.
                if (UseMultiLineCombobox())
                {
                    this.PortraitComboMenu.Height = 34;
                }
                else
                {
                    this.PortraitComboMenu.Height = 22;
                }
            }
        }

        // Sorts plugins by their display order.
        public class myPluginCompareClass : IComparer
        {
            /// <summary>
            /// Orders by ascending DisplayOrder, and equal values return 0.
            /// </summary>
            public int Compare(object x, object y)
            {
                int nRetVal = 0;
                Plugin pluginX = (Plugin)x;
                Plugin pluginY = (Plugin)y;

                if (pluginX.DisplayOrder < pluginY.DisplayOrder)
                {
                    nRetVal = -1;
                }
                else if (pluginX.DisplayOrder > pluginY.DisplayOrder)
                {
                    nRetVal = 1;
                }

                return nRetVal;
            }
        }
    }//class MainWindow
}//namespace TSS
