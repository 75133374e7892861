/*
 * Provides a container plugin whose behaviour turns on a three-state health-data transfer choice:
 * true, false, or null when the user has not answered. Init gates loading on registry and transfer
 * checks. It then loads the stored choice, picks the tab image from it, and builds the single home
 * page and a background worker. Start runs that worker, and its completion handler prompts the
 * user when no choice is stored before telling the container the plugin is ready. Save writes the
 * choice back as 0, 1 or 2, and Stop cancels the worker if it is busy.
 */
using System;
using System.Diagnostics;
using PCHealthInfo.Properties;
using System.ComponentModel;
 
using PluginLib;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using libTMachInfo;

namespace PCHealthInfo
{
    public class PCHealthInfoPlugin : PluginLib.Plugin
    {
        #region Constructors
        /// <summary>
        /// Sets the base plugin's display order, caption and name. The caption depends on IsPCHM,
        /// so the registry is read here, before Init runs.
        /// </summary>
        public PCHealthInfoPlugin()
        {
            tsTracer.TraceInformation("[PCHealthInfoPlugin] ==>");
            m_nDisplayOrder = 300;

            // IsPCHM is true only when the registry display name matches one exact string; any
            // other or missing value selects the alternate caption.
            if(IsPCHM())
            {
                m_sCaption = PCHealthInfo.Properties.Resources.PluginCaption;
            }
            else
            {
                m_sCaption = PCHealthInfo.Properties.Resources.PluginCaption_TPIP;
            }

                m_sName = "pchealthinfo";
            tsTracer.TraceInformation("[PCHealthInfoPlugin] <==");
        }
        #endregion

        #region PluginLib.Plugin Interface
        /// <summary>
        /// Must run before Start, Stop or Save, because it creates the worker those methods use. A
        /// PluginException returns its own code and any other exception returns CriticalError, so
        /// the plain Exception thrown by the first check also ends as CriticalError.
        /// </summary>
        public override uint Init(IPluginContainer picContainerApp)
        {
            tsTracer.TraceInformation("[Init] ==> picContainerApp [{0}]", picContainerApp);

            uint nRC = 0;

            try
            {
                InitStateCheck();

                // Exceptions from the registry read in PCHealthEnabled are not caught there, so
                // they reach the general catch below.
                if (!PCHealthEnabled())
                {
                    throw new Exception("PC Health Monitor is not enabled...aborting init.");
                }

                // Loading must come before SetTabImage, which picks the image from the loaded
                // value.
                LoadPersistData();
                SetTabImage();

                // The machine's transfer flag is read only when no choice is stored. A stored true
                // or false skips it, so a user who has answered keeps loading even when the flag
                // is off.
                if (!m_bHealthDataTransfer.HasValue && !PCHealthTxEnabled())
                {
                    throw new PluginException(ReturnCode.CriticalError, "PC Health Monitor transfer feature is not enabled...aborting init.");
                }

                // The array has N_UI_PAGES slots, and the home page fills slot 0, which the Home
                // property reads back.
                m_apipPages = new PluginLib.PluginPage[N_UI_PAGES];
                m_apipPages[0] = new PCHealthInfo.HomePage(this);

                // Let the base Plugin do its thing.
                nRC = base.Init(picContainerApp);

                // Setup background worker.
                m_bgwPrimaryWorker = new BackgroundWorker();
                // CancelAsync in Stop throws InvalidOperationException unless this is true.
                m_bgwPrimaryWorker.WorkerSupportsCancellation = true;
                m_bgwPrimaryWorker.DoWork += new DoWorkEventHandler(PrimaryWorker);
                // PluginReady is sent from the completed handler, so the container sees the plugin
                // as ready only after a worker run started by Start finishes.
                m_bgwPrimaryWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(PrimaryWorkerCompleted);
            }
            catch (PluginException ex)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", ex);
                // A PluginException is also written to the global Trace listeners as a warning.
                Trace.TraceWarning("{0}", ex);
                nRC = (uint)ex.Code;
            }
            catch (Exception ex)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", ex);
                nRC = (uint)ReturnCode.CriticalError;
            }

            tsTracer.TraceInformation("[Init] <== nRC [{0}]", nRC);
            return nRC;
        }

        /// <summary>
        /// Runs on a thread-pool thread started by RunWorkerAsync in Start; when it returns,
        /// PrimaryWorkerCompleted runs.
        /// </summary>
        void PrimaryWorker(object oSender, DoWorkEventArgs args)
        {
            tsTracer.TraceInformation("[PrimaryWorker] ==>");

            // The background worker... look ma the background worker lives!!
            BackgroundWorker bgwSender = (BackgroundWorker)oSender;

            tsTracer.TraceInformation("[PrimaryWorker] <==");
        }

        /// <summary>
        /// Only a stored true gives the enabled image; false and null both give the disabled one.
        /// The pack URI joins base path and file name, e.g. ".../Images/TabDataTxEnabled.png".
        /// </summary>
        public void SetTabImage()
        {
            tsTracer.TraceInformation("[SetTabImage] ==> m_bHealthDataTransfer [{0}]", m_bHealthDataTransfer);

            string sImage = (m_bHealthDataTransfer == true) ? S_TAB_IMAGE_ENABLED : S_TAB_IMAGE_DISABLED;
            m_bmTabImage = new BitmapImage(new Uri(S_TAB_IMAGE_PATH + sImage));

            tsTracer.TraceInformation("[SetTabImage] <==");
        }

        /// <summary>
        /// A null choice means the user never answered, so a yes/no prompt is raised first.
        /// PluginReady is sent in every case, including after Stop cancelled the worker.
        /// </summary>
        void PrimaryWorkerCompleted(object oSender, RunWorkerCompletedEventArgs args)
        {
            tsTracer.TraceInformation("[PrimaryWorkerCompleted] ==>");

            if (m_bHealthDataTransfer == null)
            {
                string sMsg = PCHealthInfo.Properties.Resources.AgreementNotAccepted;
                tsTracer.TraceInformation("Sending user message [{0}]", sMsg);
                m_picContainerApp.ShowUserMessage(this, m_sCaption,
                    sMsg, UserMessageFlags.YesNo, SeverityLevel.Info);
            }

            // Notify our container that we are done initializing.
            m_picContainerApp.PluginReady(this);

            tsTracer.TraceInformation("[PrimaryWorkerCompleted] <==");
        }

        /// <summary>
        /// Exceptions are logged as warnings and not rethrown, so the method then returns whatever
        /// bEnabled holds, which starts false.
        /// </summary>
        private Boolean PCHealthTxEnabled()
        {
            tsTracer.TraceInformation("[PCHealthTxEnabled] ==>");
            bool bEnabled = false;

            try
            {
                CMachInfo machInfo = new CMachInfo();
                machInfo.GetHealthTxEnabled(out bEnabled);
            }
            catch (Exception ex)
            {
                tsTracer.TraceEvent(TraceEventType.Warning, 0, "Exception thrown [{0}]", ex.Message);
            }

            tsTracer.TraceInformation("[PCHealthTxEnabled] <== bEnabled [{0}]", bEnabled);
            return bEnabled;
        }

        /// <summary>
        /// Only a registry value of exactly 2 counts as enabled; 0, 1 or any other number makes
        /// Init fail.
        /// </summary>
        private Boolean PCHealthEnabled()
        {
            tsTracer.TraceInformation("[PCHealthEnabled] ==>");

            int nEnabled = 0;
            CMachInfo machInfo = new CMachInfo();
            machInfo.ReadRegistry(out nEnabled, @"HKLM\Software\Solvimex\TPHM", "Active");
            bool bEnabled = nEnabled == 2;

            tsTracer.TraceInformation("[PCHealthEnabled] <== bEnabled [{0}]", bEnabled);
            return bEnabled;
        }

        /// <summary>
        /// Maps the stored integer to the three-state field as the inverse of Save: 1 gives false
        /// and 2 gives true. Any other value leaves the field null, including the 0 that Save
        /// writes for no answer.
        /// </summary>
        private void LoadPersistData()
        {
            tsTracer.TraceInformation("[LoadPersistData] ==>");

            int nPersist = 0;

            // Resetting first makes an unrecognized stored value end as null rather than keep the
            // field's initial false.
            m_bHealthDataTransfer = null;
            ReadProperty(S_SETTINGS, S_AGREEMENT_ACCEPTED, out nPersist);

            if (nPersist == 1)
            {
                m_bHealthDataTransfer = false;
            }
            else if (nPersist == 2)
            {
                m_bHealthDataTransfer = true;
            }

            tsTracer.TraceInformation("[LoadPersistData] m_bHealthDataTransfer [{0}]<==", m_bHealthDataTransfer);
        }

        public Boolean IsPCHM()
        {
            tsTracer.TraceInformation("[IsPCHM] ==>");

            string sVal = null;
            string sRegistryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\SOLVIMEX\TPHM";
            string sRegistryKey = @"DisplayName";
            CMachInfo machInfo = new CMachInfo();         
            machInfo.ReadRegistry( out sVal, sRegistryPath , sRegistryKey );

            bool bIsPCHM = false;

            // String.Compare orders null before any string, so a missing value gives a nonzero
            // result and false.
            if (String.Compare(sVal, "SOLVIMEX PC Health Monitor") == 0)
            {
                bIsPCHM = true;
            }


            tsTracer.TraceInformation("[IsPCHM] m_bHealthDataTransfer [{0}]<==", bIsPCHM);
            return bIsPCHM;
        }

        /// <summary>
        /// Always reports zero active items.
        /// </summary>
        public override uint GetActiveItemCount()
        {
            tsTracer.TraceInformation("[GetActiveItemCount] ==>");
            uint nActiveItemCount = 0;

            tsTracer.TraceInformation("[GetActiveItemCount] <== nActiveItemCount [{0}]", nActiveItemCount);
            return nActiveItemCount;
        }

        /// <summary>
        /// The server data is only traced, and the result is always 0.
        /// </summary>
        public override uint ProcessServerData(string sServerData)
        {
            tsTracer.TraceInformation("[ProcessServerData] ==> sServerData [{0}]", sServerData);
            uint nRC = 0;

            tsTracer.TraceInformation("[ProcessServerData] <==");
            return nRC;
        }

        /// <summary>
        /// base.Start runs first. If the worker is still busy from an earlier Start, that result is
        /// replaced by Busy and no second run begins, because RunWorkerAsync throws while busy.
        /// </summary>
        public override uint Start()
        {
            tsTracer.TraceInformation("[Start] ==>");
            uint nRC = 0;

            try
            {
                nRC = base.Start();

                if (m_bgwPrimaryWorker.IsBusy)
                {
                    tsTracer.TraceEvent(TraceEventType.Warning, 0, "Background worker thread is already running!");
                    nRC = (uint)ReturnCode.Busy;
                }
                else
                {
                    tsTracer.TraceInformation("Starting background worker thread...");
                    m_bgwPrimaryWorker.RunWorkerAsync();
                }
            }
            catch (PluginException ex)
            {
                tsTracer.TraceEvent(TraceEventType.Warning, 0, "{0}", ex);
                nRC = (uint)ex.Code;
            }
            catch (Exception ex)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", ex);
                nRC = (uint)ReturnCode.CriticalError;
            }

            tsTracer.TraceInformation("[Start] <== nRC [{0}]", nRC);
            return nRC;
        }

        public override uint Save()
        {
            tsTracer.TraceInformation("[Save] ==>");
            uint nRC = 0;

            try
            {
                int nPersist = 0;
                // Encodes null as 0, false as 1 and true as 2. For example, a user who declined is
                // written as 1, and LoadPersistData reads that back as false. The property is
                // written before base.Save is called.
                if (m_bHealthDataTransfer != null)
                {
                    nPersist = m_bHealthDataTransfer == true ? 2 : 1;
                }
                WriteProperty(S_SETTINGS, S_AGREEMENT_ACCEPTED, nPersist);

                nRC = base.Save();
            }
            catch (PluginException ex)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", ex);
                nRC = (uint)ex.Code;
            }
            catch (Exception ex)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", ex);
                nRC = (uint)ReturnCode.CriticalError;
            }

            tsTracer.TraceInformation("[Save] <== nRC [{0}]", nRC);
            return nRC;
        }

        public override uint Stop(ActionCode bSuspend)
        {
            tsTracer.TraceInformation("[Stop] ==>");
            uint nRC = 0;

            try
            {
                nRC = base.Stop(bSuspend);

                // CancelAsync only records a cancellation request and does not wait, so Stop can
                // return while the worker is still running.
                if (m_bgwPrimaryWorker.IsBusy)
                {
                    tsTracer.TraceInformation("m_bgwPrimaryWorker is active, cancelling...");
                    m_bgwPrimaryWorker.CancelAsync();
                }
            }
            catch (PluginException ex)
            {
                tsTracer.TraceEvent(TraceEventType.Warning, 0, "{0}", ex);
                nRC = (uint)ex.Code;
            }
            catch (Exception ex)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", ex);
                nRC = (uint)ReturnCode.CriticalError;
            }

            tsTracer.TraceInformation("[Stop] <== nRC [{0}]", nRC);
            return nRC;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Setting this changes neither the tab image nor the stored setting; SetTabImage and Save
        /// must be called for those.
        /// </summary>
        public Boolean? HealthDataTransfer
        {
            get { return m_bHealthDataTransfer; }
            set
            {
                m_bHealthDataTransfer = value;
            }
        }

        /// <summary>
        /// Valid only after Init has filled slot 0 of the page array.
        /// </summary>
        private HomePage Home { get { return (HomePage)m_apipPages[0]; } }
        #endregion

        #region Member Variables
        // number of plugin pages we are hosting
        private const uint N_UI_PAGES = 1;

        #region Persistence Variables
        private const string S_SETTINGS = "Settings";
        private const string S_AGREEMENT_ACCEPTED = "HealthDataTransfer";
        /// <summary>
        /// This initial false is replaced by LoadPersistData during Init.
        /// </summary>
        private Boolean? m_bHealthDataTransfer = false;
        #endregion

        // Tab images, by the state of the health data transfer
        private const string S_TAB_IMAGE_PATH = "pack://application:,,,/PCHealthInfo;component/src/Images/";
        private const string S_TAB_IMAGE_ENABLED = "TabDataTxEnabled.png";
        private const string S_TAB_IMAGE_DISABLED = "TabDataTxDisabled.png";
         
        // A background worker to manage long running asynchronous operations.
        BackgroundWorker m_bgwPrimaryWorker = null;
        #endregion

        #region Static/Constant Variables
        /// <summary>
        /// Static, so every instance shares one trace source, and its name selects the listener
        /// configuration.
        /// </summary>
        static private System.Diagnostics.TraceSource tsTracer = new System.Diagnostics.TraceSource("PCHealthInfo.PCHealthInfoPlugin");
        #endregion
    }
}
