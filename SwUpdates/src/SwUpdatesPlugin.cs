using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

using PluginLib;
using FilterLib;
using PrivotixXmlData;

namespace SwUpdates
{
	public class SwUpdatesPlugin : PluginLib.Plugin
	{
		public const int N_MAX_NAME_LENGTH = 65;	// sync with SwUpdates.installer.main.cpp

		public const int N_MAX_ERROR_LENGTH = 100;

		/// <summary>
		/// Default download timeout in seconds: 3 * 3600 = 10800, three hours. LoadPersistData
		/// replaces it with a stored value, raised to at least 60.
		/// </summary>
		private const int N_DOWNLOAD_TIMEOUT = 3 * 3600;

		//
		// Page index constants:
		//
		private const uint N_UI_PAGES = 2;

		// data items registry keys:
		private const string S_DATA_ITEMS = "Data Items";
		/// <summary>
		/// The value names below are stored under plugin property keys. Settings holds the timeout,
		/// level and download ID, and Installer holds the resume state of an install. Each update
		/// has a subkey under Data Items, named by its DataId, which holds its flags and installer
		/// exit code.
		/// </summary>
		private const string S_DOWNLOAD_TIMEOUT = "DownloadTimeout";
		private const string S_DOWNLOADED = "Downloaded";
		private const string S_IGNORE = "Ignore";
		private const string S_INSTALLED = "Installed";
		private const string S_INSTALLER = "Installer";
		private const string S_INSTALLER_EXIT_CODE = "InstallerExitCode";
		private const string S_MANUAL_INSTALL_REQ = "ManualInstallRequired";
		private const string S_NOTIFICATION_LEVEL = "NotificationLevel";
		private const string S_PRESENTED = "Presented";
		private const string S_PUBLISHED_DATA_PATH = "SwUpdateDataPath";
		private const string S_PUBLISHING = "Publishing";
		private const string S_SETTINGS = "Settings";
		private const string S_SOFTWARE_DOWNLOAD_ID = "SoftwareDownloadID";
		private const string S_UPDATE_INDEX = "UpdateIndex";
		private const string S_UPDATES_TO_INSTALL = "UpdatesToInstall";
		private const string S_VIEWED = "Viewed";


		// NOTE: Keep in sync with software update installer (main.cpp).
		private const string S_DOWNLOAD_DIR = @"SwUpdates\Packages";

		/// <summary>
		/// Controls which unviewed updates TrackNewSwUpdates counts: every one, or critical ones
		/// only. Its int value is what is stored under Settings\NotificationLevel.
		/// </summary>
		public enum NotificationLevelType
		{
			NL_ALL_SWUPDATES,
			NL_CRITICAL_SWUPDATES
		}
		public const NotificationLevelType N_DEF_NOTIFICATION_LEVEL = NotificationLevelType.NL_ALL_SWUPDATES;

		private static TraceSource tsTracer = 
			new TraceSource( "SwUpdates.SwUpdatesPlugin" );

		/// <summary>
		/// Shared by all instances and set once in the static constructor: the plugin data path
		/// plus SwUpdates\Packages. Each update's package goes in a subfolder named by its DataId.
		/// </summary>
		private static string m_sDownloadDir;

		/// <summary>
		/// Current server updates keyed by DataId. ProcessServerData and Stop replace the whole map
		/// rather than clearing it, and the workers enumerate it off the UI thread.
		/// </summary>
		private Dictionary<string, SwUpdate> m_dictSwUpdates = new Dictionary<string, SwUpdate>();
		/// <summary>
		/// Machine dependency items keyed by DataId, passed to FilterDepends.CheckDepends together
		/// with each update's DependsShow value.
		/// </summary>
		private Dictionary<string, MachDepends> m_dictMachDepends = new Dictionary<string, MachDepends>();
		/// <summary>
		/// Persisted per-update flags keyed by DataId. Unlike the two maps above it is never
		/// replaced or pruned, so it also keeps entries for updates the server no longer lists, and
		/// Save writes every entry.
		/// </summary>
		private Dictionary<string, SwUpdatePersistData> m_dictSwUpdatePersistData = new Dictionary<string, SwUpdatePersistData>();

		/// <summary>
		/// The primary worker runs after Start and does the full pass: filter, publish, restore
		/// flags. The secondary, started by RefreshUI, only re-filters. Both support cancellation,
		/// which Stop requests.
		/// </summary>
		private BackgroundWorker m_bgwFilterSwUpdatesPrimary;
		private BackgroundWorker m_bgwFilterSwUpdatesSecondary;

		private bool m_bUACEnabled;

		/// <summary>
		/// Set from the parsed XML's publish date; in this class it is only traced.
		/// </summary>
		private DateTime m_dtPrivotixXmlPubDate;

		// value: computed (not saved)
		// # of new software updates to report to the user
		private UInt32 m_nNewSwUpdateCount;

		private UInt32 m_nDownloadTimeout = N_DOWNLOAD_TIMEOUT;  // seconds

		/// <summary>
		/// Message id from RegisterWindowMessage. It is broadcast with zero wParam and lParam after
		/// a successful publish, so listeners know the published file was rewritten.
		/// </summary>
		private UInt32 m_nSwUpdateDataPublishedWinMsg;

		/// <summary>
		/// Live view over the current map's values. After ProcessServerData or Stop replace the
		/// map, a view taken earlier still refers to the old dictionary.
		/// </summary>
		public Dictionary<string, SwUpdate>.ValueCollection SwUpdatesList
		{
			get
			{
				return m_dictSwUpdates.Values;
			}
		}

		public UInt32 DownloadTimeout
		{
			get
			{
				return m_nDownloadTimeout;
			}
		}

		/// <summary>
		/// Page 0 is the HomePage created in Init; this cast is valid only after Init has filled
		/// m_apipPages.
		/// </summary>
		private HomePage Home
		{
			get
			{
				return (HomePage)m_apipPages[0];
			}
		}

		// This event fires when a non-trivial change to the state of one or more
		// software updates occurs.
		public event SwUpdatesChangedEventHandler SwUpdatesChanged;

		// This event fires when a non-trivial change to the notification level
		// occurs.
		public event NotificationLevelChangedEventHandler NotificationLevelChanged;

		/// <summary>
		/// Starts at the enum's zero value, NL_ALL_SWUPDATES, until LoadPersistData reads a stored
		/// one. The setter writes through to Settings at once, but it does not raise
		/// NotificationLevelChanged; OnNotificationLevelChanged has to be called for that.
		/// </summary>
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
		/// <summary>
		/// Maps the level to a resource string. A value outside the two members, such as a stored
		/// int cast without a check, throws NotSupportedException.
		/// </summary>
		public string NotificationLevelAsString
		{
			get
			{
				string sLevelString = "";

				switch (m_nNotificationLevel)
				{
					case NotificationLevelType.NL_ALL_SWUPDATES:
						sLevelString = SwUpdates.Properties.Resources.NotificationLevelAll;
						break;
					case NotificationLevelType.NL_CRITICAL_SWUPDATES:
						sLevelString = SwUpdates.Properties.Resources.NotificationLevelCritical;
						break;
					default:
						throw new NotSupportedException("Unrecognized NotificationLevelType");
				}

				return sLevelString;
			}
		}

		/// <summary>
		/// Stored as an int under Installer: any nonzero value reads as true, and true is written
		/// as 1.
		/// </summary>
		public bool ManualInstallRequired
		{
			get
			{
				int nManInstReqd = 0;
				ReadProperty(S_INSTALLER, S_MANUAL_INSTALL_REQ, out nManInstReqd);

				return nManInstReqd == 0 ? false : true;
			}
			set
			{
				WriteProperty(S_INSTALLER, S_MANUAL_INSTALL_REQ, value ? 1 : 0);
			}
		}

		/// <summary>
		/// DataIds of the updates in an install sequence, split on whitespace by
		/// CheckInstallInProgress. ResetInstaller deletes it.
		/// </summary>
		public string UpdatesToInstall
		{
			get
			{
				string sUpdateSeqList = null;
				ReadProperty(S_INSTALLER, S_UPDATES_TO_INSTALL, out sUpdateSeqList);
				return sUpdateSeqList;
			}
			set
			{
				WriteProperty(S_INSTALLER, S_UPDATES_TO_INSTALL, value);
			}
		}

		/// <summary>
		/// Position within that sequence. CheckInstallInProgress treats a value above zero as an
		/// install to rejoin and passes it on to the home page.
		/// </summary>
		public int UpdateIndex
		{
			get
			{
				int nIndex = 0;
				ReadProperty(S_INSTALLER, S_UPDATE_INDEX, out nIndex);
				return nIndex;
			}
			set
			{
				WriteProperty(S_INSTALLER, S_UPDATE_INDEX, value);
			}
		}

		// For use by SwUpdatePage:
		public string PackageDir
		{
			get
			{
				return m_sDownloadDir;
			}
		}

		/// <summary>
		/// Page 1 is the SettingsPage created in Init.
		/// </summary>
		private SettingsPage Settings
		{
			get
			{
				return (SettingsPage)m_apipPages[1];
			}
		}

		// For use by HomePage:
		public string BitsJobGuid
		{
			// ID of a download job. It is loaded in LoadPersistData and written back by Save, and
			// CheckDownloadInProgress clears it once it tries to rejoin that job.
			get
			{
				return m_sBitsJobGuid;
			}
			set
			{
				m_sBitsJobGuid = value;
			}
		}

		/// <summary>
		/// Cached once in Init from GetUACEnabled and not re-read later.
		/// </summary>
		public bool UACEnabled
		{
			get
			{
				return m_bUACEnabled;
			}
		}

		/// <summary>
		/// Runs once per process before first use. GetPackageFilePath, DoesPackageFileExist and
		/// IsPathInsideFolder are static and rely on m_sDownloadDir being set here.
		/// </summary>
		static SwUpdatesPlugin()
		{
			tsTracer.TraceInformation("[static SwUpdatesPlugin] ==>");

			string sPluginDataPath = Util.GetTSSPluginDataPath();
			m_sDownloadDir = sPluginDataPath + @"\" + S_DOWNLOAD_DIR;

			tsTracer.TraceInformation("m_sDownloadDir [{0}]", m_sDownloadDir);

			tsTracer.TraceInformation("[static SwUpdatesPlugin] <==");
		}

		private string m_sBitsJobGuid;

		/// <summary>
		/// Set by CheckForCriticalItems to the first uninstalled critical update it finds.
		/// NotificationMessageClicked consumes it by selecting that update and clearing this field.
		/// </summary>
		private SwUpdate m_swuUninstalledCritical;

		/// <summary>
		/// Sets the fields the host reads and registers a window message whose name joins a fixed
		/// prefix and m_sName with a dot. Any process registering the same string gets the same id,
		/// which is how listeners receive the publish broadcast.
		/// </summary>
		public SwUpdatesPlugin() : base()
		{
			tsTracer.TraceInformation("[SwUpdatesPlugin] ==>");

			// See Plugin.cs for a description of these fields.
			m_nDisplayOrder = 100;
			m_sCaption = SwUpdates.Properties.Resources.PluginCaption;
			m_sName = "swupdates";
			string sWinMsg = string.Format("{0}.{1}",
										   "Solvimex.ServiceStation",
										   m_sName);
			m_nSwUpdateDataPublishedWinMsg = Util.RegisterWindowMessage(sWinMsg);

			tsTracer.TraceInformation("m_nSwUpdateDataPublishedWinMsg [0x{0:X4}]", m_nSwUpdateDataPublishedWinMsg);

			tsTracer.TraceInformation("[SwUpdatesPlugin] <==");
		}

		/// <summary>
		/// Scans in the map's enumeration order and stops at the first uninstalled critical update,
		/// so at most one is remembered. The field is reset to null first, so a choice from an
		/// earlier scan never survives a scan that finds none. The host shows a tray warning only
		/// when one is found.
		/// </summary>
		public override void CheckForCriticalItems()
		{
			tsTracer.TraceInformation("[CheckForCriticalItems] ==>");

			m_swuUninstalledCritical = null;

			foreach (SwUpdate swu in SwUpdatesList)
			{
				tsTracer.TraceInformation("Examining software update [{0}]", swu.Name);

				if (swu.UninstalledCritical)
				{
					tsTracer.TraceInformation("Found uninstalled critical software update [{0}]", swu.Name);
					m_swuUninstalledCritical = swu;
					break;
				}
			}

			if (m_swuUninstalledCritical != null)
			{
				m_picContainerApp.ShowUserMessage(this,
												  SwUpdates.Properties.Resources.PluginCaption,
												  SwUpdates.Properties.Resources.ThereAreUninstalledCriticalUpdates,
												  UserMessageFlags.PM_ADD_TO_SYSTEM_TRAY,
												  SeverityLevel.Warning);
			}

			tsTracer.TraceInformation("[CheckForCriticalItems] <==");
		}

		/// <summary>
		/// The first click jumps to the remembered critical update and forgets it. Later clicks, or
		/// clicks when none was found, select the first row, and only when nothing is selected yet.
		/// </summary>
		public override void NotificationMessageClicked()
		{
			tsTracer.TraceInformation("[NotificationMessageClicked] ==> m_swuCriticalUnseen [{0}]",
									  m_swuUninstalledCritical);

			if (m_swuUninstalledCritical != null)
			{
				Home.SelectSwUpdate(m_swuUninstalledCritical);
				m_swuUninstalledCritical = null;
			}
			else if (Home.GetSelectedSwUpdate() == null)
			{
				// nothing currently selected, default selection is first row
				Home.SelectFirstItem();
			}

			tsTracer.TraceInformation("[NotificationMessageClicked] <==");
		}

		/// <summary>
		/// Deletes through CMachInfo.DeleteFile rather than File.Delete. Any exception from that
		/// call or from ServiceCodeConvert is logged and turns the result false. When bFailSilently
		/// is false the user also sees a warning naming the path; PurgeObsoletePackages passes
		/// true.
		/// </summary>
		public bool DeletePackage(string sPackageFilePath, bool bFailSilently)
		{
			tsTracer.TraceInformation("[DeletePackage] ==> sPackageFilePath [{0}] bFailSilently [{1}]",
									  sPackageFilePath,
									  bFailSilently);

			bool bRC = true;
			try
			{
				libTMachInfo.CMachInfo machInfo = new libTMachInfo.CMachInfo();

				libTMachInfo.CMachInfo.ReturnCode nSC = machInfo.DeleteFile(sPackageFilePath);
				ServiceCodeConvert(nSC, ReturnCode.Success);
			}
			catch (Exception e)
			{
				tsTracer.TraceEvent(TraceEventType.Warning, 0, "{0}", e);

				bRC = false;
				if (!bFailSilently)
				{
					string sMsg = SwUpdates.Properties.Resources.UnableToDeletePackageMsg;
					sMsg += "\n" + sPackageFilePath;
					DisplayMessage(SwUpdates.Properties.Resources.PluginCaption,
								   sMsg,
								   SeverityLevel.Warning);
				}
			}

			tsTracer.TraceInformation("[DeletePackage] <== bRC [{0}]", bRC);
			return bRC;
		}

		/// <summary>
		/// Checks the full path, element 2 of GetPackageFilePath. An ArgumentException from that
		/// method, for a path outside the download area, is not caught here.
		/// </summary>
		public static bool DoesPackageFileExist(SwUpdate swu)
		{
			tsTracer.TraceInformation("[DoesPackageFileExist] ==>");

			bool bRC = false;

			string[] asFilePathInfo = SwUpdatesPlugin.GetPackageFilePath(swu);
			bRC = File.Exists(asFilePathInfo[2]);

			tsTracer.TraceInformation("[DoesPackageFileExist] <== bRC [{0}]", bRC);
			return bRC;
		}

		/// <summary>
		/// Delegates to the home page, so it needs Init to have run.
		/// </summary>
		public override UInt32 GetActiveItemCount()
		{
			tsTracer.TraceInformation("[GetActiveItemCount] ==>");

			UInt32 nActiveItemCount = Home.GetActiveSwUpdateCount();

			tsTracer.TraceInformation("[GetActiveItemCount] <== nActiveItemCount [{0}]",
									  nActiveItemCount);

			return nActiveItemCount;
		}


		/// <summary>
		/// Reads EnableLUA from the machine policy key through CMachInfo; a failed read is only
		/// logged. A nonzero value means enabled: 1 gives true and 0 gives false.
		/// </summary>
		private bool GetUACEnabled()
		{
			tsTracer.TraceInformation("[GetUACEnabled] ==>");

			libTMachInfo.CMachInfo machInfo = new libTMachInfo.CMachInfo();

			int nEnabled = 0;	// assume UAC disabled if call fails
			const string S_HKLM_SYSTEM = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Policies\System";
			const string S_ENABLED = "EnableLUA";	// 0/1 -> disabled/enabled

			libTMachInfo.CMachInfo.ReturnCode nSC = machInfo.ReadRegistry( out nEnabled, S_HKLM_SYSTEM, S_ENABLED );

			if ( nSC != libTMachInfo.CMachInfo.ReturnCode.RC_SUCCESS )
			{
				tsTracer.TraceEvent(TraceEventType.Warning, 0, "Couldn't read EnableLUA registry entry, nSC [{0}]", nSC);
			}

			bool bRC = nEnabled != 0;	// non-zero -> UAC enabled

			tsTracer.TraceInformation("[GetUACEnabled] <== bRC [{0}]", bRC);
			return bRC;
		}

		/// <summary>
		/// Throws ArgumentException when either argument is null and otherwise always returns true.
		/// Only the in-memory flag changes here; it reaches the registry when Save runs
		/// StorePersistData. The change event carries the caller's sender and an ignored or
		/// unignored change type.
		/// </summary>
		public bool IgnoreSwUpdate(object oSender, SwUpdate swu, bool bIgnore)
		{
			tsTracer.TraceInformation("[IgnoreSwUpdate] ==> sender [{0}], swupdate [{1}], bIgnore [{2}]",
									  oSender,
									  swu,
									  bIgnore);

			bool bRC = true;

			if (oSender == null || swu == null)
			{
				throw new ArgumentException("null argument!");
			}

			swu.Ignore = bIgnore;

			SwUpdatesChangedEventArgs.ChangeType nChangeType =
				(bIgnore == true ? SwUpdatesChangedEventArgs.ChangeType.N_UPDATE_IGNORED :
								   SwUpdatesChangedEventArgs.ChangeType.N_UPDATE_UNIGNORED);

			SwUpdatesChangedEventArgs args = new SwUpdatesChangedEventArgs(swu, nChangeType);

			OnSwUpdatesChanged(oSender, args);

			tsTracer.TraceInformation("[IgnoreSwUpdate] <== bRC [{0}]", bRC);
			return bRC;
		}

		// array : [sPackageDir, sPackageFileName , sPackageFilePath]
		public static string[] GetPackageFilePath(SwUpdate swu)
		{
			tsTracer.TraceInformation("[GetPackageFilePath] ==> swu [{0}]",
									  swu);

			string sPackageDir = m_sDownloadDir + @"\" + swu.DataId;
			tsTracer.TraceInformation("sPackageDir [{0}]", sPackageDir);

			string[] asUrlSegments = swu.PackageUrl.Split('/');
			string sPackageFileName = asUrlSegments[asUrlSegments.Length - 1];
			tsTracer.TraceInformation("sPackageFileName [{0}]", sPackageFileName);

			string sPackageFilePath = sPackageDir + @"\" + sPackageFileName;

			if (!IsPathInsideFolder(sPackageDir, m_sDownloadDir) ||
				!IsPathInsideFolder(sPackageFilePath, sPackageDir))
			{
				throw new ArgumentException("Package path lies outside the download directory: " + sPackageFilePath);
			}

			string[] asFilePathInfo = new string[3];
			asFilePathInfo[0] = sPackageDir;
			asFilePathInfo[1] = sPackageFileName;
			asFilePathInfo[2] = sPackageFilePath;

			tsTracer.TraceInformation("[GetPackageFilePath] <== asFilePathInfo [{0}]",
									  asFilePathInfo);

			return asFilePathInfo;

		}

		/// <summary>
		/// Resolves both paths to absolute form and compares them with ordinal, case-insensitive
		/// matching. The folder gets exactly one trailing backslash, so C:\d\Packages2\f is not
		/// inside C:\d\Packages, and a folder does not count as inside itself.
		/// </summary>
		private static bool IsPathInsideFolder(string sPath, string sFolder)
		{
			string sFullFolder = Path.GetFullPath(sFolder).TrimEnd('\\') + @"\";
			string sFullPath = Path.GetFullPath(sPath);
			return sFullPath.StartsWith(sFullFolder, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Order matters: the download folder and persisted state come first, the pages are created
		/// before base.Init, and the workers are wired last. A PluginException returns its own code
		/// and any other exception returns CriticalError. An exception before the last step leaves
		/// the workers unset.
		/// </summary>
		public override UInt32 Init(IPluginContainer picContainerApp)
		{
			tsTracer.TraceInformation("[Init] ==> picContainerApp [{0}]", picContainerApp);

			UInt32 nRC = 0;
			try
			{
				InitStateCheck();

				PrepareDownloadArea();
				LoadPersistData();

				m_bUACEnabled = GetUACEnabled();

				m_apipPages = new PluginPage[N_UI_PAGES];

				// These indexes must match the casts in the Home and Settings properties.
				m_apipPages[0] = new HomePage( this );
				m_apipPages[1] = new SettingsPage( this );

				nRC = base.Init(picContainerApp);

				m_bgwFilterSwUpdatesPrimary = new BackgroundWorker();						 
				m_bgwFilterSwUpdatesPrimary.WorkerSupportsCancellation = true;
				m_bgwFilterSwUpdatesPrimary.DoWork += new DoWorkEventHandler(FilterSwUpdatesPrimaryWorker);
				m_bgwFilterSwUpdatesPrimary.RunWorkerCompleted += new RunWorkerCompletedEventHandler(FilteringCompletedPrimary);
				// create the secondary
				m_bgwFilterSwUpdatesSecondary = new BackgroundWorker();						 
				m_bgwFilterSwUpdatesSecondary.WorkerSupportsCancellation = true;
				m_bgwFilterSwUpdatesSecondary.DoWork += new DoWorkEventHandler(FilterSwUpdatesSecondaryWorker);
				m_bgwFilterSwUpdatesSecondary.RunWorkerCompleted += new RunWorkerCompletedEventHandler(FilteringCompletedSecondary);
			}
			catch (PluginException e)
			{
				tsTracer.TraceEvent(TraceEventType.Critical, 0, "{0}", e);
				nRC = (uint)e.Code;
			}
			catch (Exception e)
			{
				tsTracer.TraceEvent(TraceEventType.Critical, 0, "{0}", e);
				nRC = (uint)ReturnCode.CriticalError;
			}

			tsTracer.TraceInformation("[Init] <== nRC [{0}]", nRC);
			return nRC;
		}

		/// <summary>
		/// Tells the XML processor which item types to keep: only machine_depends and swupdate, and
		/// all others are skipped.
		/// </summary>
		private static bool InterestedInItemCallback(string sItem)
		{
			tsTracer.TraceInformation("[InterestedInItemCallback] ==> sItem [{0}]", sItem);
			bool bInterested = false;

			switch (sItem)
			{
				case "machine_depends":
				case "swupdate":
					bInterested = true;
					break;
				default:
					break;
			}

			tsTracer.TraceInformation("[InterestedInItemCallback] <== bInterested [{0}]", bInterested);
			return bInterested;
		}

		/// <summary>
		/// Runs on a worker thread. For each update it checks DependsShow against the machine
		/// dependencies, marks met ones as Presented (never cleared here), and counts updates whose
		/// DependenciesMet flipped. Example: three updates where one goes from unmet to met and two
		/// are unchanged give nChangeCount 1. Cancellation is tested after each update, so a
		/// cancelled pass returns false with only part of the map updated.
		/// </summary>
		private bool FilterSwUpdates(out int nChangeCount, BackgroundWorker bgwFilter)
		{
			tsTracer.TraceInformation("[FilterSwUpdates] ==>");

			bool bRC = true;
			nChangeCount = 0;

			foreach (SwUpdate swu in m_dictSwUpdates.Values)
			{
				tsTracer.TraceInformation("Filtering software update [{0}]", swu.DataId);

				FilterDepends filter = new FilterDepends();
				filter.EventLoggerCallback = new EventLogger(this.EventLoggerCallback);
				bool bMetDepends = filter.CheckDepends(swu.DependsShow, m_dictMachDepends);
				if (bMetDepends)
				{
					swu.Presented = true;
				}

				if (bMetDepends != swu.DependenciesMet)
				{
					nChangeCount++;
					swu.DependenciesMet = bMetDepends;
				}

				if (bgwFilter.CancellationPending == true)
				{
					bRC = false;
					break;
				}
			}

			tsTracer.TraceInformation("[FilterSwUpdates] <== bFinished [{0}] nChangeCount [{1}]",
									  bRC,
									  nChangeCount);

			return bRC;
		}

		/// <summary>
		/// Publishes only after a complete pass, so the published file reflects fresh
		/// DependenciesMet values, and copies persisted flags onto the updates after publishing.
		/// Persist entries whose IDs are missing from the current map raise KeyNotFoundException,
		/// which is logged and skipped. Presented is only raised from persisted data, never
		/// lowered, so a true set by filtering is kept.
		/// </summary>
		private void FilterSwUpdatesPrimaryWorker(Object oSender, DoWorkEventArgs args)
		{
			tsTracer.TraceInformation("[FilterSwUpdatesPrimaryWorker] ==>");

			BackgroundWorker bgwFilter = (BackgroundWorker)oSender;
			int nChangeCount;
			bool bRC = FilterSwUpdates(out nChangeCount, bgwFilter);

			if (bRC == true)
			{
				tsTracer.TraceInformation("m_dictSwUpdatePersistData.Count [{0}]",
										  m_dictSwUpdatePersistData.Count);

				if (PublishExtConsumerData() == true)
				{
					Util.BroadcastMessage(m_nSwUpdateDataPublishedWinMsg,
										  /* wParam */ 0,
										  /* lParam */ 0);
				}

				foreach (SwUpdatePersistData persistData in m_dictSwUpdatePersistData.Values)
				{
					try
					{
						SwUpdate swu = m_dictSwUpdates[persistData.DataId];

						swu.Ignore = persistData.Ignore;
						swu.Downloaded = persistData.Downloaded;
						swu.Installed = persistData.Installed;

						if (persistData.Presented == true)
						{
							// update only once its been set
							swu.Presented = true;
						}

						swu.Viewed = persistData.Viewed;

						tsTracer.TraceEvent(TraceEventType.Verbose, 0, "[{0}] Ignore [{1}] Viewed [{2}]",
											swu.DataId,
											swu.Ignore,
											swu.Viewed);
					}
					catch (KeyNotFoundException e)
					{
						tsTracer.TraceEvent(TraceEventType.Warning, 0, "{0}", e);
					}
				}

				// Result 0 only marks success; the completion handler just traces it.
				args.Result = 0;
			}
			else
			{
				tsTracer.TraceInformation("Cancelling background worker bgwFilter.");
				args.Cancel = true;
			}

			tsTracer.TraceInformation("[FilterSwUpdatesPrimaryWorker] <==");
		}

		/// <summary>
		/// Writes an RSS-style file, SwUpdateItems.xml in the updates XML folder, with one item per
		/// update whose DependenciesMet is true, carrying its DataId as data_id. It then stores the
		/// file path under Publishing. Returns true only if every step succeeded, and the broadcast
		/// depends on that. A PluginException is only traced; other exceptions also go to the event
		/// logger.
		/// </summary>
		private bool PublishExtConsumerData()
		{
			tsTracer.TraceInformation("[PublishExtConsumerData] ==> m_dtPrivotixXmlPubDate [{0}]",
									  m_dtPrivotixXmlPubDate);

			bool bPublished = false;

			try
			{
				// Publish the applicable updates for external consumption.
				string sPublishSubdir = Util.GetUpdatesXmlDir();

				// Open the publishing file.
				string sPublishedDataPath = sPublishSubdir + @"\" + "SwUpdateItems.xml";

				RssXmlPublisher publisher = new RssXmlPublisher(DateTime.Now, sPublishedDataPath);

				// Write a minimalistic RSS header.
				publisher.BeginPublishing("Privotix software update data item list generated by the TSS SwUpdates plugin module.",
										   "1.0",
										   "Privotix Software Update Data Items",
										   "Software update data items that apply to this system.");

				foreach (SwUpdate swu in m_dictSwUpdates.Values)
				{
					if (swu.DependenciesMet == true)
					{
						tsTracer.TraceInformation("Applicable update found: ID [{0}] Name [{1}]",
												  swu.DataId,
												  swu.Name);
												  
						Dictionary<string, string> dictAttr =
							new Dictionary<string, string>();

						dictAttr.Add("data_id", swu.DataId);

						string sTitle = "Software Update Data Item: " + swu.Name;

						publisher.WriteChannelItem(sTitle, dictAttr);						
					}
				}

				publisher.EndPublishing();

				WriteProperty(S_PUBLISHING, S_PUBLISHED_DATA_PATH, sPublishedDataPath);

				bPublished = true;
			}
			catch (PluginException pe)
			{
				tsTracer.TraceEvent(TraceEventType.Warning, 0, "PluginException! [{0}]", pe.Message);
			}
			catch (Exception e)
			{
				tsTracer.TraceEvent(TraceEventType.Error,
									0,
									"[PublishExtConsumerData] Exception! [{0}]",
									e.Message);
				EventLoggerCallback(SeverityLevel.Warning, e.ToString());
			}

			tsTracer.TraceInformation("[PublishExtConsumerData] <== bPublished [{0}]", bPublished);
			return bPublished;
		}

		/// <summary>
		/// Same filtering as the primary worker, but with no publishing or flag restore. The change
		/// count becomes Result for FilteringCompletedSecondary.
		/// </summary>
		private void FilterSwUpdatesSecondaryWorker(Object oSender, DoWorkEventArgs args)
		{
			tsTracer.TraceInformation("[FilterSwUpdatesSecondaryWorker] ==>");

			BackgroundWorker bgwFilter = (BackgroundWorker)oSender;
			int nChangeCount;
			bool bRC = FilterSwUpdates(out nChangeCount, bgwFilter);

			if (bRC == true)
			{
				args.Result = nChangeCount;
			}
			else
			{
				tsTracer.TraceInformation("Cancelling background worker bgwFilter.");
				args.Cancel = true;
			}

			tsTracer.TraceInformation("[FilterSwUpdatesSecondaryWorker] <==");
		}

		/// <summary>
		/// An empty stored job ID means there is no download to rejoin. Otherwise the field is
		/// cleared before HomePage.RejoinDownload is tried, so unless BitsJobGuid is set again,
		/// Save persists an empty ID and a later pass will not retry.
		/// </summary>
		private bool CheckDownloadInProgress()
		{
			tsTracer.TraceInformation("[CheckDownloadInProgress] ==>");

			bool bDownloadInProgress = false;

			string sSoftwareDownloadID = BitsJobGuid;
			tsTracer.TraceInformation("sSoftwareDownloadID [{0}]", sSoftwareDownloadID);

			if (sSoftwareDownloadID != "")
			{
				m_sBitsJobGuid = "";	// prevents successful nested call to CheckDownloadInProgress
										//	if overall checking sequence is extended in the future
				bDownloadInProgress = Home.RejoinDownload( sSoftwareDownloadID );
			}
			tsTracer.TraceInformation("[CheckDownloadInProgress] <== bDownloadInProgress [{0}]",
									  bDownloadInProgress);
			return bDownloadInProgress;
		}

		/// <summary>
		/// A stored UpdateIndex above zero signals an install sequence to resume. The stored ID
		/// list is split on whitespace, each ID is looked up, and the list plus index go to
		/// HomePage.RejoinInstall. Any exception, such as a missing list or an ID no longer in the
		/// map, is logged, clears all installer state through ResetInstaller and makes the result
		/// false.
		/// </summary>
		private bool CheckInstallInProgress()
		{
			tsTracer.TraceInformation("[CheckInstallInProgress] ==>");

			bool bInstallInProgress = false;

			try
			{
				int nUpdateIndex = UpdateIndex;
				tsTracer.TraceInformation("nUpdateIndex [{0}]", nUpdateIndex);

				if ( nUpdateIndex > 0 )
				{
					string sUpdateGuids = UpdatesToInstall;
					tsTracer.TraceInformation("sUpdateGuids [{0}]", sUpdateGuids);

					string[] asUpdateGuids = sUpdateGuids.Split();

					if ( asUpdateGuids.Length > 0 )
					{
						List<SwUpdate> swuList = new List<SwUpdate>(asUpdateGuids.Length);
						foreach( string sUpdateGuid in asUpdateGuids )
						{
							SwUpdate swu = GetUpdateFromID(sUpdateGuid);

							swuList.Add(swu);
						}

						Home.RejoinInstall(swuList, nUpdateIndex);
						bInstallInProgress = true;

					} // asUpdateGuids.Length > 0
				} // nUpdateIndex > 0
			}
			catch (Exception e)
			{
				tsTracer.TraceEvent(TraceEventType.Error,
									0,
									"[CheckInstallerInProgress] Exception! [{0}]",
									e.Message);

				ResetInstaller();
			}
			tsTracer.TraceInformation("[CheckInstallerInProgress] <== bInstallInProgress [{0}]",
									  bInstallInProgress);
			return bInstallInProgress;
		}

		/// <summary>
		/// The indexer throws KeyNotFoundException for an unknown ID rather than returning null.
		/// </summary>
		public SwUpdate GetUpdateFromID(string sSoftwareUpdateID)
		{
			tsTracer.TraceInformation("[GetUpdateFromID] ==> sSoftwareUpdateID [{0}]",
									  sSoftwareUpdateID);
			SwUpdate swu = m_dictSwUpdates[sSoftwareUpdateID];
			tsTracer.TraceInformation("[GetUpdateFromID] <== ");

			return swu;
		}

		/// <summary>
		/// Silently deletes downloaded packages of updates that are not applicable or are ignored.
		/// An update whose package path cannot be built is logged and skipped. It runs after
		/// filtering, so DependenciesMet is current.
		/// </summary>
		private void PurgeObsoletePackages()
		{
			tsTracer.TraceInformation("[PurgeObsoletePackages] ==>");

			foreach (SwUpdate swu in SwUpdatesList)
			{
				// Purge any packages for software updates that don't apply or are
				// otherwise ignored.
				if (swu.DependenciesMet == false || swu.Ignore == true)
				{
					tsTracer.TraceInformation("Checking package for software update {0}", swu.DataId);

					string sPackagePath;
					try
					{
						sPackagePath = SwUpdatesPlugin.GetPackageFilePath(swu)[2];
					}
					catch (Exception e)
					{
						tsTracer.TraceEvent(TraceEventType.Warning, 0, "{0}", e);
						continue;
					}

					if (File.Exists(sPackagePath))
					{
						DeletePackage(sPackagePath,
									  /* bFailSilently */ true);
					}
				}
			}

			tsTracer.TraceInformation("[PurgeObsoletePackages] <==");
		}

		/// <summary>
		/// Runs when the primary worker ends. Only on success does it raise a server refresh event,
		/// purge packages, try to rejoin a download (or, if none, an install) and report new
		/// updates. PluginReady is called in every case, so the host can update its UI.
		/// </summary>
		private void FilteringCompletedPrimary(Object oSender, RunWorkerCompletedEventArgs args)
		{
			tsTracer.TraceInformation("[FilteringCompletedPrimary] ==>");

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
			else
			{
				tsTracer.TraceInformation("args.Result [{0}]",
										  args.Result.ToString());

				m_nNewSwUpdateCount = 0;	// reset count for each new publication

				// The count is reset before the refresh event, so any TrackNewSwUpdates calls made
				// while the event is handled start from zero, and the value read below covers this
				// publication only.
				SwUpdatesChangedEventArgs eventArgs =
					new SwUpdatesChangedEventArgs(null,
												  SwUpdatesChangedEventArgs.ChangeType.N_SERVER_REFRESH);

				OnSwUpdatesChanged(this, eventArgs);

				PurgeObsoletePackages();

				// Rejoin an interrupted download; failing that, an interrupted install.
				bool bDownloadInProgress = CheckDownloadInProgress();
				if ( !bDownloadInProgress )
				{
					CheckInstallInProgress();
				}

				// Example: a count of 1 uses the singular message, and a count of 4 is formatted
				// into the plural one. Zero shows nothing.
				if (m_nNewSwUpdateCount > 0)
				{
					string sUserMsg;
					if (m_nNewSwUpdateCount == 1)
					{
						sUserMsg = SwUpdates.Properties.Resources.YouHaveOneNewSwUpdateMsg;
					}
					else
					{
						sUserMsg = String.Format(SwUpdates.Properties.Resources.YouHaveNewSwUpdatesMsg,
												 m_nNewSwUpdateCount);
					}

					tsTracer.TraceInformation("Sending user message [{0}]", sUserMsg);

					m_picContainerApp.ShowUserMessage(this,
													  SwUpdates.Properties.Resources.PluginCaption ,  
													  sUserMsg,
													  UserMessageFlags.PM_ADD_TO_SYSTEM_TRAY,
													  SeverityLevel.Info);
				}
			}

			// Allow the UI to update itself.
			m_picContainerApp.PluginReady(this);
			tsTracer.TraceInformation("[FilteringCompletedPrimary] <==");
		}

		/// <summary>
		/// Raises N_UPDATES_MODIFIED only when the secondary pass finished and at least one
		/// update's applicability flipped. Cancellation or an error is only traced.
		/// </summary>
		private void FilteringCompletedSecondary(Object oSender, RunWorkerCompletedEventArgs args)
		{
			tsTracer.TraceInformation("[FilteringCompletedSecondary] ==>");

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
			else
			{
				int nChangeCount = (int)args.Result;
				tsTracer.TraceInformation("nChangeCount [{0}]", nChangeCount);

				// Send event only when an applicability change occurs.
				if (nChangeCount > 0)
				{
					SwUpdatesChangedEventArgs eventArgs =
						new SwUpdatesChangedEventArgs(null,
													  SwUpdatesChangedEventArgs.ChangeType.N_UPDATES_MODIFIED);

					OnSwUpdatesChanged(this, eventArgs);
				}
			}
			tsTracer.TraceInformation("[FilteringCompletedSecondary] <==");
		}

		/// <summary>
		/// Enumerates the subkeys of Data Items, one per DataId, and reads five flags for each. A
		/// flag is true only if its read succeeded and the value is nonzero, so a missing value
		/// reads as false. If the enumeration itself fails, nothing is loaded. Loaded entries
		/// overwrite any with the same ID.
		/// </summary>
		private void LoadSwUpdatePersistData()
		{
			tsTracer.TraceInformation("[LoadSwUpdatePersistData] ==>");

			libTMachInfo.CMachInfo machInfo = new libTMachInfo.CMachInfo();
			string[] asAllSubKeys = null;
			libTMachInfo.CMachInfo.ReturnCode nSC = machInfo.EnumRegSubKeys(out asAllSubKeys, RegPath + @"\" + S_DATA_ITEMS);

			ReturnCode nRC = ServiceCodeConvert(nSC, /* not found key -> nRC zero */ ReturnCode.PropertyKeyNotFound);
			if (nSC == libTMachInfo.CMachInfo.ReturnCode.RC_SUCCESS)
			{
				foreach (string sUpdateID in asAllSubKeys)
				{
					SwUpdatePersistData persistData = new SwUpdatePersistData(sUpdateID);

					int nFlag;

					nRC = ReadProperty(S_DATA_ITEMS + @"\" + sUpdateID, S_DOWNLOADED, out nFlag);
					persistData.Downloaded = nRC == ReturnCode.Success && nFlag != 0 ? true : false;

					nRC = ReadProperty(S_DATA_ITEMS + @"\" + sUpdateID, S_IGNORE, out nFlag);
					persistData.Ignore = nRC == ReturnCode.Success && nFlag != 0 ? true : false;

					nRC = ReadProperty(S_DATA_ITEMS + @"\" + sUpdateID, S_INSTALLED, out nFlag);
					persistData.Installed = nRC == ReturnCode.Success && nFlag != 0 ? true : false;

					nRC = ReadProperty(S_DATA_ITEMS + @"\" + sUpdateID, S_PRESENTED, out nFlag);
					persistData.Presented = nRC == ReturnCode.Success && nFlag != 0 ? true : false;

					nRC = ReadProperty(S_DATA_ITEMS + @"\" + sUpdateID, S_VIEWED, out nFlag);
					persistData.Viewed = nRC == ReturnCode.Success && nFlag != 0 ? true : false;

					tsTracer.TraceEvent(TraceEventType.Verbose,
										0,
										"[{0}] Ignore [{1}] Viewed [{2}]",
										persistData.DataId,
										persistData.Ignore,
										persistData.Viewed);

					m_dictSwUpdatePersistData[sUpdateID] = persistData;
				}
			}

			tsTracer.TraceInformation("[LoadSwUpdatePersistData] <== Item count [{0}]",
									  m_dictSwUpdatePersistData.Count);
		}

		/// <summary>
		/// Called from Init. A stored timeout is raised to at least 60 seconds: 10 becomes 60 and
		/// 7200 stays 7200; without a stored value the 10800-second default stays. The notification
		/// level int is cast without a range check.
		/// </summary>
		private void LoadPersistData()
		{
			tsTracer.TraceInformation("[LoadPersistData] ==>");

			LoadSwUpdatePersistData();

			m_sBitsJobGuid = LoadBitsJobGuid();
			tsTracer.TraceInformation( "m_sBitsJobGuid [{0}]", m_sBitsJobGuid );

			//
			// download timeout:
			//
			int nDownloadTimeout = 0;
			ReturnCode nRC = ReadProperty( S_SETTINGS, S_DOWNLOAD_TIMEOUT, out nDownloadTimeout );

			if ( nRC == ReturnCode.Success )
			{
				nDownloadTimeout = Math.Max( nDownloadTimeout, 60 );
				m_nDownloadTimeout = (uint)nDownloadTimeout;
			}

			tsTracer.TraceInformation("m_nDownloadTimeout = [{0}]", m_nDownloadTimeout );

			//
			// notification level (written by the settings page):
			//
			int nNotificationLevel = 0;
			nRC = ReadProperty( S_SETTINGS, S_NOTIFICATION_LEVEL, out nNotificationLevel );

			if ( nRC == ReturnCode.Success )
			{
				m_nNotificationLevel = (NotificationLevelType)nNotificationLevel;
			}

			tsTracer.TraceInformation("m_nNotificationLevel = [{0}]", m_nNotificationLevel );

			tsTracer.TraceInformation("[LoadPersistData] <==");
		}

		/// <summary>
		/// Reads through ReadUserProperty, matching the WriteUserProperty call in Save, where the
		/// other settings use ReadProperty.
		/// </summary>
		private string LoadBitsJobGuid()
		{
			string sPersistedBitsJobGuid = "";

			ReadUserProperty(S_SETTINGS, S_SOFTWARE_DOWNLOAD_ID, out sPersistedBitsJobGuid);

			return sPersistedBitsJobGuid;
		}

		/// <summary>
		/// Raises SwUpdatesChanged synchronously on the calling thread, and only when there is at
		/// least one subscriber.
		/// </summary>
		private void OnSwUpdatesChanged(object oSender, SwUpdatesChangedEventArgs args)
		{
			tsTracer.TraceInformation("[OnSwUpdatesChanged] ==> oSender [{0}]", oSender);

			if (SwUpdatesChanged != null)
			{
				tsTracer.TraceInformation("Raising event!");
				SwUpdatesChanged(oSender, args);
			}

			tsTracer.TraceInformation("[OnSwUpdatesChanged] <==");
		}

		/// <summary>
		/// Raises NotificationLevelChanged synchronously with only the sender, and only when there
		/// is at least one subscriber.
		/// </summary>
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

		/// <summary>
		/// Creates the shared package folder, with any missing parents, if it is absent; an
		/// existing folder is left as it is.
		/// </summary>
		private void PrepareDownloadArea()
		{
			tsTracer.TraceInformation("[PrepareDownloadArea] ==>");

			if (!Directory.Exists(m_sDownloadDir))
			{
				Directory.CreateDirectory(m_sDownloadDir);
				tsTracer.TraceInformation("Created directory [{0}]", m_sDownloadDir);
			}

			tsTracer.TraceInformation("[PrepareDownloadArea] <==");
		}

		/// <summary>
		/// Rejects new data with Busy while either worker runs, because ProcessXmlData replaces the
		/// maps they enumerate. Empty data ends as EmptyDataFromServer and invalid XML as XmlError,
		/// through the PluginException catch.
		/// </summary>
		public override UInt32 ProcessServerData(string sServerData)
		{
			tsTracer.TraceInformation("[ProcessServerData] ==>");

			UInt32 nRC = 0;
			try
			{
				ProcessServerDataStateCheck();

				if (m_bgwFilterSwUpdatesPrimary.IsBusy == true || m_bgwFilterSwUpdatesSecondary.IsBusy == true)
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
				nRC = (uint)ReturnCode.CriticalError;
			}

			tsTracer.TraceInformation("[ProcessServerData] <== nRC [{0}]", nRC);
			return nRC;
		}

		/// <summary>
		/// Replaces both maps from the parsed items. A duplicate DataId makes Add throw; that and
		/// any other non-plugin exception are sent to the event logger and swallowed. The method
		/// then returns normally, possibly with the update map already replaced and the dependency
		/// map not. If the reader cannot be created nothing changes, and the reader is closed in
		/// every case.
		/// </summary>
		private void ProcessXmlData(string sServerData)
		{
			tsTracer.TraceInformation("[ProcessXmlData] ==> sServerData [{0}]", sServerData);

			if (sServerData.Length == 0)
			{
				PluginException e = new PluginException(ReturnCode.EmptyDataFromServer,
														"sServerData cannot be empty!");
				throw e;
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
						PluginException e = new PluginException(ReturnCode.XmlError,
																"Invalid server XML data!");
						throw e;
					}

					// Get the XML data
					m_dtPrivotixXmlPubDate = processor.PublishDate;
					m_dictSwUpdates = new Dictionary<string, SwUpdate>(processor.SwUpdatesList.Count);
					foreach ( SwUpdate swu in processor.SwUpdatesList )
					{
						tsTracer.TraceInformation("Adding software update [{0}] to map",
												  swu.DataId);

						m_dictSwUpdates.Add( swu.DataId, swu );
					}

					m_dictMachDepends = new Dictionary<string, MachDepends>(processor.MachDependsList.Count);
					foreach ( MachDepends machDepends in processor.MachDependsList )
					{
						tsTracer.TraceInformation("Adding dependency [{0}] to dictionary",
												  machDepends.DataId);

						m_dictMachDepends.Add( machDepends.DataId, machDepends );
					}
				}
			}
			catch (PluginException)
			{
				throw;
			}
			catch (Exception e)
			{
				string sErrMsg = string.Format("Error processing Software Update XML data [{0}]",
											   e.Message);

				EventLoggerCallback(SeverityLevel.Error, sErrMsg);
			}
			finally
			{
				processor.CloseXmlReader();
			}

			tsTracer.TraceInformation("[ProcessXmlData] <==");
		}

		/// <summary>
		/// Starts a secondary pass only while the plugin is started and no worker is running;
		/// otherwise it does nothing. Always returns 0.
		/// </summary>
		public override UInt32 RefreshUI()
		{
			tsTracer.TraceInformation("[RefreshUI] ==>");
			UInt32 nRC = 0;

			if (State == RunState.STARTED &&
				m_bgwFilterSwUpdatesPrimary.IsBusy == false &&
				m_bgwFilterSwUpdatesSecondary.IsBusy == false)
			{
				m_bgwFilterSwUpdatesSecondary.RunWorkerAsync();
			}

			tsTracer.TraceInformation("[RefreshUI] <== nRC [{0}]", nRC);
			return nRC;
		}

		/// <summary>
		/// StorePersistData runs first so the map holds the current flags. Then every entry,
		/// including ones for updates no longer listed, is written as five 0/1 ints under Data
		/// Items\&lt;DataId&gt;. The job ID goes through WriteUserProperty and base.Save runs last;
		/// exceptions become return codes as in Init.
		/// </summary>
		public override UInt32 Save()
		{
			tsTracer.TraceInformation("[Save] ==>");

			uint nRC = 0;
			try
			{
				nRC = StorePersistData();

				foreach (SwUpdatePersistData persistData in m_dictSwUpdatePersistData.Values)
				{
					string sKeyName = S_DATA_ITEMS + @"\" + persistData.DataId;

					int nFlag = persistData.Downloaded ? 1 : 0;
					WriteProperty(sKeyName, S_DOWNLOADED, nFlag);

					nFlag = persistData.Ignore ? 1 : 0;
					WriteProperty(sKeyName, S_IGNORE, nFlag);

					nFlag = persistData.Installed ? 1 : 0;
					WriteProperty(sKeyName, S_INSTALLED, nFlag);

					nFlag = persistData.Presented ? 1 : 0;
					WriteProperty(sKeyName, S_PRESENTED, nFlag);

					nFlag = persistData.Viewed ? 1 : 0;
					WriteProperty(sKeyName, S_VIEWED, nFlag);
				}

				WriteUserProperty(S_SETTINGS, S_SOFTWARE_DOWNLOAD_ID, m_sBitsJobGuid);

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
				nRC = (uint)ReturnCode.CriticalError;
			}

			tsTracer.TraceInformation("[Save] <== nRC [{0}]", nRC);
			return nRC;
		}

		/// <summary>
		/// base.Start runs first. The busy check keeps RunWorkerAsync from being called on a
		/// running worker, which BackgroundWorker rejects with InvalidOperationException.
		/// </summary>
		public override UInt32 Start()
		{
			tsTracer.TraceInformation("[Start] ==>");

			UInt32 nRC = 0;
			try
			{
				nRC = base.Start();

				if (m_bgwFilterSwUpdatesPrimary.IsBusy == true || m_bgwFilterSwUpdatesSecondary.IsBusy == true)
				{
					tsTracer.TraceEvent(TraceEventType.Warning, 0, "A background worker thread is already running!");
					nRC = (uint)ReturnCode.Busy;
				}
				else
				{
					tsTracer.TraceInformation("Starting background worker thread...");
					m_bgwFilterSwUpdatesPrimary.RunWorkerAsync();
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
				nRC = (uint)ReturnCode.CriticalError;
			}

			tsTracer.TraceInformation("[Start] <== nRC [{0}]", nRC);
			return nRC;
		}

		/// <summary>
		/// CancelAsync only requests a stop. A worker sees it at its next per-update check in
		/// FilterSwUpdates, and its completion handler still runs. After Stop the update list stays
		/// empty until ProcessServerData supplies new data.
		/// </summary>
		public override UInt32 Stop(ActionCode bSuspend)
		{
			tsTracer.TraceInformation("[Stop] ==>");

			UInt32 nRC = 0;
			try
			{
				nRC = base.Stop(bSuspend);

				if (m_bgwFilterSwUpdatesPrimary.IsBusy == true)
				{
					tsTracer.TraceInformation("m_bgwFilterSwUpdatesPrimary is active, cancelling...");
					m_bgwFilterSwUpdatesPrimary.CancelAsync();
				}

				if (m_bgwFilterSwUpdatesSecondary.IsBusy == true)
				{
					tsTracer.TraceInformation("m_bgwFilterSwUpdatesSecondary is active, cancelling...");
					m_bgwFilterSwUpdatesSecondary.CancelAsync();
				}

				// new maps: a worker still filtering goes on over the old ones
				m_dictSwUpdates = new Dictionary<string, SwUpdate>();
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
				nRC = (uint)ReturnCode.CriticalError;
			}

			tsTracer.TraceInformation("[Stop] <== nRC [{0}]", nRC);
			return nRC;
		}

		/// <summary>
		/// Copies the five flags of every current update into the persist map, replacing entries
		/// with the same DataId. Always returns 0.
		/// </summary>
		private uint StorePersistData()
		{
			tsTracer.TraceInformation("[StorePersistData] ==>");

			uint nRC = 0;

			// NOTE: We don't delete persist data entries, so that it stays known which
			// updates were shown to the user.
			foreach (SwUpdate swu in SwUpdatesList)
			{
				tsTracer.TraceInformation("Adding software update [{0} v:{1} d:{2}] to persistent list",
										  swu.DataId,
										  swu.Viewed,
										  swu.Ignore);

				SwUpdatePersistData persistData = new SwUpdatePersistData(swu.DataId);

				persistData.Downloaded = swu.Downloaded;
				persistData.Ignore = swu.Ignore;
				persistData.Installed = swu.Installed;
				persistData.Presented = swu.Presented;
				persistData.Viewed = swu.Viewed;

				m_dictSwUpdatePersistData[ swu.DataId ] = persistData;
			}

			tsTracer.TraceInformation("[StorePersistData] <== nRC [{0}]", nRC);
			return nRC;
		}

		/// <summary>
		/// Counts an update as new only if it has not been viewed and either all updates are
		/// reported or it is critical. Example: at the critical-only level, three unviewed updates
		/// with one critical add 1.
		/// </summary>
		public void TrackNewSwUpdates(SwUpdate swu)
		{
			tsTracer.TraceEvent(TraceEventType.Verbose,
								0,
								"[TrackNewSwUpdates] ==> m_nNewSwUpdateCount [{0}]",
								m_nNewSwUpdateCount);

			if (swu.Viewed == false)
			{
				if (m_nNotificationLevel == NotificationLevelType.NL_ALL_SWUPDATES || swu.Critical == true)
				{
					m_nNewSwUpdateCount++;
				}
			}

			tsTracer.TraceEvent(TraceEventType.Verbose,
								0,
								"[TrackNewSwUpdates] <== m_nNewSwUpdateCount [{0}]",
								m_nNewSwUpdateCount);
		}

		/// <summary>
		/// Deletes the three Installer values, so the next CheckInstallInProgress finds no install
		/// to resume.
		/// </summary>
		public void ResetInstaller()
		{
			tsTracer.TraceInformation("[ResetInstaller] ==>");

			DeleteProperty(S_INSTALLER, S_MANUAL_INSTALL_REQ);
			DeleteProperty(S_INSTALLER, S_UPDATES_TO_INSTALL);
			DeleteProperty(S_INSTALLER, S_UPDATE_INDEX);

			tsTracer.TraceInformation("[ResetInstaller] <==");
		}

		/// <summary>
		/// Reads the exit code stored for one update under Data Items\&lt;id&gt;, the same subkey
		/// that holds its flags.
		/// </summary>
		public int GetInstallerExitCode(string sUpdateID)
		{
			tsTracer.TraceInformation("[GetInstallerExitCode] ==> sUpdateID [{0}] ",
									  sUpdateID);

			int nExitCode = 0;
			string sSubKeyPath =
				S_DATA_ITEMS + @"\" + sUpdateID;

			ReadProperty(sSubKeyPath, S_INSTALLER_EXIT_CODE, out nExitCode);
			tsTracer.TraceInformation("[GetInstallerExitCode] <== nExitCode [{0}]",
									  nExitCode);

			return nExitCode;
		}

		/// <summary>
		/// Writes the exit code next to the update's flags; Save neither writes nor removes this
		/// value.
		/// </summary>
		public void SaveInstallerExitCode(string sUpdateID, int nExitCode)
		{
			tsTracer.TraceInformation("[SaveInstallerExitCode] ==> sUpdateID [{0}] nExitCode [{1}]",
									  sUpdateID,
									  nExitCode);

			string sKeyName = S_DATA_ITEMS + @"\" + sUpdateID;
			WriteProperty(sKeyName, S_INSTALLER_EXIT_CODE, nExitCode);

			tsTracer.TraceInformation("[SaveInstallerExitCode] <==");
		}
	}	// class SwUpdatesPlugin
}	// namespace SwUpdates
