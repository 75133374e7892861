/*
 * Lists the parent plugin's alerts, keeping only non-marketing, dependency-met, undeleted ones,
 * and shows the selected alert's details in an embedded browser pane. Init subscribes to the
 * plugin's AlertsChanged event, whose handler sends deletes, undeletes, server refreshes and
 * modifications to RemoveAlert, AddAlert, UpdateUI plus SelectFirstItem, or
 * UpdateUIPreserveSelection. UpdateUI always starts from ResetUI, which empties the list, shows
 * the empty-list placeholder and clears the details. Selection changes go through
 * DisplayAlertDetails, which marks the alert viewed and records the pane's visibility in
 * m_wbLastVisibilityState so Refresh can restore it after minimizing. Keyboard focus on the
 * selected item is set by SetListboxFocus, queued on the dispatcher rather than called inline.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

using PrivotixXmlData;
using PluginLib;
using PluginLibWB;

namespace Alerts
{
	/// <summary>
	/// Matches AlertsChangedHandler below, which uses the sender to skip changes this page raised
	/// itself, as Delete_Click does by passing this to DeleteAlert.
	/// </summary>
	public delegate void AlertsChangedEventHandler(Object oSender, AlertsChangedEventArgs e);
	/// <summary>
	/// Carries only the sender; NotificationLevelChangedHandler below does nothing with it.
	/// </summary>
	public delegate void NotificationLevelChangedEventHandler(Object oSender);

	public partial class HomePage : PluginPage
	{
		private static TraceSource tsTracer = new TraceSource("Alerts.HomePage");

		private const int N_LBOX_VERT_MARGIN = 2;		//	Number of lines above & below selected item

		/// <summary>
		/// Set only by the Plugin constructor; Init, AddAlert and the change handler dereference
		/// it, so they need that constructor to have been used.
		/// </summary>
		private AlertsPlugin m_piAlerts;				//	reference to the plugin that instantiated this class

		// 	our last content visibility state - we want to preserve current state when not visible
		private Visibility m_wbLastVisibilityState;

		public HomePage()
			: base()
		{
			// This path leaves m_piAlerts null; the error trace records that it was taken.
			tsTracer.TraceEvent(TraceEventType.Error, 0, "[HomePage] Empty class constructor should not be used!", new Object[] { });
			InitializeComponent();

			m_wbLastVisibilityState = Visibility.Hidden;
		}

		public HomePage(Plugin piParent)
			: base(piParent)
		{
			tsTracer.TraceInformation("[HomePage] ==>");
			// The cast throws InvalidCastException if the parent is not an AlertsPlugin.
			m_piAlerts = (AlertsPlugin)piParent;
			m_sCaption = Alerts.Properties.Resources.HomePageCaption;
			m_sPageName = "alerts.home";

			InitializeComponent();

			tsTracer.TraceInformation("Listbox ItemHeight not set. See styles instead.");

			tsTracer.TraceInformation("[HomePage] <==");
		}

		public override uint Init(IPluginContainer picContainerApp)
		{
			tsTracer.TraceInformation("[Init] ==>");

			// The base result is what Init returns, since nothing below changes rc.
			uint rc = base.Init(picContainerApp);

			// The page starts empty; data arrives only through a later AlertsChanged event.
			ResetUI();

			// Fires on both showing and hiding; SetListboxFocus returns early when nothing is
			// selected, and Background priority lets pending layout and input finish first.
			this.IsVisibleChanged += (sender, e) =>
			{
				// This needs to be done outside this event handler or else the
				// focus does not visually transition from the Delete button to the selected ListBoxItem.
				this.Dispatcher.BeginInvoke(new Action(SetListboxFocus),
								System.Windows.Threading.DispatcherPriority.Background, null);
			};

			//	register listener for alert change notification
			m_piAlerts.AlertsChanged += AlertsChangedHandler;
			// The subscribed handler is empty, so notification level changes do not affect this
			// page.
			m_piAlerts.NotificationLevelChanged += NotificationLevelChangedHandler;

			tsTracer.TraceInformation("[Init] <== nRC [{0}]", rc);
			return rc;
		}

		public override void Refresh(ActionCode bRefresh)
		{
			switch ( bRefresh )
			{
			// Re-renders the current details through the pane's own TssRefresh.
			case ActionCode.BACKGROUND_RESOLUTION_CHANGED:
				{
					// need to redisplay, in case details have been modified
					// by plugin settings for remove old alerts from display
					m_wbDetails.TssRefresh();
				}
				break;

			case ActionCode.BACKGROUND_MINIMIZED:
				{
					// m_wbLastVisibilityState is left alone here because only DisplayAlertDetails
					// writes it, so the BACKGROUND case restores Visible if an alert was shown and
					// Hidden otherwise.
					m_wbDetails.Visibility = Visibility.Collapsed;
				}
				break;

			case ActionCode.BACKGROUND:
				{
					m_wbDetails.Visibility = m_wbLastVisibilityState;
				}
				break;

			// Every other action code leaves the page untouched.
			default:
				break;
			}

		}//	Refresh

		public override uint Stop(ActionCode bSuspend)
		{
			tsTracer.TraceInformation("[Stop] ==>");

			uint rc = 0;
			// Only SUSPEND stops the details pane; for other codes rc stays 0.
			if (ActionCode.SUSPEND == bSuspend)
			{
				rc = m_wbDetails.TssStop();
			}

			// The list is cleared on every Stop, so alerts reappear only when an AlertsChanged
			// event repopulates it.
			ResetUI();


			tsTracer.TraceInformation("[Stop] <== nRC [{0}]", rc);
			return rc;
		}//	Stop

		public override uint Save()
		{
			tsTracer.TraceInformation("[Save] ==>");
 
			// Nothing is persisted; Save always returns 0.
			uint rc = 0;


			tsTracer.TraceInformation("[Save] <== nRC [{0}]", rc);
			return rc;
		}//	Save

		public override uint Start()
		{
			uint nRC = base.Start();

			// The base result is overwritten, so only the pane's TssStart result reaches the
			// caller.
			nRC = m_wbDetails.TssStart();

			return nRC;
		}//	Start

		private void ResetUI()
		{
			tsTracer.TraceInformation("[ResetUI] ==>");

			m_lbAlerts.Visibility = Visibility.Hidden;
			m_EmptyList.Visibility = Visibility.Visible;
			// ItemsSource is detached before Items.Clear(), since WPF throws
			// InvalidOperationException when Items is changed while an ItemsSource is bound.
			m_lbAlerts.ItemsSource = null;
			m_lbAlerts.Items.Clear();
			m_lbAlerts.IsEnabled = false;
			m_btnDelete.IsEnabled = false;
			// Passing null shows the no-selection message, hides the pane and records Hidden as
			// the visibility to restore.
			DisplayAlertDetails(null);

			tsTracer.TraceInformation("[ResetUI] <==");
		}

		public void UpdateUI(Dictionary<String, Alert>.ValueCollection vcAlerts)
		{
			tsTracer.TraceInformation("[UpdateUI] ==>");
			ResetUI();

			bool bHasNewData = false;

			// For example three alerts, one Marketing and one Deleted, leave a list of one. This
			// ObservableCollection is what RemoveAlert and Delete_Click later cast ItemsSource
			// back to and remove from.
			ObservableCollection<Alert> alts = new ObservableCollection<Alert>(vcAlerts.Where(c => c.Marketing == false && c.DependenciesMet == true && c.Deleted == false));
			// The collection is never null; an empty result keeps the placeholder state ResetUI
			// set up.
			bHasNewData = (alts != null && alts.Count > 0);
			if ( bHasNewData )
			{
				if ( null != m_piAlerts )
				{
					foreach ( Alert alt in alts )
					{
						// Each rebuild passes every displayed alert, so TrackNewAlerts sees the
						// same alert again on later rebuilds.
						m_piAlerts.TrackNewAlerts(alt);
					}
				}

				m_lbAlerts.ItemsSource = null;
				m_lbAlerts.Items.Clear();
				m_lbAlerts.ItemsSource = alts;
				m_lbAlerts.IsEnabled = true;
				m_lbAlerts.Visibility = Visibility.Visible;
				m_EmptyList.Visibility = Visibility.Hidden;
			}

			tsTracer.TraceInformation("[UpdateUI] <==");
		}//	UpdateUI

		private void UpdateUIPreserveSelection(Dictionary<String, Alert>.ValueCollection vcAlerts)
		{
			tsTracer.TraceInformation("[UpdateUIPreserveSelection] ==>");

			// Captured before UpdateUI's ResetUI clears the selection.
			Alert altSelected = GetSelectedAlert();
			UpdateUI(vcAlerts);
			if ( null != altSelected )
			{
				// Reselects by setting SelectedItem to the same object, which only takes effect if
				// that alert passed the filter again.
				SelectAlert(altSelected);
			}
			tsTracer.TraceInformation("[UpdateUIPreserveSelection] <==");
		}
		private void AddAlert(Alert alt)
		{
			tsTracer.TraceInformation("[AddAlert] ==> alt [{0}]", alt);

			// The whole list is rebuilt rather than inserted into, so the restored alert appears
			// in AlertsList order, and is selected only if it passes the filter.
			UpdateUI(m_piAlerts.AlertsList);
			m_lbAlerts.SelectedItem = alt;
			// This needs to be done outside the current layout cycle to prevent an exception - which would take down the plugin.....
			Dispatcher.BeginInvoke(new Action(SetListboxFocus));

			tsTracer.TraceInformation("[AddAlert] <==");
		}
		private void RemoveAlert(Alert alt)
		{
			tsTracer.TraceInformation("[RemoveAlert] ==> alt [{0}]", alt);

			// Removing from the bound ObservableCollection updates the ListBox without a rebuild;
			// removing an alert not in the list changes nothing.
			if ( null != m_lbAlerts.ItemsSource && m_lbAlerts.HasItems )
			{
				ObservableCollection<Alert> alerts = (ObservableCollection<Alert>)m_lbAlerts.ItemsSource;
				alerts.Remove(alt);
			}

			// When the last alert goes, the placeholder and the no-selection details return.
			if ( m_lbAlerts.Items.Count == 0 )
			{
				ResetUI();
			}

			tsTracer.TraceInformation("[RemoveAlert] <==");
		}

        #region UI Update functions
		private string FormatPackageDesc( String htmldesc )
		{
            // Null or empty content yields a blank page with only a background color.
            if( string.IsNullOrEmpty( htmldesc ) )
            {
                // No content. Set to blank background
                return "<html><body style=\"background-color:#D2DCF0\"; scroll=\"no\"></body></html>";
            }

			// The meta charset and style block are prepended to the alert's fragment without html
			// or body wrapping; the scrollbar-* properties are IE-style extensions.
			return "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\" />" +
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
		}//	FormatPackageDesc

		private void DisplayAlertDetails(Alert alt)
		{
			if (tsTracer.Switch.ShouldTrace(TraceEventType.Verbose))
				tsTracer.TraceEvent(TraceEventType.Verbose, 0, "[DisplayAlertDetails] ==> alt [{0}]", alt);

			if ( null == alt )
			{
				m_lblAlertTitle.Text = Alerts.Properties.Resources.NoAlertSelectedMsg;
				m_lblCategory.Text = "";
				m_lblFirstPosted.Text = "";
				m_lblLastUpdated.Text = "";
                // Source is cleared before the blank page loads so the previous alert's content
                // does not stay in the hidden pane.
                m_wbDetails.Source = null;
				m_wbDetails.NavigateToString( FormatPackageDesc(null) );
				m_wbDetails.Visibility = Visibility.Hidden;
			}
			else
			{
				tsTracer.TraceInformation("Marking alert [{0}] as viewed.", alt.Name);
				// Merely selecting marks the shared Alert as viewed, including the automatic
				// selection SelectFirstItem makes after a server refresh.
				alt.Viewed = true;

				m_lblAlertTitle.Text = alt.Name;

				m_lblCategory.Text = alt.Critical? Alerts.Properties.Resources.CriticalAlertMsg : "";
				// Posted and Updated may be null, which leaves the label blank; dates use the
				// current culture's short date format.
				m_lblFirstPosted.Text = (null != alt.Posted) ? Alerts.Properties.Resources.FirstPostedLbl + " " + ((DateTime)alt.Posted).ToShortDateString() : "";
				m_lblLastUpdated.Text = (null != alt.Updated) ? Alerts.Properties.Resources.LastUpdatedLbl + " " + ((DateTime)alt.Updated).ToShortDateString() : "";

				m_wbDetails.Visibility = Visibility.Visible;
				m_wbDetails.NavigateToString( FormatPackageDesc(alt.HtmlDesc) );
			}

			// Refresh's BACKGROUND case restores this value after minimizing.
			m_wbLastVisibilityState = m_wbDetails.Visibility;

			if (tsTracer.Switch.ShouldTrace(TraceEventType.Verbose))
				tsTracer.TraceEvent(TraceEventType.Verbose, 0, "[DisplayAlertDetails] <==");
		}//	DisplayAlertDetails
        #endregion

		internal uint GetActiveAlertCount()
		{
			tsTracer.TraceInformation("[GetActiveAlertCount] ==>");

			// Normally the item count, but a single item that is a String, or an Alert with a null
			// DataId, counts as 0; three alerts give 3.
			uint nActiveAlertCount = (uint)m_lbAlerts.Items.Count;
			if (1 == nActiveAlertCount)
			{
				Object oAlt = m_lbAlerts.Items[0];
				if (oAlt is String)
				{
					nActiveAlertCount = 0;
				}
				else if (oAlt is Alert)
				{
					if (null == ((Alert)oAlt).DataId)
						nActiveAlertCount = 0;
				}
			}

			tsTracer.TraceInformation("[GetActiveAlertCount] <== nActiveAlertCount [{0}]", nActiveAlertCount);
			return nActiveAlertCount;
		}

		private void SelectFirstItem()
		{
			tsTracer.TraceInformation("[SelectFirstItem] ==>");

			// The list is enabled only when UpdateUI found at least one alert; setting index 0
			// raises Alerts_SelectedIndexChanged, which shows and marks that alert.
			if ( m_lbAlerts.IsEnabled )
			{
				try
				{
					m_lbAlerts.SelectedIndex = 0;
					// This needs to be done outside the current layout cycle to prevent an exception - which would take down the plugin.....
					Dispatcher.BeginInvoke(new Action(SetListboxFocus));
				}
				catch ( Exception e )
				{
					tsTracer.TraceEvent(TraceEventType.Warning, 0, "[SelectFirstItem] " + e.Message);
				}
			}
			tsTracer.TraceInformation("[SelectFirstItem] <== SelectedIndex [{0}]", m_lbAlerts.SelectedIndex);
		}

		private Alert GetSelectedAlert()
		{
			tsTracer.TraceInformation("[GetSelectedAlert] ==>");
			Alert alt = null;

			try
			{
				// Nothing selected gives null; a non-Alert item makes the cast throw, which is
				// logged and also gives null.
				if (m_lbAlerts.SelectedIndex < 0)
					return null;

				alt = (Alert)m_lbAlerts.Items[m_lbAlerts.SelectedIndex];
				tsTracer.TraceInformation("alert [{0}]", alt.Name);
            }
            catch ( Exception e )
            {
				tsTracer.TraceEvent(TraceEventType.Warning, 0, "{0}", e);
            }
			tsTracer.TraceInformation("[GetSelectedAlert] <== alert [{0}]", alt);
			return alt;
		}

		public void SelectAlert(Alert alt)
		{
			// alt must be non-null, since its Name is read here.
			tsTracer.TraceInformation("[SelectAlert] ==> alt [{0}]", alt.Name);
			m_lbAlerts.SelectedItem = alt;
			Dispatcher.BeginInvoke(new Action(SetListboxFocus));
			tsTracer.TraceInformation("[SelectAlert] <==");
		}

		public void SetListboxFocus()
		{
			try
			{
				var lb = m_lbAlerts;
                int index = lb.SelectedIndex;
                object alert = lb.SelectedItem;
                // Returns without touching focus when nothing is selected.
                if ( (index < 0) || null == alert )
                {
                    return;
                }
                lb.ScrollIntoView( alert );       // One of ScrollIntoView/Focus is necessary for this not to fail after Stop/Start cycle.
                lb.Focus();
                // The container is null when the item has not been generated; then only the
                // ListBox itself keeps focus.
                var container = (ListBoxItem)lb.ItemContainerGenerator.ContainerFromIndex( index ) ;
                if ( container != null )
                {
                    Keyboard.Focus( container );
                }
			}
            catch
            {
            }
		}
		private void AlertsChangedHandler(Object oSender, AlertsChangedEventArgs args)
		{
			tsTracer.TraceInformation("[AlertsChangedHandler] ==>");

			// Changes whose sender is this page are skipped, since Delete_Click has already
			// removed the item itself.
			if (oSender != this)
			{
				switch (args.Change)
				{
					case AlertsChangedEventArgs.ChangeType.N_ALERT_DELETED:
						RemoveAlert(args.Alert);
						break;

					case AlertsChangedEventArgs.ChangeType.N_ALERT_UNDELETED:
						AddAlert(args.Alert);
						break;

					case AlertsChangedEventArgs.ChangeType.N_SERVER_REFRESH:
						UpdateUI(m_piAlerts.AlertsList);
						// After a server refresh the first alert is selected and therefore marked
						// viewed.
						SelectFirstItem();
						break;

                    case AlertsChangedEventArgs.ChangeType.N_ALERTS_MODIFIED:
						// Modified alerts keep the current selection across the rebuild.
						UpdateUIPreserveSelection( m_piAlerts.AlertsList );
                        break;

                    default:
                        // Any unknown change type throws back into the code raising the event.
                        throw new NotSupportedException( "Unrecognized AlertsChangedEventArgs.ChangeType! " );
				}//	switch
			}//	if oSender

			tsTracer.TraceInformation("[AlertsChangedHandler] <==");

		}//	AlertsChangedHandler

		private void NotificationLevelChangedHandler(object oSender)
		{
		}//	NotificationLevelChangedHandler

		private void Details_Navigating( object sender, NavigatingCancelEventArgs args )
		{
			tsTracer.TraceInformation("[Details_Navigating] ==>");

			// A null Uri, and about:blank below, let the pane navigate normally.
			if ( null == args || null == args.Uri )
			{
				return;
			}
			string sUrl = args.Uri.ToString();
			tsTracer.TraceInformation("URL [{0}]", sUrl);

            if (sUrl != "about:blank")
            {
                // Every other link is cancelled in the pane; only absolute http or https links are
                // opened outside it, while schemes such as mailto or file are only logged.
                args.Cancel = true;
                if ( args.Uri.IsAbsoluteUri &&
                     ( args.Uri.Scheme == Uri.UriSchemeHttp || args.Uri.Scheme == Uri.UriSchemeHttps ) )
                {
                    try
                    {
                        // UseShellExecute is needed for a URL to open in the system's default
                        // handler.
                        System.Diagnostics.Process.Start(
                            new System.Diagnostics.ProcessStartInfo { UseShellExecute = true, FileName = args.Uri.AbsoluteUri });
                    }
                    catch ( Exception e )
                    {
                        // A failure to launch is shown to the user rather than propagated.
                        PluginLib.MessageBox.Show( e.Message, Alerts.Properties.Resources.PluginCaption, MessageBoxButton.OK, MessageBoxImage.Error, null, true );
                    }
                }
                else
                {
                    tsTracer.TraceEvent(TraceEventType.Warning, 0, "[Details_Navigating] Link not opened, unsupported scheme [{0}]", sUrl);
                }
            }

			tsTracer.TraceInformation("[Details_Navigating] <==");
		}

		#region UI Event list handlers
		private void Alerts_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (tsTracer.Switch.ShouldTrace(TraceEventType.Verbose))
				tsTracer.TraceEvent(TraceEventType.Verbose, 0, "[Alerts_SelectedIndexChanged] ==>");

			ListBox lb = (ListBox)sender;
			// Delete is enabled exactly when an item is selected.
			bool bIsItemSelected = (lb.SelectedIndex > -1);	//	0 is valid

			// Enable based on whether there is an item selected, i.e. something highlighted in the list.
			m_btnDelete.IsEnabled = bIsItemSelected;

			Alert alt = GetSelectedAlert();
			// No selection gives null, which shows the no-selection view.
			DisplayAlertDetails(alt);

			if (tsTracer.Switch.ShouldTrace(TraceEventType.Verbose))
				tsTracer.TraceEvent(TraceEventType.Verbose, 0, "[Alerts_SelectedIndexChanged] <==");
		}//	Alerts_SelectedIndexChanged

		private void Settings_LinkClicked(object sender, RoutedEventArgs e)
		{
			tsTracer.TraceInformation("[Settings_LinkClicked] ==>");
			// Switches the host to this plugin's settings page by name.
			m_picContainerApp.SwitchPlugin(m_piAlerts, "alerts.settings");
			tsTracer.TraceInformation("[Settings_LinkClicked] <==");
		}//	Settings_LinkClicked

		private void Delete_Click(object sender, RoutedEventArgs e)
		{
			tsTracer.TraceInformation("[Delete_Click] ==> ");

			try
			{

				Alert alt = GetSelectedAlert();

				// The index is read before removal so the selection can stay at the same position.
				int nSelected = m_lbAlerts.SelectedIndex;
				tsTracer.TraceInformation("nSelected = [{0}]", nSelected);

				ObservableCollection<Alert> alerts;

				// Passing this as sender lets AlertsChangedHandler skip the resulting change, so
				// the local removal below is the only update.
				m_piAlerts.DeleteAlert(this, alt, true);
				if ( null != m_lbAlerts.ItemsSource && m_lbAlerts.HasItems )
				{
					alerts = (ObservableCollection<Alert>)m_lbAlerts.ItemsSource;
					alerts.Remove(alt);
				}

				int nNumRemaining = m_lbAlerts.Items.Count;
				if ( nNumRemaining > 0 )
				{
					// Deleting index 4 of 5 leaves 4 items and selects min(4, 3) = 3, the new last
					// one; deleting index 1 selects the item that followed it.
					m_lbAlerts.SelectedIndex = Math.Min(nSelected, nNumRemaining - 1);
					Dispatcher.BeginInvoke(new Action(SetListboxFocus));
				}
				else
				{
					// With nothing left, the page returns to its empty state.
					ResetUI();
				}
			}
			catch ( Exception exc )
			{
				// Failures are logged and not rethrown, so the click never propagates an
				// exception.
				tsTracer.TraceEvent(TraceEventType.Warning, 0, "{0}", exc);
			}
			tsTracer.TraceInformation("[Delete_Click] <== ");

		}//	Delete_Click
		#endregion

	}//	partial class HomePage
}
