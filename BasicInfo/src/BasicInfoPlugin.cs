/*
 * Collects the machine's model, serial number, part number, OS name and service pack, plus the
 * last update-check date, and tells its single home page when they change. Init creates the page
 * and the background worker, so it must run before Start and Stop, which both use the worker.
 * Start runs PrimaryWorker, which fills the public fields. PrimaryWorkerCompleted then raises
 * BasicInfoChanged, which the page handles by reading those fields, and reports the plugin ready
 * to the container. RefreshUI later re-reads only the update date and raises the event again.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

using PluginLib;
using libTMachInfo;

namespace BasicInfo {
  /////////////////////////////////////////////////////////////////////////

  public delegate void BasicInfoChangedEventHandler();

  /////////////////////////////////////////////////////////////////////////

  public class BasicInfoPlugin : Plugin {
    private static TraceSource tsTracer = new TraceSource( "BasicInfo.BasicInfoPlugin" );

    // Constants
    private const uint N_UI_PAGES = 1;

    // Events
    public event BasicInfoChangedEventHandler BasicInfoChanged;

    // Fields
    public string                  m_sModel               ;
    /// <summary>
    /// Together with m_sModel, these are written by ReadSystemInfo and read by HomePage after
    /// BasicInfoChanged. A failed read leaves model, serial or part number as an empty string.
    /// </summary>
    public string                  m_sSerial              ;
    public string                  m_sPartNum             ;
    public string                  m_sOsName              ;
    public string                  m_sOsServicePack       ;

    /// <summary>
    /// DateTime.MinValue means no usable date was found, and HomePage then shows the
    /// NoLastCheckForUpdates text.
    /// </summary>
    public DateTime                m_dtLastCheckForUpdates;

    /// <summary>
    /// Created in Init; Start and Stop dereference it without a null check.
    /// </summary>
    private BackgroundWorker       m_bgwPrimaryWorker     ;

    /////////////////////////////////////////////////////////////////////////
    // Properties.

    private HomePage Home { get { return (HomePage) m_apipPages[0]; } }

    /// <summary>
    /// Only identity fields are set here; pages and the worker are built later in Init.
    /// </summary>
    public BasicInfoPlugin() {
      tsTracer.TraceInformation("[BasicInfoPlugin] ==>");

      m_nDisplayOrder = 900;

      // Required fields.
      m_sCaption  = global::BasicInfo.Properties.Resources.PluginCaption;
      m_sName     = "basicinfo";
      m_bmTabImage = null;

      tsTracer.TraceInformation("[BasicInfoPlugin] <==");
    }

    public override uint Init(IPluginContainer picContainerApp) {
      tsTracer.TraceInformation("[Init] ==> picContainerApp [{0}]", picContainerApp);
      UInt32 nRC = (uint) ReturnCode.Success;

      try {
        InitStateCheck();

        // The Home property casts slot 0, so the HomePage must stay at index 0.
        m_apipPages = new PluginPage[N_UI_PAGES];
        m_apipPages[0] = new HomePage(this);

        nRC = base.Init(picContainerApp);

        m_bgwPrimaryWorker = new BackgroundWorker();
        m_bgwPrimaryWorker.WorkerSupportsCancellation = true;
        m_bgwPrimaryWorker.DoWork += new DoWorkEventHandler(PrimaryWorker);
        m_bgwPrimaryWorker.RunWorkerCompleted += PrimaryWorkerCompleted;
      }
      catch (PluginException ex) {
        tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", ex);
        nRC = (uint) ex.Code;
      }
      catch (Exception ex) {
        tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", ex);
        nRC = (uint) ReturnCode.CriticalError;
      }

      tsTracer.TraceInformation("[Init] <== nRC [{0}]", nRC);
      return nRC;
    }

    /// <summary>
    /// Runs on the worker's thread. Exceptions are logged and swallowed, so the completion handler
    /// still fires and the container still gets PluginReady. If ReadSystemInfo throws,
    /// ReadLastUpdateDate is skipped for that run.
    /// </summary>
    private void PrimaryWorker(object oSender, DoWorkEventArgs args) {
      tsTracer.TraceInformation("[PrimaryWorker] ==>");

      BackgroundWorker bgwSender = ( BackgroundWorker ) oSender;

      try {
        ReadSystemInfo();
        ReadLastUpdateDate();
      }
      catch (Exception ex) {
        tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", ex);
      }

      tsTracer.TraceInformation("[PrimaryWorker] <==");
    }

    /// <summary>
    /// Each identity value is reset to empty on a non-Success return code. RefreshUI treats an
    /// empty model as meaning start-up info is not yet available.
    /// </summary>
    private void ReadSystemInfo() {
      CMachInfo tmachInfo = new CMachInfo();
      CMachInfo.ReturnCode rc = CMachInfo.ReturnCode.RC_SUCCESS;

      rc = tmachInfo.GetValue(out m_sModel, CMachInfo.eGetValue.GetModel);
      if (rc != CMachInfo.ReturnCode.RC_SUCCESS) {
        m_sModel = String.Empty;
      }

      rc = tmachInfo.GetValue(out m_sSerial, CMachInfo.eGetValue.GetSerialNum);
      if (rc != CMachInfo.ReturnCode.RC_SUCCESS) {
        m_sSerial = String.Empty;
      }

      rc = tmachInfo.GetValue(out m_sPartNum, CMachInfo.eGetValue.GetSKU);
      if (rc != CMachInfo.ReturnCode.RC_SUCCESS) {
        m_sPartNum = String.Empty;
      }

      // The return codes are not checked here, so these keep whatever GetValue wrote to the out
      // parameter.
      tmachInfo.GetValue(out m_sOsName, CMachInfo.eGetValue.GetOsName);
      tmachInfo.GetValue(out m_sOsServicePack, CMachInfo.eGetValue.GetOsServicePack);
    }

    private void ReadLastUpdateDate() {
      CMachInfo tmachInfo = new CMachInfo();
      CMachInfo.ReturnCode rcRR;
      string sLastCheckForUpdates = String.Empty;

      // RC_RESOURCE_NOT_FOUND is treated like RC_SUCCESS, so the out value is kept in that case; any
      // other failure clears the string.
      rcRR = tmachInfo.ReadRegistry(out sLastCheckForUpdates, @"HKLM\SOFTWARE\Solvimex\TSU\TSS", "LastCheckForUpdates");
      if (rcRR != CMachInfo.ReturnCode.RC_SUCCESS && rcRR != CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND) {
        sLastCheckForUpdates = String.Empty;
      }

      if (!String.IsNullOrEmpty(sLastCheckForUpdates)) {
        // The stored text is parsed with the invariant culture. A FormatException propagates to
        // the caller's catch, leaving the previous date unchanged.
        this.m_dtLastCheckForUpdates = DateTime.Parse(sLastCheckForUpdates, CultureInfo.InvariantCulture);
      }
      else {
        this.m_dtLastCheckForUpdates = System.DateTime.MinValue;
      }
    }

    private void OnBasicInfoChanged() {
      // With no subscribers nothing happens; HomePage subscribes in its own Init.
      if (BasicInfoChanged != null) BasicInfoChanged();
    }

    /// <summary>
    /// The page is refreshed before the container is told the plugin is ready.
    /// </summary>
    private void PrimaryWorkerCompleted(object oSender, RunWorkerCompletedEventArgs args) {
      tsTracer.TraceInformation("[PrimaryWorkerCompleted] ==>");

      OnBasicInfoChanged();
      m_picContainerApp.PluginReady(this);

      tsTracer.TraceInformation("[PrimaryWorkerCompleted] <==");
    }

    // Container will call this method to determine if an active tab is needed after plugin initialized.
    // Return 1 for active
    // Return 0 for can't active, overview will be loaded instead
    public override uint GetActiveItemCount() {
      tsTracer.TraceInformation("[GetActiveItemCount] ==>");

      UInt32 nActiveItemCount = 1;

      tsTracer.TraceInformation("[GetActiveItemCount] <== nActiveItemCount [{0}]", nActiveItemCount);
      return nActiveItemCount;
    }

    /// <summary>
    /// The server data is only traced and otherwise ignored; the result is always Success.
    /// </summary>
    public override uint ProcessServerData(string sServerData) {
      tsTracer.TraceInformation("[ProcessServerData] ==> sServerData [{0}]", sServerData);
      UInt32 nRC = (uint) ReturnCode.Success;

      tsTracer.TraceInformation("[ProcessServerData] <==");
      return nRC;
    }

    /////////////////////////////////////////////////////////////////////////
    // Private/public methods.

    public override uint RefreshUI() {
      // Acts only while running and after a non-empty model has been read. Only the update date is
      // re-read, not the system info. Errors are logged, and Success is always returned.
      try {
        if (State == RunState.STARTED &&
            !String.IsNullOrEmpty(m_sModel)) {
          ReadLastUpdateDate();
          OnBasicInfoChanged();
        }
      }
      catch (Exception ex) {
        tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", ex);
      }

      return (uint) ReturnCode.Success;
    }

    public override uint Start() {
      tsTracer.TraceInformation("[Start] ==>");

      UInt32 nRC = (uint) ReturnCode.Success;
      try {
        // If base.Start throws, the worker is not started and the exception's code is returned.
        nRC = base.Start();
        // RunWorkerAsync throws InvalidOperationException on a busy worker, so a second Start
        // returns Busy instead, replacing the base result.
        if (m_bgwPrimaryWorker.IsBusy) {
          tsTracer.TraceEvent(TraceEventType.Warning, 0, "Background worker thread is already running!");
          nRC = (uint) ReturnCode.Busy;
        }
        else {
          tsTracer.TraceInformation("Starting background worker thread...");
          m_bgwPrimaryWorker.RunWorkerAsync();
        }
      }
      catch (PluginException ex) {
        tsTracer.TraceEvent(TraceEventType.Warning, 0, "{0}", ex);
        nRC = (uint) ex.Code;
      }
      catch (Exception ex) {
        tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", ex);
        nRC = (uint) ReturnCode.CriticalError;
      }

      tsTracer.TraceInformation("[Start] <== nRC [{0}]", nRC);
      return nRC;
    }

    public override uint Stop(ActionCode bSuspend) {
      tsTracer.TraceInformation("[Stop] ==>");

      UInt32 nRC = (uint) ReturnCode.Success;
      try {
        nRC = base.Stop(bSuspend);
        // CancelAsync only requests cancellation; the current run still finishes, and its
        // completion handler still raises BasicInfoChanged and PluginReady.
        if (m_bgwPrimaryWorker.IsBusy) {
          tsTracer.TraceInformation("m_bgwPrimaryWorker is active, cancelling...");
          m_bgwPrimaryWorker.CancelAsync();
        }
      }
      catch (PluginException ex) {
        tsTracer.TraceEvent(TraceEventType.Warning, 0, "{0}", ex);
        nRC = (uint) ex.Code;
      }
      catch (Exception ex) {
        tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", ex);
        nRC = (uint) ReturnCode.CriticalError;
      }

      tsTracer.TraceInformation("[Stop] <== nRC [{0}]", nRC);
      return nRC;
    }
  }
}
