using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;

using PluginLib;
using FilterLib;
using PrivotixXmlData;

namespace Alerts
{
	public class AlertsPlugin : PluginLib.Plugin
	{
		//
		// Page index constants:
		//
		private const uint N_UI_PAGES = 2;

		// data items registry keys:
		private const string S_DATA_ITEMS = "Data Items";
		private const string S_DELETED = "Deleted";
		private const string S_NOTIFICATION_LEVEL = "NotificationLevel";
		private const string S_PRESENTED = "Presented";
		private const string S_SETTINGS = "Settings";
		private const string S_VIEWED = "Viewed";

		public enum NotificationLevelType
		{
			NL_ALL_ALERTS,
			NL_CRITICAL_ALERTS
		}

		private static TraceSource tsTracer =
			new TraceSource( "Alerts.AlertsPlugin" );

		private Dictionary<string, Alert> m_dictAlerts = new Dictionary<string, Alert>();
		private Dictionary<string, MachDepends> m_dictMachDepends = new Dictionary<string, MachDepends>();
		private Dictionary<string, AlertPersistData> m_dictAlertPersistData = new Dictionary<string, AlertPersistData>();

		private BackgroundWorker m_bgwFilterAlerts;

		// True while the worker only refreshes the dependencies (RefreshUI).
		private bool m_bFilterRefreshOnly;

		// value: computed (not saved)
		// # of new alerts to report to the user
		private UInt32 m_nNewAlertCount;

		public Dictionary<string, Alert>.ValueCollection AlertsList
		{
			get
			{
				return m_dictAlerts.Values;
			}
		}

		private HomePage Home
		{
			get
			{
				return (HomePage)m_apipPages[0];
			}
		}

		// This event fires when a non-trivial change to the state of one or more
		// alerts occurs.
		public event AlertsChangedEventHandler AlertsChanged;

		// This event fires when a non-trivial change to the notification level
		// occurs.
		public event NotificationLevelChangedEventHandler NotificationLevelChanged;

		private NotificationLevelType m_nNotificationLevel;
		public NotificationLevelType NotificationLevel
		{
			get
			{
				return m_nNotificationLevel;
			}
			set
			{
				m_nNotificationLevel = value;
				WriteProperty(S_SETTINGS, S_NOTIFICATION_LEVEL, (int)value);
			}
		}

		public AlertsPlugin() : base()
		{
			tsTracer.TraceInformation("[AlertsPlugin] ==>");

			// See Plugin.cs for a description of these fields.
			m_nDisplayOrder = 200;
			m_sCaption = Alerts.Properties.Resources.PluginCaption;
			m_sName = "alerts";

			tsTracer.TraceInformation("[AlertsPlugin] <==");
		}

		public bool DeleteAlert(object oSender, Alert alt, bool bDelete)
		{
			tsTracer.TraceInformation("[DeleteAlert] ==> sender [{0}], alert [{1}], bDelete [{2}]",
									  oSender,
									  alt,
									  bDelete);

			bool bRC = true;

			if (oSender == null || alt == null)
			{
				throw new ArgumentException("null argument!");
			}

			alt.Deleted = bDelete;

			AlertsChangedEventArgs.ChangeType nChangeType =
				(bDelete == true ? AlertsChangedEventArgs.ChangeType.N_ALERT_DELETED :
								   AlertsChangedEventArgs.ChangeType.N_ALERT_UNDELETED);

			OnAlertsChanged(oSender, new AlertsChangedEventArgs(alt, nChangeType));

			tsTracer.TraceInformation("[DeleteAlert] <== bRC [{0}]", bRC);
			return bRC;
		}

		public override UInt32 GetActiveItemCount()
		{
			tsTracer.TraceInformation("[GetActiveItemCount] ==>");

			UInt32 nActiveItemCount = Home.GetActiveAlertCount();

			tsTracer.TraceInformation("[GetActiveItemCount] <== nActiveItemCount [{0}]",
									  nActiveItemCount);

			return nActiveItemCount;
		}

		public override UInt32 Init(IPluginContainer picContainerApp)
		{
			tsTracer.TraceInformation("[Init] ==> picContainerApp [{0}]", picContainerApp);

			UInt32 nRC = 0;
			try
			{
				InitStateCheck();

				LoadPersistData();

				m_apipPages = new PluginPage[N_UI_PAGES];

				m_apipPages[0] = new HomePage( this );
				m_apipPages[1] = new SettingsPage( this );

				nRC = base.Init(picContainerApp);

				m_bgwFilterAlerts = new BackgroundWorker();
				m_bgwFilterAlerts.WorkerSupportsCancellation = true;
				m_bgwFilterAlerts.DoWork += new DoWorkEventHandler(FilterAlertsWorker);
				m_bgwFilterAlerts.RunWorkerCompleted += new RunWorkerCompletedEventHandler(FilteringCompleted);
			}
			catch (PluginException e)
			{
				tsTracer.TraceEvent(TraceEventType.Critical, 0, "{0}", e);
				nRC = (uint)e.Code;
			}
			catch (Exception e)
			{
				tsTracer.TraceEvent(TraceEventType.Critical, 0, "{0}", e);
				nRC = 2;
			}

			tsTracer.TraceInformation("[Init] <== nRC [{0}]", nRC);
			return nRC;
		}

		private static bool InterestedInItemCallback(string sItem)
		{
			return sItem == "machine_depends" || sItem == "alert";
		}

		private bool FilterAlerts(out int nChangeCount, BackgroundWorker bgwFilter)
		{
			tsTracer.TraceInformation("[FilterAlerts] ==>");

			bool bRC = true;
			nChangeCount = 0;

			foreach (Alert alt in m_dictAlerts.Values)
			{
				tsTracer.TraceInformation("Filtering alert [{0}]", alt.DataId);

				FilterDepends filter = new FilterDepends();
				filter.EventLoggerCallback = new EventLogger(this.EventLoggerCallback);
				bool bMetDepends = filter.CheckDepends(alt.DependsShow, m_dictMachDepends);

				if (bMetDepends != alt.DependenciesMet)
				{
					nChangeCount++;
					alt.DependenciesMet = bMetDepends;
				}

				if (bgwFilter.CancellationPending == true)
				{
					bRC = false;
					break;
				}
			}

			tsTracer.TraceInformation("[FilterAlerts] <== bFinished [{0}] nChangeCount [{1}]",
									  bRC,
									  nChangeCount);

			return bRC;
		}

		private void FilterAlertsWorker(Object oSender, DoWorkEventArgs args)
		{
			tsTracer.TraceInformation("[FilterAlertsWorker] ==>");

			BackgroundWorker bgwFilter = (BackgroundWorker)oSender;
			int nChangeCount;
			bool bRC = FilterAlerts(out nChangeCount, bgwFilter);

			if (bRC == true)
			{
				args.Result = nChangeCount;
			}
			else
			{
				tsTracer.TraceInformation("Cancelling background worker bgwFilter.");
				args.Cancel = true;
			}

			tsTracer.TraceInformation("[FilterAlertsWorker] <==");
		}

		private void FilteringCompleted(Object oSender, RunWorkerCompletedEventArgs args)
		{
			tsTracer.TraceInformation("[FilteringCompleted] ==>");

			if (args.Cancelled == true)
			{
				tsTracer.TraceEvent(TraceEventType.Warning, 0, "*** Background worker was cancelled");
			}
			else if (args.Error != null)
			{
				tsTracer.TraceEvent(TraceEventType.Error,
									0,
									"*** Background worker failed! error [{0}]",
									args.Error.ToString());
			}
			else if (m_bFilterRefreshOnly)
			{
				// Send event only when an applicability change occurs.
				if ((int)args.Result > 0)
				{
					OnAlertsChanged(this, new AlertsChangedEventArgs(null, AlertsChangedEventArgs.ChangeType.N_ALERTS_MODIFIED));
				}
			}
			else
			{
				m_nNewAlertCount = 0;	// reset count for each new publication

				OnAlertsChanged(this, new AlertsChangedEventArgs(null, AlertsChangedEventArgs.ChangeType.N_SERVER_REFRESH));

				if (m_nNewAlertCount > 0)
				{
					string sUserMsg = (m_nNewAlertCount == 1) ? Alerts.Properties.Resources.YouHaveOneNewAlertMsg :
								String.Format(Alerts.Properties.Resources.YouHaveNewAlertsMsg, m_nNewAlertCount);

					tsTracer.TraceInformation("Sending user message [{0}]", sUserMsg);

					m_picContainerApp.ShowUserMessage(this,
													  Alerts.Properties.Resources.PluginCaption,
													  sUserMsg,
													  UserMessageFlags.PM_ADD_TO_SYSTEM_TRAY,
													  SeverityLevel.Info);
				}
			}

			if (!m_bFilterRefreshOnly)
			{
				// Allow the UI to update itself.
				m_picContainerApp.PluginReady(this);
			}
			tsTracer.TraceInformation("[FilteringCompleted] <==");
		}

		private void RunFilter(bool bRefreshOnly)
		{
			m_bFilterRefreshOnly = bRefreshOnly;
			m_bgwFilterAlerts.RunWorkerAsync();
		}

		private void LoadPersistData()
		{
			tsTracer.TraceInformation("[LoadPersistData] ==>");

			libTMachInfo.CMachInfo machInfo = new libTMachInfo.CMachInfo();
			string[] asAllSubKeys = null;
			libTMachInfo.CMachInfo.ReturnCode nSC = machInfo.EnumRegSubKeys(out asAllSubKeys, RegPath + @"\" + S_DATA_ITEMS);

			ReturnCode nRC = ServiceCodeConvert(nSC, /* not found key -> nRC zero */ ReturnCode.PropertyKeyNotFound);
			if (nSC == 0)
			{
				foreach (string sAlertID in asAllSubKeys)
				{
					AlertPersistData persistData = new AlertPersistData(sAlertID);

					int nFlag;

					nRC = ReadProperty(S_DATA_ITEMS + @"\" + sAlertID, S_DELETED, out nFlag);
					persistData.Deleted = nRC == 0 && nFlag != 0 ? true : false;

					nRC = ReadProperty(S_DATA_ITEMS + @"\" + sAlertID, S_PRESENTED, out nFlag);
					persistData.Presented = nRC == 0 && nFlag != 0 ? true : false;

					nRC = ReadProperty(S_DATA_ITEMS + @"\" + sAlertID, S_VIEWED, out nFlag);
					persistData.Viewed = nRC == 0 && nFlag != 0 ? true : false;

					m_dictAlertPersistData[sAlertID] = persistData;
				}
			}

			//
			// notification level (written by the settings page):
			//
			int nNotificationLevel = 0;
			nRC = ReadProperty( S_SETTINGS, S_NOTIFICATION_LEVEL, out nNotificationLevel );

			if ( nRC == ReturnCode.Success )
			{
				m_nNotificationLevel = (NotificationLevelType)nNotificationLevel;
			}

			tsTracer.TraceInformation("[LoadPersistData] <== Item count [{0}] m_nNotificationLevel [{1}]",
									  m_dictAlertPersistData.Count,
									  m_nNotificationLevel);
		}

		private void OnAlertsChanged(object oSender, AlertsChangedEventArgs args)
		{
			tsTracer.TraceInformation("[OnAlertsChanged] ==> oSender [{0}]", oSender);

			if (AlertsChanged != null)
			{
				tsTracer.TraceInformation("Raising event!");
				AlertsChanged(oSender, args);
			}

			tsTracer.TraceInformation("[OnAlertsChanged] <==");
		}

		public void OnNotificationLevelChanged(object oSender)
		{
			tsTracer.TraceInformation("[OnNotificationLevelChanged] ==>");

			if (NotificationLevelChanged != null)
			{
				tsTracer.TraceInformation("Raising event!");
				NotificationLevelChanged(oSender);
			}

			tsTracer.TraceInformation("[OnNotificationLevelChanged] <==");
		}

		public override UInt32 ProcessServerData(string sServerData)
		{
			tsTracer.TraceInformation("[ProcessServerData] ==>");

			UInt32 nRC = 0;
			try
			{
				ProcessServerDataStateCheck();

				if (m_bgwFilterAlerts.IsBusy == true)
				{
					tsTracer.TraceEvent(TraceEventType.Error,
										0,
										"Background worker thread is running! Call Stop() method first.");

					nRC = (uint)ReturnCode.Busy;
				}
				else
				{
					ProcessXmlData(sServerData);
				}
			}
			catch (PluginException e)
			{
				tsTracer.TraceEvent(TraceEventType.Warning, 0, "{0}", e);
				nRC = (uint)e.Code;
			}
			catch (Exception e)
			{
				tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", e);
				nRC = 2;
			}

			tsTracer.TraceInformation("[ProcessServerData] <== nRC [{0}]", nRC);
			return nRC;
		}

		private void ProcessXmlData(string sServerData)
		{
			tsTracer.TraceInformation("[ProcessXmlData] ==>");

			if (sServerData.Length == 0)
			{
				throw new PluginException(ReturnCode.EmptyDataFromServer,
										  "sServerData cannot be empty!");
			}

			Processor processor = new Processor();

			try
			{
				if (processor.CreateXmlReader(sServerData) == true)
				{
					processor.InterestedInItemCallback = new Processor.InterestedInItem(InterestedInItemCallback);
					processor.EventLoggerCallback = new EventLogger(this.EventLoggerCallback);

					if (!processor.ReadXmlData())
					{
						throw new PluginException(ReturnCode.XmlError,
												  "Invalid server XML data!");
					}

					m_dictAlerts = new Dictionary<string, Alert>(processor.AlertsList.Count);
					foreach ( Alert alt in processor.AlertsList )
					{
						// the state saved for it
						AlertPersistData persistData;
						if (m_dictAlertPersistData.TryGetValue(alt.DataId, out persistData))
						{
							alt.Viewed = persistData.Viewed;
							alt.Deleted = persistData.Deleted;
						}

						m_dictAlerts[ alt.DataId ] = alt;
					}

					m_dictMachDepends = new Dictionary<string, MachDepends>(processor.MachDependsList.Count);
					foreach ( MachDepends machDepends in processor.MachDependsList )
					{
						m_dictMachDepends[ machDepends.DataId ] = machDepends;
					}
				}
			}
			catch (PluginException)
			{
				throw;
			}
			catch (Exception e)
			{
				string sErrMsg = string.Format("Error processing Alert XML data [{0}]",
											   e.Message);

				EventLoggerCallback(SeverityLevel.Error, sErrMsg);
			}
			finally
			{
				processor.CloseXmlReader();
			}

			tsTracer.TraceInformation("[ProcessXmlData] <== alert count [{0}]", m_dictAlerts.Count);
		}

		public override UInt32 RefreshUI()
		{
			tsTracer.TraceInformation("[RefreshUI] ==>");
			UInt32 nRC = 0;

			if (State == RunState.STARTED && m_bgwFilterAlerts.IsBusy == false)
			{
				RunFilter(/* bRefreshOnly */ true);
			}

			tsTracer.TraceInformation("[RefreshUI] <== nRC [{0}]", nRC);
			return nRC;
		}

		public override UInt32 Save()
		{
			tsTracer.TraceInformation("[Save] ==>");

			uint nRC = 0;
			try
			{
				StorePersistData();

				foreach (AlertPersistData persistData in m_dictAlertPersistData.Values)
				{
					string sKeyName = S_DATA_ITEMS + @"\" + persistData.DataId;

					WriteProperty(sKeyName, S_DELETED, persistData.Deleted ? 1 : 0);
					WriteProperty(sKeyName, S_PRESENTED, persistData.Presented ? 1 : 0);
					WriteProperty(sKeyName, S_VIEWED, persistData.Viewed ? 1 : 0);
				}

				nRC = base.Save();
			}
			catch (PluginException e)
			{
				tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", e);
				nRC = (uint)e.Code;
			}
			catch (Exception e)
			{
				tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", e);
				nRC = 2;
			}

			tsTracer.TraceInformation("[Save] <== nRC [{0}]", nRC);
			return nRC;
		}

		public override UInt32 Start()
		{
			tsTracer.TraceInformation("[Start] ==>");

			UInt32 nRC = 0;
			try
			{
				nRC = base.Start();

				if (m_bgwFilterAlerts.IsBusy == true)
				{
					tsTracer.TraceEvent(TraceEventType.Warning, 0, "A background worker thread is already running!");
					nRC = (uint)ReturnCode.Busy;
				}
				else
				{
					tsTracer.TraceInformation("Starting background worker thread...");
					RunFilter(/* bRefreshOnly */ false);
				}
			}
			catch (PluginException e)
			{
				tsTracer.TraceEvent(TraceEventType.Warning, 0, "{0}", e);
				nRC = (uint)e.Code;
			}
			catch (Exception e)
			{
				tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", e);
				nRC = 2;
			}

			tsTracer.TraceInformation("[Start] <== nRC [{0}]", nRC);
			return nRC;
		}

		public override UInt32 Stop(ActionCode bSuspend)
		{
			tsTracer.TraceInformation("[Stop] ==>");

			UInt32 nRC = 0;
			try
			{
				nRC = base.Stop(bSuspend);

				if (m_bgwFilterAlerts.IsBusy == true)
				{
					tsTracer.TraceInformation("m_bgwFilterAlerts is active, cancelling...");
					m_bgwFilterAlerts.CancelAsync();
				}

				// new maps: a worker still filtering goes on over the old ones
				m_dictAlerts = new Dictionary<string, Alert>();
				m_dictMachDepends = new Dictionary<string, MachDepends>();
			}
			catch (PluginException e)
			{
				tsTracer.TraceEvent(TraceEventType.Warning, 0, "{0}", e);
				nRC = (uint)e.Code;
			}
			catch (Exception e)
			{
				tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", e);
				nRC = 2;
			}

			tsTracer.TraceInformation("[Stop] <== nRC [{0}]", nRC);
			return nRC;
		}

		private void StorePersistData()
		{
			tsTracer.TraceInformation("[StorePersistData] ==>");

			// NOTE: We don't delete persist data entries, so that it stays known which
			// alerts were shown to the user.
			foreach (Alert alt in AlertsList)
			{
				AlertPersistData persistData;
				if (!m_dictAlertPersistData.TryGetValue(alt.DataId, out persistData))
				{
					persistData = new AlertPersistData(alt.DataId);
					m_dictAlertPersistData[ alt.DataId ] = persistData;
				}

				persistData.Deleted = alt.Deleted;
				persistData.Viewed = alt.Viewed;
				if (alt.DependenciesMet && !alt.Marketing)
				{
					// update only once its been set
					persistData.Presented = true;
				}
			}

			tsTracer.TraceInformation("[StorePersistData] <==");
		}

		public void TrackNewAlerts(Alert alt)
		{
			tsTracer.TraceEvent(TraceEventType.Verbose,
								0,
								"[TrackNewAlerts] ==> m_nNewAlertCount [{0}]",
								m_nNewAlertCount);

			if (alt.Viewed == false)
			{
				if (m_nNotificationLevel == NotificationLevelType.NL_ALL_ALERTS || alt.Critical == true)
				{
					m_nNewAlertCount++;
				}
			}

			tsTracer.TraceEvent(TraceEventType.Verbose,
								0,
								"[TrackNewAlerts] <== m_nNewAlertCount [{0}]",
								m_nNewAlertCount);
		}
	}	// class AlertsPlugin
}	// namespace Alerts
