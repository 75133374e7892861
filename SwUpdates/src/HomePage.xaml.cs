/*
 * Drives the home page of the software-updates plugin: it lists the updates the plugin reports,
 * shows details for the selected one, and runs each install request through a download and install
 * sequence. A click handler checks for admin rights and whether each package file exists, then
 * either installs at once or starts a download through PackageDownloader. Download progress comes
 * back through ProcessJobStatus and ends in DownloadComplete; a finished transfer then starts
 * PackageInstaller, which reports back through InstallComplete. The page keeps two shared states:
 * a non-null m_pdDownloader means a download is running, and the plugin's BitsJobGuid records the
 * job so RejoinDownload can attach to it again later. Changes from the plugin arrive through
 * SwUpdatesChangedHandler and rebuild the list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Input;
using System.Windows.Threading;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PrivotixXmlData;
using PluginLib;
using BitsLib;

namespace SwUpdates
{
    public partial class HomePage : PluginPage
    {
        /// <summary>
        /// One trace source serves every instance of the page; each method logs its entry and exit
        /// through it.
        /// </summary>
        private static TraceSource tsTracer = new TraceSource("SwUpdates.HomePage");
        private const int N_LBOX_VERT_MARGIN = 2;
        private bool m_bProcessElevated;
        private bool m_bUserIsAdmin;
        /// <summary>
        /// Non-null only while a download is running, so DownloadInProgress,
        /// ConfigureInstallButtons, the selection handler and Cancel_Click all use it as the
        /// "download in progress" flag; every path that ends a download releases it and sets it
        /// back to null.
        /// </summary>
        private PackageDownloader m_pdDownloader = null;
        /// <summary>
        /// Replaced on each install or rejoined install; ConfigureInstallButtons checks its
        /// InstallInProgress to decide whether Cancel is shown.
        /// </summary>
        private PackageInstaller m_piInstaller = null;
        private SwUpdatesPlugin m_piSwUpdates;
        /// <summary>
        /// Visibility the details browser had after the last DisplaySwUpdateDetails call; Refresh
        /// restores it when the page comes back from a minimized background state.
        /// </summary>
        private Visibility m_wbLastVisibilityState;

        public bool DownloadInProgress
        {
            // True exactly while m_pdDownloader exists, which runs from InitiateDownload or
            // RecreatePackageDownloader until DownloadComplete or Stop.
            get { return m_pdDownloader != null; }
        }

        public IPluginContainer Container
        {
            get { return m_picContainerApp;  }
        }

        //
        // This empty class constructor should not be used! It is provided only to allow instantiation 
        //  from xaml files, which should also never be done!
        //

        public HomePage()
        {
            // Logged as an error because this path leaves m_piSwUpdates null, and Init and most
            // handlers dereference it.
            tsTracer.TraceEvent(TraceEventType.Error, 0,
              "[HomePage] Empty class constructor should not be used!");
            this.InitializeComponent();
        }

        //  HomePage

        public HomePage(Plugin piParent)
            : base(piParent)
        {
            tsTracer.TraceInformation("[HomePage] ==>");

            // The parent must be a SwUpdatesPlugin; any other plugin type makes this cast throw.
            m_piSwUpdates = (SwUpdatesPlugin) piParent;
            m_sCaption = Properties.Resources.HomePageCaption;
            // Page name the container uses; Settings_LinkClicked switches to the sibling page
            // "SwUpdates.settings" in the same way.
            m_sPageName = "SwUpdates.home";

            this.InitializeComponent();

            // Starts as Hidden so a BACKGROUND refresh before any details are shown keeps the
            // browser hidden.
            m_wbLastVisibilityState = Visibility.Hidden;

            tsTracer.TraceInformation("Listbox ItemHeight not set. See styles instead.");

            tsTracer.TraceInformation("[HomePage] <==");
        }

        /// <summary>
        /// Must run before the page is used: it fixes the admin state that the install handlers
        /// check, clears the UI, and subscribes to the plugin's change events so the list gets
        /// filled.
        /// </summary>
        public override uint Init(IPluginContainer picContainerApp)
        {
            tsTracer.TraceInformation("[Init] ==>");
            uint nRC = base.Init(picContainerApp);

            // Both values are read once here; m_bUserIsAdmin gates both install buttons for the
            // life of the page.
            m_bProcessElevated = Util.IsProcessElevated();
            m_bUserIsAdmin = Util.IsUserAdmin();

            ResetUI();

            // Each visibility change posts the focus call at Background priority so it runs after
            // pending layout, when the list item containers exist.
            IsVisibleChanged += delegate
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(SetListboxFocus));
            };

            m_piSwUpdates.SwUpdatesChanged += new SwUpdatesChangedEventHandler(SwUpdatesChangedHandler);
            m_piSwUpdates.NotificationLevelChanged += NotificationLevelChangedHandler;

            tsTracer.TraceInformation("[Init] <== nRC [{0}]", nRC);
            return nRC;
        }
        
        /// <summary>
        /// Only three action codes are handled; every other code leaves the page unchanged.
        /// </summary>
        public override void Refresh(ActionCode bRefresh)
        {
            switch (bRefresh)
            {
                case ActionCode.BACKGROUND_RESOLUTION_CHANGED:
                    m_wbDetails.TssRefresh();
                    break;

                case ActionCode.BACKGROUND_MINIMIZED:
                    // Collapsed rather than Hidden, and m_wbLastVisibilityState is left alone so
                    // the BACKGROUND case can restore the earlier state.
                    m_wbDetails.Visibility = Visibility.Collapsed;
                    break;

                case ActionCode.BACKGROUND:
                    m_wbDetails.Visibility = m_wbLastVisibilityState;
                    break;
            }
        }

        /// <summary>
        /// The details browser is stopped only on SUSPEND, and its result becomes the return code;
        /// any running downloader is released in every case and the list is cleared, so a later
        /// Init or change event must fill it again.
        /// </summary>
        public override uint Stop(ActionCode bSuspend)
        {
            tsTracer.TraceInformation("[Stop] ==>");
            uint nRC = (uint)ReturnCode.Success;

            if (bSuspend == ActionCode.SUSPEND)
            {
                nRC = m_wbDetails.TssStop();
            }

            if (m_pdDownloader != null)
            {
                m_pdDownloader.Release();
                m_pdDownloader = null;
            }

            ResetUI();

            tsTracer.TraceInformation("[Stop] <== nRC [{0}]", nRC);
            return nRC;
        }

        public override uint Start()
        {
            // The base result is overwritten, so only the browser's TssStart code is returned.
            uint nRC = base.Start();
            nRC = m_wbDetails.TssStart();

            return nRC;
        }

        /// <summary>
        /// Puts the page into its "no updates" state: the list is hidden and disabled behind the
        /// empty-list placeholder, the progress bar is zeroed and the details pane shows the
        /// nothing-selected text.
        /// </summary>
        private void ResetUI()
        {
            tsTracer.TraceInformation("[ResetUI] ==>");
            m_lbSwUpdates.Visibility = Visibility.Hidden;
            m_EmptyList.Visibility = System.Windows.Visibility.Visible;
            // ItemsSource is cleared before Items.Clear because WPF throws when Items is modified
            // directly while ItemsSource is set.
            m_lbSwUpdates.ItemsSource = null;
            m_lbSwUpdates.Items.Clear();
            m_lbSwUpdates.IsEnabled = false;
            m_btnIgnore.IsEnabled = false;
            // Runs after the list is emptied, so no item is selected and the disabled Install
            // button is chosen.
            ConfigureInstallButtons();
            m_pbDownload.Value = 0;
            m_lblDownloadProgress.IsEnabled = false;
            DisplaySwUpdateDetails(null);
            tsTracer.TraceInformation("[ResetUI] <==");
        }

        /// <summary>
        /// Keeps exactly one of Cancel, Install and Install All visible; the three branches below
        /// pick which one, and the loop collapses the other two.
        /// </summary>
        private void ConfigureInstallButtons()
        {
            tsTracer.TraceInformation("[ConfigureInstallButtons] ==>");
            
            SwUpdate swuSelected = GetSelectedSwUpdate();
            var btnAll = new LinkedList<Button>();
            btnAll.AddLast(m_btnCancel);
            btnAll.AddLast(m_btnInstall);
            btnAll.AddLast(m_btnInstallAll);
            Button btn2Display;
            bool bCanInstall = false;
            // Counts the items in the list, not the selected ones; with one item or none, Install
            // All makes no sense.
            bool bMoreThanOne = m_lbSwUpdates.Items.Count > 1;

            // A running download or install takes priority over the selection, so Cancel is shown
            // even when an item is selected.
            if (m_pdDownloader != null ||
                    (m_piInstaller != null && m_piInstaller.InstallInProgress))
            {
                 // Download or install of some updates is in progress.
                 btn2Display = m_btnCancel;
            }
            else if (swuSelected != null)
            {
                 // Display either the Install All or Install button.

                if (! bMoreThanOne)
                    m_cbInstallAll.IsChecked = false;
                
                bool bInstallAll = m_cbInstallAll.IsChecked ?? false;
                
                // Example: three updates, one selected and the box checked gives Install All; the
                // same with the box cleared gives Install.
                btn2Display = bInstallAll ? m_btnInstallAll : m_btnInstall;

                btn2Display.IsEnabled = true;

                bCanInstall = true;
            }
            else
            {
                 // Display the disabled Install button.

                btn2Display = m_btnInstall;
                btn2Display.IsEnabled = false;
            }

            foreach (Button btn in btnAll)
            {
                if (btn == btn2Display)
                    btn.Visibility = Visibility.Visible;
                else
                    btn.Visibility = Visibility.Collapsed;
            }

            // The check box is usable only in the selection branch and only with two or more
            // updates; while Cancel is shown it is disabled.
            m_cbInstallAll.IsEnabled = bCanInstall && bMoreThanOne;

            tsTracer.TraceInformation("[ConfigureInstallButtons] <==");
        }

        /// <summary>
        /// Rebuilds the list from the plugin's update collection: it resets the page, keeps only
        /// updates whose dependencies are met and that are not ignored, and selects the first one.
        /// If nothing passes the filter, the page stays in the empty state that ResetUI set.
        /// </summary>
        public void UpdateUI(Dictionary<String, SwUpdate>.ValueCollection vcSwUpdates)
        {
            tsTracer.TraceInformation("[UpdateUI] ==>");

            ResetUI();

            bool bEmptyUpdateList = false;
            // The filter creates a new collection on each call, so the list never shares an
            // ObservableCollection with the plugin; RemoveSwUpdate and Ignore_Click later edit
            // this copy in place.
            var those = new ObservableCollection<SwUpdate>(
                from SwUpdate c in vcSwUpdates where c.DependenciesMet && !c.Ignore select c);

            bEmptyUpdateList = (those == null || those.Count == 0);
            if (! bEmptyUpdateList)
            {
                // Keep track of how many new updates are on the server, and tell the
                //  plugin manager about it every now and then.

                if (m_piSwUpdates != null)
                {
                    // Only updates that passed the filter are reported to the plugin for tracking.
                    foreach (SwUpdate c in those)
                    {
                        m_piSwUpdates.TrackNewSwUpdates(c);
                    }
                }

                // Same order as in ResetUI: ItemsSource must be null before Items.Clear can run.
                m_lbSwUpdates.ItemsSource = null;  // Refresh the list...
                m_lbSwUpdates.Items.Clear();

                m_lbSwUpdates.ItemsSource = those;
                m_lbSwUpdates.IsEnabled = true;

                m_lbSwUpdates.Visibility = Visibility.Visible;
                m_EmptyList.Visibility = Visibility.Hidden;

                // Works only because the list was enabled just above; SelectFirstItem does nothing
                // while the list is disabled.
                SelectFirstItem();
            }

            tsTracer.TraceInformation("[UpdateUI] <==");
        }

        /// <summary>
        /// UpdateUI resets the selection to the first item, so the selected update is read first
        /// and selected again afterwards. It can be found again only if the same object is still in
        /// the rebuilt list.
        /// </summary>
        private void UpdateUIPreserveSelection(Dictionary<String, SwUpdate>.ValueCollection vcSwUpdates)
        {
            tsTracer.TraceInformation("[UpdateUIPreserveSelection] ==>");

            SwUpdate swuSelected = GetSelectedSwUpdate();
            UpdateUI(vcSwUpdates);
            if (swuSelected != null)
            {
                SelectSwUpdate(swuSelected);
            }

            tsTracer.TraceInformation("[UpdateUIPreserveSelection] <==");
        }

        private void AddSwUpdate(SwUpdate swu)
        {
            tsTracer.TraceInformation("[AddSwUpdate] ==> swu [{0}]", swu);
            // The whole list is rebuilt from the plugin rather than inserting one item, so the
            // filter and sorting of UpdateUI still apply to the re-added update.
            UpdateUI(m_piSwUpdates.SwUpdatesList);

            m_lbSwUpdates.SelectedItem = swu; 
            // Focus is posted, not called directly, so the new selection's item container exists
            // before keyboard focus is moved.
            Dispatcher.BeginInvoke(new Action(SetListboxFocus) );
            
            tsTracer.TraceInformation("[AddSwUpdate] <==");
        }

        private void RemoveSwUpdate(SwUpdate swu)
        {
            tsTracer.TraceInformation("[RemoveSwUpdate] ==> alt [{0}]", swu);
            // The cast holds because UpdateUI always sets an ObservableCollection<SwUpdate> as the
            // source; removing from it updates the list box directly.
            if (m_lbSwUpdates.ItemsSource != null && m_lbSwUpdates.HasItems)
            {
                var those = (ObservableCollection<SwUpdate>) m_lbSwUpdates.ItemsSource;
                those.Remove(swu);
            }

            // When the last item is removed, the page falls back to its empty state with the
            // placeholder shown.
            if (m_lbSwUpdates.Items.Count == 0)
            {
                ResetUI();
            }

            tsTracer.TraceInformation("[RemoveSwUpdate] <==");
        }

        /// <summary>
        /// Turns a size in bytes into the download-size label in kilobytes, or an empty string when
        /// the size is unknown. Whole kilobytes are shown unless the value is below 0.995 KB: 2048
        /// bytes gives 2.0 and prints "2", 512 bytes gives 0.5 and prints "0.50", and 1019 bytes
        /// gives about 0.9951, which fails the test and prints "1".
        /// </summary>
        private string FormatPackageSizeForUI(uint? nPackageSize)
        {
            string sValue = "";
            if (nPackageSize != null)
            {
                double fDL_Kbytes = nPackageSize.Value  / 1024.0;
                uint    nPrec     = 0;
                // Below 0.995 the N0 format would round down to "0", so two decimals are used; at
                // 0.995 and above, N2 would already print "1.00".
                if (fDL_Kbytes < 0.995) nPrec = 2;
                string sFmt = "N" + nPrec.ToString();
                sValue = Properties.Resources.DownloadSizeLbl + " " 
                         + fDL_Kbytes.ToString(sFmt);
            }

            return sValue;
        }

        //  This handles the most common case where the description is HTML.
       
       private string FormatPackageDesc(string htmldesc)
       {
           // A null or empty description still gets a complete, empty styled page, so the browser
           // is never given an empty string.
           if (String.IsNullOrEmpty(htmldesc))
           {
               return ("<html><body style=\"background-color:#D2DCF0\"; scroll=\"no\"></body></html>");
           }

           // Anything else is taken as an HTML fragment: a UTF-8 content-type meta tag and a style
           // block for the body and scrollbars are put in front of it, and the fragment itself is
           // appended unchanged.
           return 
                "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\" />" +
                "<style type=\"text/css\">" +
                "body {\r\n" +
                "background-color:#E1E9F5;\r\n" +
                "scrollbar-base-color:#E1E9F5;\r\n" +
                "scrollbar-track-color:#E1E9F5;\r\n" +
                "scrollbar-face-color:#4A5477;\r\n" +
                "scrollbar-shadow-color:#E1E9F5;\r\n" +
                "scrollbar-darkshadow-color:#E1E9F5;\r\n" +
                "scrollbar-highlight-color:#E1E9F5;\r\n" +
                "scrollbar-3dlight-color:#E1E9F5;\r\n" +
                "scrollbar-arrow-color:#E1E9F5;\r\n" +
                "}" +
                "</style>" +
                htmldesc;
        }

        /// <summary>
        /// Fills the details pane for one update, or clears it for null. Either way it records the
        /// browser's final visibility for Refresh to use.
        /// </summary>
        private void DisplaySwUpdateDetails(SwUpdate swu)
        {
            tsTracer.TraceEvent(TraceEventType.Verbose, 0, "[DisplaySwUpdateDetails] ==> swu [{0}]", swu);
            if (swu == null)
            {
                m_lblSwUpdateTitle.Text = Properties.Resources.NoSwUpdateSelectedMsg;
                m_lblVersion.Text = "";
                m_lblCategory.Text = "";
                m_lblReleased.Text = "";
                m_lblDownloadSize.Text = "";

                // Source is cleared before navigating to the blank page so no earlier description
                // stays loaded behind the hidden browser.
                m_wbDetails.Source = null;
                m_wbDetails.NavigateToString(FormatPackageDesc(null));
                m_wbDetails.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                tsTracer.TraceInformation("Marking update [{0}] as viewed.", swu.Name);
                // Showing the details has the side effect of marking the update as viewed on the
                // shared SwUpdate object.
                swu.Viewed = true;  // Mark it as seen by the user...
                m_lblSwUpdateTitle.Text = swu.Name;
                m_lblVersion.Text = Properties.Resources.VersionLbl + " " + swu.Version;
                m_lblCategory.Text = swu.Critical ? Properties.Resources.CriticalSwUpdate : "";

                string sValue;
                // The release date is optional; without one the label is blank instead of showing
                // an empty date.
                sValue = swu.Posted != null ? (Properties.Resources.ReleasedLbl + " " + swu.Posted.Value.ToShortDateString()) : "";
                m_lblReleased.Text = sValue;

                sValue = FormatPackageSizeForUI(swu.PackageSize);
                m_lblDownloadSize.Text = sValue;

                // The browser is made visible before navigating, the reverse of the null branch,
                // which hides it after navigating.
                m_wbDetails.Visibility = System.Windows.Visibility.Visible;

                m_wbDetails.NavigateToString(FormatPackageDesc(swu.HtmlDesc));
            }

            // Saved on both paths so a later minimize and restore in Refresh brings back exactly
            // this state.
            m_wbLastVisibilityState = m_wbDetails.Visibility;
            
            tsTracer.TraceEvent(TraceEventType.Verbose, 0, "[DisplaySwUpdateDetails] <==");
        }

        internal uint GetActiveSwUpdateCount()
        {
            tsTracer.TraceInformation("[GetActiveSwUpdateCount] ==>");

            // The count comes from the list box, so ignored updates and updates with unmet
            // dependencies, which UpdateUI filtered out, are never counted.
            uint nActiveSwUpdateCount = (uint) m_lbSwUpdates.Items.Count;
            
            // Sometimes there are no updates, and we see the string
            // Properties.Resources.NoneAvailable displayed in the list. But the number
            // of items is still 1 (in debug it is 2), so we compensate for this here.

            if (nActiveSwUpdateCount == 1)
            {
                // Example: one string item, or one SwUpdate whose DataId is null, gives 0; one
                // real update gives 1; two items of any kind are counted as 2.
                Object oItem = m_lbSwUpdates.Items[0];
                if (oItem is String)
                {
                    nActiveSwUpdateCount = 0;
                }
                else if (oItem is SwUpdate && ((SwUpdate)oItem).DataId == null)
                {
                    nActiveSwUpdateCount = 0;
                }
            }

            tsTracer.TraceInformation("[GetActiveSwUpdateCount] <== nActiveSwUpdateCount [{0}]", nActiveSwUpdateCount);
            return nActiveSwUpdateCount;
        }

        public void SelectFirstItem()
        {
            tsTracer.TraceInformation("[SelectFirstItem] ==>");
            // A disabled list means it is empty or an install is running, and the selection is
            // left unchanged in that case.
            if (m_lbSwUpdates.IsEnabled)
            {
                try
                {
                    // Setting the index raises SwUpdates_SelectedIndexChanged, which updates the
                    // buttons and the details pane.
                    m_lbSwUpdates.SelectedIndex = 0;
                    Dispatcher.BeginInvoke(new Action(SetListboxFocus));
                }
                catch (Exception eX)
                {
                    tsTracer.TraceEvent(TraceEventType.Warning, 0, "[a] " + eX.Message);
                }
            }

            tsTracer.TraceInformation("[SelectFirstItem] <== SelectedIndex [{0}]", m_lbSwUpdates.SelectedIndex);
        }

        /// <summary>
        /// Returns the updates in list order. If an item is not a SwUpdate, the cast throws and the
        /// loop stops, leaving only the items found before it in the list.
        /// </summary>
        public List<SwUpdate> GetAllSwUpdates()
        {
            tsTracer.TraceInformation("[GetAllSwUpdates] ==>");
            List<SwUpdate> listSwUpdates = new List<SwUpdate>();
            try
            {
                SwUpdate swu;
                foreach (Object o in m_lbSwUpdates.Items)
                {
                    swu = (SwUpdate)o;
                    tsTracer.TraceInformation("Found software update [{0}]", swu.Name);
                    listSwUpdates.Add(swu);
                }
            }
            catch (Exception eX)
            {
                tsTracer.TraceEvent(TraceEventType.Warning, 0, "{0}", eX.Message);
            }
            tsTracer.TraceInformation("[GetAllSwUpdates] <== listSwUpdates [{0}]", listSwUpdates);
            return listSwUpdates;
        }

        public SwUpdate GetSelectedSwUpdate()
        {
            tsTracer.TraceInformation("[GetSelectedSwUpdate] ==>");
            SwUpdate swu = null;
            try
            {
                // No selection returns null without logging a warning; a failed cast is logged and
                // also gives null.
                if (m_lbSwUpdates.SelectedIndex < 0) return null;
                swu = (SwUpdate)m_lbSwUpdates.Items[m_lbSwUpdates.SelectedIndex];
                tsTracer.TraceInformation("software update [{0}]", swu.Name);
            }
            catch (Exception eX)
            {
                tsTracer.TraceEvent(TraceEventType.Warning, 0, "{0}", eX.Message);
            }
            tsTracer.TraceInformation("[GetSelectedSwUpdate] <== software update [{0}]", swu);
            return swu;
        }

        public void SelectSwUpdate(SwUpdate swu)
        {
            // The argument is dereferenced for logging, so passing null throws here.
            tsTracer.TraceInformation("[SelectSwUpdate] ==> swu [{0}]", swu.Name);
            // Selecting by reference; SetListboxFocus then scrolls the item into view and focuses
            // it once the dispatcher is free.
            m_lbSwUpdates.SelectedItem = swu;
            Dispatcher.BeginInvoke(new Action(SetListboxFocus));
         
            tsTracer.TraceInformation("[SelectSwUpdate] <==");
        }

        /// <summary>
        /// Starts a background transfer for the given updates. Any failure, including no network
        /// connection, goes through DownloadComplete with the message and a message box, so the UI
        /// is always re-enabled and the page never keeps a half-built downloader.
        /// </summary>
        private void InitiateDownload(List<SwUpdate> listSwUpdates)
        {
            tsTracer.TraceInformation("[InitiateDownload] ==> listSwUpdates [{0}]", listSwUpdates);
            try
            {
                Util.InternetConnectionState nFlags;
                // Checked first so the user gets a clear "no network" message instead of a later
                // transfer error.
                if (!Util.GetInetConnected(out nFlags))
                {
                    throw new Exception(Properties.Resources.NoNetworkConnectionMsg);
                }

                // Assigned before the calls that can fail; DownloadComplete in the catch releases
                // it and clears the field again.
                m_pdDownloader = new PackageDownloader(listSwUpdates, this);
                
                m_pdDownloader.Init();

                m_pdDownloader.Optimize();
                // The job id is saved on the plugin; RejoinDownload later takes it to attach to
                // the same job, and DownloadComplete clears it to "".
                m_piSwUpdates.BitsJobGuid = m_pdDownloader.BeginDownload(m_piSwUpdates.DownloadTimeout);
                // The list and buttons are disabled while the download runs, and the progress bar
                // is enabled.
                UpdateUIForInstall(false, true);
            }
            catch (Exception eX)
            {
                string sMsg = eX.Message;
                DownloadComplete(listSwUpdates, sMsg, true);
            }
            tsTracer.TraceInformation("[InitiateDownload] <==");
        }

        /// <summary>
        /// Ends a download, successful or not. sErrorMsg has three meanings: null means success and
        /// sets the bar to 100; an empty string means a silent failure, such as a cancel, with the
        /// bar set to 0 and no message; anything else is truncated, put into the failure text and
        /// shown. Afterwards the downloader is released, the job id cleared, the UI enabled again
        /// and the list rebuilt with the selection kept.
        /// </summary>
        public void DownloadComplete(List<SwUpdate> listSwUpdates, String sErrorMsg, bool bShowMsgBox)
        {
            tsTracer.TraceInformation("[DownloadComplete] ==> listSwUpdates [{0}] sErrorMsg [{1}] bShowMsgBox [{2}]", listSwUpdates, sErrorMsg, bShowMsgBox);

            foreach (SwUpdate swu in listSwUpdates)
            {
                // Downloaded is set from whether the file actually exists on disk, not from
                // sErrorMsg, so a partly failed multi-update download still flags the files that
                // did arrive. The third element of the returned path info is the path the file was
                // saved to.
                var asFilePathInfo = SwUpdatesPlugin.GetPackageFilePath(swu);
                string sPackageDownloadedTo = asFilePathInfo[2];
                swu.Downloaded = File.Exists(sPackageDownloadedTo);
            }

            string sMsgBoxMsg = null;
            if (sErrorMsg != null)
            {
                m_pbDownload.Value = 0;
                if (sErrorMsg.Length > 0)
                {
                    // Truncation to N_MAX_ERROR_LENGTH keeps a long system message from
                    // overflowing the message box.
                    sErrorMsg = Util.Truncate(sErrorMsg, SwUpdatesPlugin.N_MAX_ERROR_LENGTH);  // Don't want a long system message to overflow the message box...
                    sMsgBoxMsg = String.Format(Properties.Resources.DownloadFailedMsg, sErrorMsg);

                    m_piSwUpdates.DisplayMessage(Properties.Resources.PluginCaption, sMsgBoxMsg,
                        SeverityLevel.Error, bShowMsgBox);
                }
            }
            else
            {
                 m_pbDownload.Value = 100;
            }

            if (m_pdDownloader != null)
            {
                m_pdDownloader.Release();
                m_pdDownloader = null;
            }

            // Cleared so a later start does not try to attach to this finished job again.
            m_piSwUpdates.BitsJobGuid = "";
            UpdateUIForInstall(true, false);

            // Runs last, after the UI is enabled again, because UpdateUI only selects the first
            // item while the list is enabled.
            UpdateUIPreserveSelection(m_piSwUpdates.SwUpdatesList);

            tsTracer.TraceInformation("[DownloadComplete] <==");
        }

        /// <summary>
        /// Applies a transfer job's state to the page. Active states update the progress bar; a
        /// finished transfer is completed and moves straight to installing; a suspended job is
        /// resumed; an errored job is resumed when attaching through a known job id and otherwise
        /// cancelled and reported; cancelled and acknowledged jobs end the download quietly. When a
        /// job id was given and the job is still alive, the page builds a downloader bound to it
        /// again.
        /// </summary>
        internal void ProcessJobStatus(BitsJob job, List<SwUpdate> listSwUpdates, string sBitsJobGuid)
        {
            tsTracer.TraceInformation("[ProcessJobStatus] ==> job [{0}] listSwUpdates [{1}] sBitsJobGuid [{2}]", 
                job.ToString(), listSwUpdates.ToString(), sBitsJobGuid == null ? "(null)" : sBitsJobGuid);
            bool bRejoiningJob = false;

            BG_JOB_STATE nJobState;

            nJobState = job.GetState();
            tsTracer.TraceInformation("BITS job state [{0}]", nJobState.ToString());
            if (nJobState == BG_JOB_STATE.BG_JOB_STATE_CONNECTING ||
                     nJobState == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING ||
                     nJobState == BG_JOB_STATE.BG_JOB_STATE_QUEUED ||
                     nJobState == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR)  // Still active...
            {
                // A non-null job id marks a call from RejoinDownload; a job that is still running
                // then needs a downloader created again for this page.
                bRejoiningJob = sBitsJobGuid != null;
                BG_JOB_PROGRESS Progress = job.GetProgress();
                tsTracer.TraceInformation("BytesTransferred [{0}] BytesTotal [{1}]",
                                Progress.BytesTransferred, Progress.BytesTotal);

                // The progress bar is set to the job's percent complete on each status call.
                m_pbDownload.Value = job.ComputePercentComplete();
            }
            else if (nJobState == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
            {
                job.Complete();
                // DownloadComplete runs before the install starts, so the download flag is
                // cleared, Cancel is no longer forced and the list with its selection is restored;
                // InitiateInstallAfterDownload then reads that selection and the Install All box.
                DownloadComplete(listSwUpdates, null, false);

                InitiateInstallAfterDownload();
            }
            else if (nJobState == BG_JOB_STATE.BG_JOB_STATE_SUSPENDED)
            {
                job.Resume();
                bRejoiningJob = sBitsJobGuid != null;
            }
            else if (nJobState == BG_JOB_STATE.BG_JOB_STATE_ERROR)
            {
                // When attaching to an existing job, a job in error gets one more try with Resume;
                // for a job this page just started, the error is final.
                if (sBitsJobGuid != null)
                {
                    job.Resume();
                    bRejoiningJob = true;
                }
                else
                {
                    string sMsg = job.GetErrorMsg();
                    job.Cancel();
                    DownloadComplete(listSwUpdates, sMsg, false);
                }
            }
            else if (nJobState == BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
            {
                // An empty message ends the download with the bar at 0 and no message box.
                DownloadComplete(listSwUpdates, "", false);
            }
            else if (nJobState == BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED)
            {
                tsTracer.TraceInformation("m_pdDownloader [{0}]", m_pdDownloader);
                // An acknowledged job is acted on only if this page still has a downloader for it;
                // otherwise DownloadComplete has already run for it.
                if (m_pdDownloader != null)
                {
                    DownloadComplete(listSwUpdates, "", false);
                }
            }

            tsTracer.TraceInformation("bRejoiningJob [{0}]", bRejoiningJob);
            if (bRejoiningJob)
            {
                RecreatePackageDownloader(listSwUpdates, sBitsJobGuid);
                UpdateUIForInstall(false, true);
            }
            tsTracer.TraceInformation("[ProcessJobStatus] <==");
        }

        /// <summary>
        /// Picks what to install from the current UI state: every listed update when Install All is
        /// checked, otherwise only the selected one. Exceptions are logged and not shown.
        /// </summary>
        private void InitiateInstallAfterDownload()
        {
            tsTracer.TraceInformation("[InitiateInstallAfterDownload] ==>");
            try
            {
                List<SwUpdate> listSwUpdates = null;

                bool bInstallAll = m_cbInstallAll.IsChecked ?? false;
                tsTracer.TraceInformation("bInstallAll [{0}]", bInstallAll);

                if (bInstallAll)
                {
                    listSwUpdates = GetAllSwUpdates();
                }
                else
                {
                    listSwUpdates = new List<SwUpdate>(1);
                    // When nothing is selected, the list holds a single null entry.
                    listSwUpdates.Add(GetSelectedSwUpdate());
                }

                InitiateInstall(listSwUpdates);
            }
            catch (Exception eX)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "Exception! [{0}]", eX.ToString());
            }

            tsTracer.TraceInformation("[InitiateInstallAfterDownload] <==");
        }

        /// <summary>
        /// Builds a new downloader for an existing transfer job instead of starting a new one, and
        /// stores the job id on the plugin again so a later rejoin finds it.
        /// </summary>
        private void RecreatePackageDownloader(List<SwUpdate> listSwUpdates, String sBitsJobGuid)
        {
            tsTracer.TraceInformation("[RecreatePackageDownloader] ==> sBitsJobGuid [{0}]", sBitsJobGuid);
            m_pdDownloader = new PackageDownloader(listSwUpdates, this);
            
            m_pdDownloader.Init();
            m_pdDownloader.RejoinDownload(sBitsJobGuid);

            m_piSwUpdates.BitsJobGuid = sBitsJobGuid;
            tsTracer.TraceInformation("[RecreatePackageDownloader] <==");
        }

        /// <summary>
        /// Attaches to a transfer job that an earlier session left behind, given its id. The job
        /// description holds the update ids separated by whitespace; each id is looked up on the
        /// plugin, the first update is selected, and the job state is handled by ProcessJobStatus.
        /// It returns true only when a job was found and handled without throwing.
        /// </summary>
        public bool RejoinDownload(String sBitsJobGuid)
        {
            tsTracer.TraceInformation("[RejoinDownload] ==> sBitsJobGuid [{0}]", sBitsJobGuid);
            BitsManager bits = new BitsManager();
            bool bCancelJobOnError = true;
            bool bDownloadInProgress = false;

            try
            {
                BitsJob job = bits.BindToJob(sBitsJobGuid);
                if (job != null)
                {
                    var jobdescr = job.GetDescription();
                    // Split with no arguments splits on whitespace. For example, a description "A
                    // B" gives two ids and therefore a two-update list.
                    var jobids = jobdescr.Split();
                    List<SwUpdate> listSwUpdates = new List<SwUpdate>(jobids.Length);
                    foreach (var id in jobids)
                    {
                        var swu = m_piSwUpdates.GetUpdateFromID(id);
                        listSwUpdates.Add(swu);
                    }

                    // The flag passed to CancelJob on failure is true for a job with one update
                    // and false for a job with two or more.
                    bCancelJobOnError = listSwUpdates.Count < 2;
                    SelectSwUpdate(listSwUpdates[0]);

                    ProcessJobStatus(job, listSwUpdates, sBitsJobGuid);
                    bDownloadInProgress = true;
                }
            }
            catch (Exception eX)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "[RejoinDownload] exception! [{0}]", eX.Message);
                tsTracer.TraceEvent(TraceEventType.Error, 0, "[RejoinDownload] cancelling the BITS job.");

                bits.CancelJob(bCancelJobOnError);
            }
            finally
            {
                // Release runs in every case, whether the job was handled, not found or failed.
                bits.Release(false);
            }

            tsTracer.TraceInformation("[RejoinDownload] <== bDownloadInProgress [{0}]", bDownloadInProgress);
            return bDownloadInProgress;
        }

        /// <summary>
        /// Hands the list to a new PackageInstaller. A PluginException carrying ReturnCode.Success
        /// is shown as information instead of an error; any other failure is shown as an error.
        /// </summary>
        private void InitiateInstall(List<SwUpdate> listSwUpdates)
        {
            tsTracer.TraceInformation("[InitiateInstall] ==> listSwUpdates [{0}]", listSwUpdates);
            try
            {
                m_piInstaller = new PackageInstaller(listSwUpdates, this, m_piSwUpdates);
                m_piInstaller.InitiateInstall();
            }
            catch (PluginException ePX)
            {
                m_piSwUpdates.DisplayMessage(Properties.Resources.PluginCaption, ePX.Message,
                                ePX.Code == ReturnCode.Success ?
                                    SeverityLevel.Info : SeverityLevel.Error);
            }
            catch (Exception eX)
            {
                m_piSwUpdates.DisplayMessage(Properties.Resources.PluginCaption, eX.Message, SeverityLevel.Error);
            }

            tsTracer.TraceInformation("[InitiateDownload] <==");
        }

        /// <summary>
        /// Continues an interrupted install from nUpdateIndex in the list. When the container
        /// window is not visible, a notice is shown first so the user knows an install is running.
        /// </summary>
        public void RejoinInstall(List<SwUpdate> listSwUpdates, int nUpdateIndex)
        {
            tsTracer.TraceInformation("[RejoinInstall] ==> listSwUpdates [{0}] nUpdateIndex [{1}]", listSwUpdates, nUpdateIndex);

            if (!m_picContainerApp.Visible())
            {
                m_piSwUpdates.DisplayMessage(Properties.Resources.PluginCaption, Properties.Resources.CheckInstallProgress,
                    SeverityLevel.Info, false);
            }

            m_piInstaller = new PackageInstaller(listSwUpdates, this, m_piSwUpdates);
            // Replaces any earlier installer, so Cancel_Click and InstallComplete act on this one
            // from now on.
            m_piInstaller.ContinueInstall(nUpdateIndex);

            tsTracer.TraceInformation("[RejoinInstall] <==");
        }

        /// <summary>
        /// Switches the page between its idle state and its busy state during a download or
        /// install. bEnable controls the list, the Settings link, Ignore and the container's
        /// check-for-updates command; bDownloadInProgress only controls the progress bar and its
        /// label.
        /// </summary>
        public void UpdateUIForInstall(bool bEnable, bool bDownloadInProgress)
        {
            tsTracer.TraceInformation("[UpdateUIForInstall] ==> bEnable [{0}] bDownloadInProgress [{1}]", bEnable, bDownloadInProgress);

            m_lbSwUpdates.IsEnabled = bEnable;
            m_lblSettings.IsEnabled = bEnable;
            // Ignore needs both an enabled page and a selected item.
            m_btnIgnore.IsEnabled = bEnable && GetSelectedSwUpdate() != null;

            if (bEnable)
            {
                // The page is only ever enabled here, never disabled.
                IsEnabled = true;
            }

            // Called after the enabled flags are set so the visible install button matches the
            // current downloader and installer state.
            ConfigureInstallButtons();

            m_picContainerApp.EnableCheckForUpdates(m_piSwUpdates, bEnable);

            m_lblDownloadProgress.IsEnabled = bDownloadInProgress;
            m_pbDownload.IsEnabled = bDownloadInProgress;
            tsTracer.TraceInformation("[UpdateUIForInstall] <==");
        }

        /// <summary>
        /// Clears the Install All box from outside the page and shows the single Install button
        /// again.
        /// </summary>
        public void DisableInstallAll()
        {
            tsTracer.TraceInformation("[DisableInstallAll] ==>");
            m_cbInstallAll.IsChecked = false;
            ConfigureInstallButtons();
            tsTracer.TraceInformation("[DisableInstallAll] <==");
        }

        /// <summary>
        /// Ends an install: the list is rebuilt first so installed updates drop out, then, unless
        /// the user cancelled, the results are checked and any failure is reported. The installer
        /// is reset in every case.
        /// </summary>
        public void InstallComplete(bool bCancelled)
        {
            tsTracer.TraceInformation("[InstallComplete] ==> bCancelled [{0}]", bCancelled);
            UpdateUI(m_piSwUpdates.SwUpdatesList);

            if (!bCancelled)
            {
                if (m_piSwUpdates.ManualInstallRequired)
                {
                    m_piSwUpdates.DisplayMessage(Properties.Resources.PluginCaption, Properties.Resources.InstallUpdatesIndividually,
                        SeverityLevel.Info);
                }
 
                // If the installer says there were no errors, verify the installation directly.
                // This is important because some installers may fail to report some errors.

                if (!m_piInstaller.VerifyInstallations())
                {
                    string sMsgCaption = Properties.Resources.PluginCaption;
                    if (m_picContainerApp.Visible())
                    {
                        // When the window is visible, one combined warning is shown; otherwise the
                        // failure and reboot notices go out as two separate messages.
                        string sMsgText = Properties.Resources.InstallFailure + "\n" + Properties.Resources.PleaseReboot;
                        m_piSwUpdates.DisplayMessage(sMsgCaption, sMsgText, SeverityLevel.Warning);
                    }
                    else
                    {
                        m_piSwUpdates.DisplayMessage(sMsgCaption, Properties.Resources.InstallFailure, SeverityLevel.Warning);
                        m_piSwUpdates.DisplayMessage(sMsgCaption, Properties.Resources.PleaseReboot, SeverityLevel.Warning);
                    }
                }
            }

            m_piSwUpdates.ResetInstaller();

            tsTracer.TraceInformation("[InstallComplete] <==");
        }

        /// <summary>
        /// Scrolls the selected update into view and gives it keyboard focus. Callers post it
        /// through the dispatcher so it runs after the selection and layout are finished.
        /// </summary>
        public void SetListboxFocus()
        {
            try
            {
                var lbox = m_lbSwUpdates;

                var nSelected = lbox.SelectedIndex;
                var swuSelected = lbox.SelectedItem;

                 // With no selection there is nothing to focus and the call returns.
                 if (nSelected < 0 || swuSelected == null) return;

                lbox.ScrollIntoView(swuSelected);
                lbox.Focus();

                // ContainerFromIndex returns null when the row has no generated container yet, so
                // keyboard focus then stays on the list box itself.
                var lbi = (ListBoxItem)(lbox.ItemContainerGenerator.ContainerFromIndex(nSelected));

                if (lbi != null)
                    Keyboard.Focus(lbi);
            }
            catch (Exception)
            {
                // Reentrancies get the better of us sometimes.
            }
        }

        /// <summary>
        /// Applies plugin change notifications to the list. Events raised by this page are skipped;
        /// Ignore_Click passes this page to IgnoreSwUpdate and removes the item itself. An unknown
        /// change type throws NotSupportedException.
        /// </summary>
        private void SwUpdatesChangedHandler(object oSender, SwUpdatesChangedEventArgs args)
        {
            tsTracer.TraceInformation("[SwUpdatesChangedHandler] ==>");
            if (oSender != this)
            {
                switch (args.Change)
                {
                    case SwUpdatesChangedEventArgs.ChangeType.N_UPDATE_IGNORED:
                        RemoveSwUpdate(args.SwUpdate);
                        break;

                    case SwUpdatesChangedEventArgs.ChangeType.N_UPDATE_UNIGNORED:
                        AddSwUpdate(args.SwUpdate);
                        break;

                    case SwUpdatesChangedEventArgs.ChangeType.N_SERVER_REFRESH:
                        UpdateUI(m_piSwUpdates.SwUpdatesList);
                        break;

                    case SwUpdatesChangedEventArgs.ChangeType.N_UPDATES_MODIFIED:
                        // A modification keeps the user's selection; a server refresh resets to
                        // the first item.
                        UpdateUIPreserveSelection(m_piSwUpdates.SwUpdatesList);
                        break;

                    default:
                        throw new NotSupportedException("Unrecognized SwUpdatesChangedEventArgs.ChangeType! ");
                }
            }
            tsTracer.TraceInformation("[SwUpdatesChangedHandler] <==");
        }


        private void NotificationLevelChangedHandler(object oSender)
        {
        }

        /// <summary>
        /// Keeps the details browser on the description page. Navigations without a Uri, or to
        /// about:blank, go ahead; every other navigation is cancelled, and http, https and mailto
        /// links are opened by the shell instead. Any failure to launch is shown in a message box.
        /// </summary>
        private void Details_Navigating(object sender, NavigatingCancelEventArgs args)
        {
            tsTracer.TraceInformation("[Details_Navigating] ==>");

            if (args == null || null == args.Uri)
            {
                return;
            }

            string sURL = args.Uri.ToString();
            tsTracer.TraceInformation("URL [{0}]", sURL);

            if (sURL != "about:blank")
            {
                args.Cancel = true;

                try
                {
                    if (IsExternalLink(args.Uri))
                    {
                        // UseShellExecute hands the absolute URI to the default handler for its
                        // scheme.
                        var psi = new ProcessStartInfo() { UseShellExecute = true, FileName = args.Uri.AbsoluteUri };
                        Process.Start(psi);
                    }
                    else
                    {
                        tsTracer.TraceEvent(TraceEventType.Warning, 0, "Link not opened, unsupported scheme [{0}]", sURL);
                    }
                }
                catch (Exception es)
                {
                    global::PluginLib.MessageBox.Show(es.Message, Properties.Resources.PluginCaption,
                        MessageBoxButton.OK, MessageBoxImage.Error, null, true);
                }
            }
            tsTracer.TraceInformation("[Details_Navigating] <==");
        }

        /// <summary>
        /// Accepts only absolute URIs with the http, https or mailto scheme, compared without
        /// regard to case; relative URIs and other schemes return false.
        /// </summary>
        private static bool IsExternalLink(Uri uri)
        {
            if (!uri.IsAbsoluteUri) return false;
            string sScheme = uri.Scheme;
            return String.Equals(sScheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(sScheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals(sScheme, Uri.UriSchemeMailto, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs each time the selection changes, including selections made in code by
        /// SelectFirstItem, SelectSwUpdate and Ignore_Click.
        /// </summary>
        private void SwUpdates_SelectedIndexChanged(object sender, SelectionChangedEventArgs e)
        {
            tsTracer.TraceEvent(TraceEventType.Verbose, 0, "[SwUpdates_SelectedIndexChanged] ==>");
            ListBox lbox = (ListBox)sender;
            bool bIsSelected = lbox.SelectedIndex > -1;

            // Ignoring is blocked during a download so the updates being downloaded stay in the
            // list.
            m_btnIgnore.IsEnabled = bIsSelected && m_pdDownloader == null;

            ConfigureInstallButtons();

            if (m_pdDownloader == null)
            {
                // The bar is zeroed only when no download is running, so a running download's
                // progress is not wiped by a change of selection.
                m_pbDownload.Value = 0;
            }
            DisplaySwUpdateDetails(GetSelectedSwUpdate());

            tsTracer.TraceEvent(TraceEventType.Verbose, 0, "[SwUpdates_SelectedIndexChanged] <==");
        }

        private void Settings_LinkClicked(object sender, RoutedEventArgs e)
        {
            tsTracer.TraceInformation("[Settings_LinkClicked] ==>");

            m_picContainerApp.SwitchPlugin(m_piSwUpdates, "SwUpdates.settings");

            tsTracer.TraceInformation("[Settings_LinkClicked] <==");
        }

        /// <summary>
        /// Ignores the selected update and keeps the selection at the same position. Example: with
        /// five updates and index 4 (the last) ignored, four remain and Min(4, 3) selects index 3;
        /// ignoring index 1 leaves index 1, which is now the next update. When the list becomes
        /// empty the page resets.
        /// </summary>
        private void Ignore_Click(object sender, RoutedEventArgs e)
        {
            tsTracer.TraceInformation("[Ignore_Click] ==> ");
            try
            {
                SwUpdate swu = GetSelectedSwUpdate();
                // The index is read before the removal, which shifts every later item up by one.
                int nSelected = m_lbSwUpdates.SelectedIndex;

                tsTracer.TraceInformation("nSelected = [{0}]", nSelected);

                m_piSwUpdates.IgnoreSwUpdate(this, swu, true);      // This will eventually call RemoveSwUpdate to remove the item from the list.

                if (m_lbSwUpdates.ItemsSource != null && m_lbSwUpdates.HasItems)
                {
                     var those = (ObservableCollection<SwUpdate>) m_lbSwUpdates.ItemsSource;
                     those.Remove(swu);
                }
                int cnt = m_lbSwUpdates.Items.Count;
                if (cnt > 0)
                {
                    m_lbSwUpdates.SelectedIndex = Math.Min(nSelected, cnt-1);
                    Dispatcher.BeginInvoke(new Action(SetListboxFocus) );
                }
                else
                {
                    ResetUI();
                }
            }
            catch (Exception eX)
            {
                tsTracer.TraceEvent(TraceEventType.Warning, 0, "{0}", eX);
            }
            tsTracer.TraceInformation("[Ignore_Click] <== ");
        }

        private void InstallAll_Click(object oSender, RoutedEventArgs e)
        {
            tsTracer.TraceInformation("[InstallAll_Click] ==>");

            try
            {
                // Only an administrator can install; the exception is shown through the catch
                // below like any other failure.
                if (!m_bUserIsAdmin)
                {
                    throw new Exception(Properties.Resources.YouMustBeAdminToInstallMsg);
                }

                m_btnCancel.IsEnabled = true;

                // Multi-install asks for confirmation; answering No leaves everything unchanged.
                bool bConfirmed = PluginLib.MessageBox.Show(Properties.Resources.MultiInstallWarningPrompt,
                                            Properties.Resources.PluginCaption, MessageBoxButton.YesNo,
                                            MessageBoxImage.Question, null, true) == MessageBoxResult.Yes;

                if (bConfirmed)
                {
                    var listSwUpdates = GetAllSwUpdates();

                    bool bAllPackagesPresent = true;
                    // A single missing package file sends the whole list to download, not just the
                    // missing ones.
                    foreach (SwUpdate swu in listSwUpdates)
                    {
                        if (!SwUpdatesPlugin.DoesPackageFileExist(swu))  // There is a package file, and it's the same one for which the user has a notification...
                        {
                            bAllPackagesPresent = false;
                            break;
                        }
                    }

                    tsTracer.TraceInformation("bAllPackagesPresent [{0}]", bAllPackagesPresent);
                    if (bAllPackagesPresent)
                    {
                        InitiateInstall(listSwUpdates);
                    }
                    else
                    {
                        InitiateDownload(listSwUpdates);
                    }
                }
            }
            catch (Exception eX)
            {
                m_piSwUpdates.DisplayMessage(Properties.Resources.PluginCaption, eX.Message, SeverityLevel.Error);
            }

            tsTracer.TraceInformation("[InstallAll_Click] <==");
        }

        /// <summary>
        /// Cancel acts on whichever operation is running, and a download takes precedence. A
        /// download is only asked to cancel here; the page is reset later by DownloadComplete. An
        /// install is flagged as cancelled and the plugin's installer reset right away.
        /// </summary>
        private void Cancel_Click(object oSender, RoutedEventArgs e)
        {
            tsTracer.TraceInformation("[Cancel_Click] ==>");
            if (m_pdDownloader != null)
            {
                m_pdDownloader.CancelDownload();
            }
            else if (m_piInstaller != null)
            {
                // Disabled at once so a second click cannot cancel the same install twice.
                m_btnCancel.IsEnabled = false;
                m_piInstaller.CancelledByUser = true;
                m_piSwUpdates.ResetInstaller();
                m_piSwUpdates.DisplayMessage(Properties.Resources.PluginCaption, Properties.Resources.InstallCancelled,
                                SeverityLevel.Info, true);
            }

            tsTracer.TraceInformation("[Cancel_Click] <==");
        }

        /// <summary>
        /// Same flow as InstallAll_Click for the single selected update, without the confirmation
        /// prompt: install at once when its package file exists, otherwise download it first.
        /// </summary>
        private void Install_Click(object oSender, RoutedEventArgs args)
        {
            tsTracer.TraceInformation("[Install_Click] ==>");
            try
            {
                if (!m_bUserIsAdmin)
                {
                    throw new Exception(Properties.Resources.YouMustBeAdminToInstallMsg);
                }

                m_btnCancel.IsEnabled = true;

                var swu = GetSelectedSwUpdate();
                var list = new List<SwUpdate>(1);
                list.Add(swu);

                if (SwUpdatesPlugin.DoesPackageFileExist(swu))  // There is a package file, and it's the same one...
                {
                    InitiateInstall(list);
                }
                else
                {
                    InitiateDownload(list);
                }
            }
            catch (Exception eX)
            {
                m_piSwUpdates.DisplayMessage(Properties.Resources.PluginCaption, eX.Message, SeverityLevel.Error);
            }

            tsTracer.TraceInformation("[Install_Click] <==");
        }

        /// <summary>
        /// Only the visible button changes; the choice between one update and all is read again
        /// when an install actually starts.
        /// </summary>
        private void InstallAllCheck_Click(object sender, RoutedEventArgs e)
        {
            tsTracer.TraceInformation("[InstallAllCheck_Click] ==>");
            ConfigureInstallButtons();
            tsTracer.TraceInformation("[InstallAllCheck_Click] <==");
        }
    }
}
