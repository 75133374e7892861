/*
 * Base class of every TSS plugin. TSS loads Plugins\<Name>.dll, creates <Name>.<Name>Plugin and
 * calls Init once, then ProcessServerData and Start with each new update feed, Stop before taking
 * new data or when it suspends or closes, Save before the feed is fetched, and Refresh/RefreshUI
 * when its window changes. Init, Start, Stop, Save and Refresh pass on to the plugin's pages.
 * Properties persist through PluginProperties.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Imaging;

using libTMachInfo;

namespace PluginLib
{
    public abstract class Plugin
    {
        private static TraceSource tsTracer = new TraceSource("PluginLib.Plugin");

        // Required fields, set by the derived plugin's constructor.
        protected string           m_sName         = "";
        protected string           m_sCaption      = "";
        protected BitmapImage      m_bmTabImage    = null;
        protected uint             m_nDisplayOrder = 0;      // TSS lists plugins by ascending order

        // Set by the derived plugin's Init before it calls base.Init.
        protected PluginPage[]     m_apipPages     = new PluginPage[0];

        protected IPluginContainer m_picContainerApp;

        private RunState           m_nState        = RunState.NONE;

        /////////////////////////////////////////////////////////////////////////
        // Properties.

        public string Name
        {
            get { return m_sName; }
        }

        public string Caption
        {
            get { return m_sCaption; }
        }

        public BitmapImage TabImage
        {
            get { return m_bmTabImage; }
        }

        public uint DisplayOrder
        {
            get { return m_nDisplayOrder; }
            set { m_nDisplayOrder = value; }
        }

        public RunState State
        {
            get { return m_nState; }
        }

        // HKEY_LOCAL_MACHINE\SOFTWARE\Solvimex\TSU\Plugins\<name>
        public string RegPath
        {
            get { return new PluginProperties(m_sName).RegPath; }
        }

        /////////////////////////////////////////////////////////////////////////
        // Container interface.

        public virtual uint Init(IPluginContainer picContainerApp)
        {
            m_picContainerApp = picContainerApp;

            uint nRC = (uint)ReturnCode.Success;
            foreach (PluginPage page in m_apipPages)
            {
                uint nPageRC = page.Init(picContainerApp);
                if (nRC == (uint)ReturnCode.Success)
                {
                    nRC = nPageRC;
                }
            }

            m_nState = RunState.INITIALIZED;
            return nRC;
        }

        public virtual uint Start()
        {
            if (m_nState == RunState.NONE)
            {
                throw new PluginException(ReturnCode.CriticalError, "Plugin " + m_sName + " is not initialized.");
            }

            uint nRC = (uint)ReturnCode.Success;
            foreach (PluginPage page in m_apipPages)
            {
                uint nPageRC = page.Start();
                if (nRC == (uint)ReturnCode.Success)
                {
                    nRC = nPageRC;
                }
            }

            m_nState = RunState.STARTED;
            return nRC;
        }

        public virtual uint Stop(ActionCode bSuspend)
        {
            uint nRC = (uint)ReturnCode.Success;
            foreach (PluginPage page in m_apipPages)
            {
                uint nPageRC = page.Stop(bSuspend);
                if (nRC == (uint)ReturnCode.Success)
                {
                    nRC = nPageRC;
                }
            }

            if (m_nState != RunState.NONE)
            {
                m_nState = RunState.STOPPED;
            }
            return nRC;
        }

        public virtual uint Save()
        {
            uint nRC = (uint)ReturnCode.Success;
            foreach (PluginPage page in m_apipPages)
            {
                uint nPageRC = page.Save();
                if (nRC == (uint)ReturnCode.Success)
                {
                    nRC = nPageRC;
                }
            }
            return nRC;
        }

        public virtual void Refresh(ActionCode bActionCode)
        {
            foreach (PluginPage page in m_apipPages)
            {
                page.Refresh(bActionCode);
            }
        }

        // Re-reads what the pages show (TSS calls it when its window is activated).
        public virtual uint RefreshUI()
        {
            return (uint)ReturnCode.Success;
        }

        // Takes the update feed (RSS) that TSS got from the TMachInfo service.
        public abstract uint ProcessServerData(string sServerData);

        // Number of items that need the user's attention (0: none).
        public abstract uint GetActiveItemCount();

        // Called by TSS now and then, to remind the user of critical items.
        public virtual void CheckForCriticalItems()
        {
        }

        // The user clicked the notification message that this plugin sent.
        public virtual void NotificationMessageClicked()
        {
        }

        public virtual string ErrorCodeToString(uint nCode)
        {
            return ((ReturnCode)nCode).ToString();
        }

        public PluginPage[] GetPluginPages()
        {
            return m_apipPages;
        }

        /////////////////////////////////////////////////////////////////////////
        // State checks.

        // Init may run only once.
        protected void InitStateCheck()
        {
            if (m_nState != RunState.NONE)
            {
                throw new PluginException(ReturnCode.CriticalError, "Plugin " + m_sName + " is already initialized.");
            }
        }

        // Server data is taken only after Init.
        protected void ProcessServerDataStateCheck()
        {
            if (m_nState == RunState.NONE)
            {
                throw new PluginException(ReturnCode.CriticalError, "Plugin " + m_sName + " is not initialized.");
            }
        }

        /////////////////////////////////////////////////////////////////////////
        // Messages and logging.

        // Into the container's event log; also the EventLogger callback of the helper libraries.
        public void EventLoggerCallback(SeverityLevel nSeverity, string sMessage)
        {
            tsTracer.TraceInformation("[EventLoggerCallback] [{0}] [{1}]", nSeverity, sMessage);

            if (m_picContainerApp != null)
            {
                m_picContainerApp.ErrorLog(this, nSeverity, sMessage);
            }
        }

        // A message box while TSS's window is shown and bShowMsgBox allows it, else a message in
        // the notification area.
        public void DisplayMessage(string sCaption, string sMessage, SeverityLevel nSeverity, bool bShowMsgBox = true)
        {
            if (bShowMsgBox && m_picContainerApp != null && m_picContainerApp.Visible())
            {
                MessageBoxImage mbImage = MessageBoxImage.Information;
                if (nSeverity == SeverityLevel.Error)
                {
                    mbImage = MessageBoxImage.Error;
                }
                else if (nSeverity == SeverityLevel.Warning)
                {
                    mbImage = MessageBoxImage.Warning;
                }

                MessageBox.Show(sMessage, sCaption, MessageBoxButton.OK, mbImage);
            }
            else if (m_picContainerApp != null)
            {
                m_picContainerApp.ShowUserMessage(this, sCaption, sMessage, UserMessageFlags.DEFAULT, nSeverity);
            }
        }

        /////////////////////////////////////////////////////////////////////////
        // Properties persisted in the registry (see PluginProperties).

        public static ReturnCode ServiceCodeConvert(CMachInfo.ReturnCode nSC, ReturnCode nNotFound)
        {
            return PluginProperties.ServiceCodeConvert(nSC, nNotFound);
        }

        public ReturnCode ReadProperty(string sSubKey, string sName, out string sValue)
        {
            return new PluginProperties(m_sName).ReadProperty(sSubKey, sName, out sValue);
        }

        public ReturnCode ReadProperty(string sSubKey, string sName, out int nValue)
        {
            return new PluginProperties(m_sName).ReadProperty(sSubKey, sName, out nValue);
        }

        public ReturnCode WriteProperty(string sSubKey, string sName, string sValue)
        {
            return new PluginProperties(m_sName).WriteProperty(sSubKey, sName, sValue);
        }

        public ReturnCode WriteProperty(string sSubKey, string sName, int nValue)
        {
            return new PluginProperties(m_sName).WriteProperty(sSubKey, sName, nValue);
        }

        public ReturnCode DeleteProperty(string sSubKey, string sName)
        {
            return new PluginProperties(m_sName).DeleteProperty(sSubKey, sName);
        }

        public ReturnCode ReadUserProperty(string sSubKey, string sName, out string sValue)
        {
            return new PluginProperties(m_sName).ReadUserProperty(sSubKey, sName, out sValue);
        }

        public ReturnCode WriteUserProperty(string sSubKey, string sName, string sValue)
        {
            return new PluginProperties(m_sName).WriteUserProperty(sSubKey, sName, sValue);
        }
    }
}
