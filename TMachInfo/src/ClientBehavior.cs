/*
 * Reads alert and software-update item states from the registry and keeps only those that differ
 * from the state last saved under the reported-items key. ProcessPluginData fills the shared list
 * m_listItemStatuses, BuildQueryString turns that list into text, and SaveLastReportedItemStates
 * writes the same states back as the new baseline for the next comparison. The list only grows
 * within an instance, so calling ProcessPluginData twice adds entries again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using libTMachInfo;
using Microsoft.Win32;
namespace TMachInfo
{
    /// <summary>
    /// The ClientBehavior class is used to process plugin states
    /// and then "pass" of the interpreted states to TSU web-services websites.
    /// </summary>
    public class ClientBehavior
    {
        private const string S_DOWNLOADED_KEY = "Downloaded";
        private const string S_INSTALLED_KEY = "Installed";
        private const string S_LAST_STATUS = "LastStatus";
        private const string S_PRESENTED_KEY = "Presented";
        private const string S_VIEWED_KEY = "Viewed";
        private const string S_PLUGIN_REGPATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\Solvimex\TSU\Plugins";
        private const string S_ALERTS_REGPATH = S_PLUGIN_REGPATH + @"\alerts\Data Items";
        private const string S_SWUPDATES_REGPATH = S_PLUGIN_REGPATH + @"\swupdates\Data Items";
        private const string S_REPORTED_ITEM_REGPATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\Solvimex\TSU\Reported\Data Items";
        /// <summary>
        /// Holds only the changed items found by ProcessAlerts and ProcessSwUpdates; it is both the
        /// source of the query string and of the states saved as last reported.
        /// </summary>
        private List<ItemStatus> m_listItemStatuses = new List<ItemStatus>();
   
        #region Public Methods

        /// <summary>
        /// This function builds a string to send to the TSU web-services host.
        /// </summary>
        /// <returns>string</returns>
        public string BuildQueryString()
        {
            // The item count is only a starting capacity; the builder grows as entries are
            // appended.
            System.Text.StringBuilder strbuild =
                new System.Text.StringBuilder(m_listItemStatuses.Count);

            foreach (ItemStatus item in m_listItemStatuses)
            {
                // Each item becomes "ID:type:state;" with the state as its enum integer, so two
                // changed items give two such segments in list order, and an empty list gives an
                // empty string.
                strbuild.Append(String.Concat(item.ItemID, ":",
                    item.TypeAsChar, ":", (int)item.State, ";"));
            }

            return strbuild.ToString();
        }

        private ItemStatus.eItemState GetAlertStatus(string sAlertID)
        {
            ItemStatus.eItemState state = ItemStatus.eItemState.NotApplicable;
            string strRegDataItemPath = S_ALERTS_REGPATH + @"\" + sAlertID;
            
            try
            {
                // A value stored in a non-string form makes the cast throw; the catch then returns
                // whatever state was set so far.
                string strStatus = (string)Registry.GetValue(strRegDataItemPath, S_PRESENTED_KEY, null);
                if (strStatus == "1")
                {
                    state = ItemStatus.eItemState.Presented;
                }  
               
                // Checked after Presented so that Viewed wins when both flags are "1"; with
                // neither flag set the result stays NotApplicable.
                strStatus = (string)Registry.GetValue(strRegDataItemPath, S_VIEWED_KEY, null);
                if (strStatus == "1")
                {
                    state = ItemStatus.eItemState.Viewed;
                }
            }
            catch (Exception exc)
            {
            }

            return state;
        }

        private ItemStatus.eItemState GetItemStateLastReported(string sItemID)
        {
            ItemStatus.eItemState state = ItemStatus.eItemState.NotApplicable;

            try
            {
                string strDataItemPath = S_REPORTED_ITEM_REGPATH + @"\" + sItemID;
                // Registry.GetValue returns null when the key or value is absent, so an item never
                // saved reads as NotApplicable.
                string strStatus = (string)Registry.GetValue(strDataItemPath, S_LAST_STATUS, null);

                if (strStatus != null)
                {
                    // Enum.Parse accepts either the enum name or its number; a string matching
                    // neither throws and is swallowed, leaving NotApplicable.
                    state = (ItemStatus.eItemState)Enum.Parse(typeof(ItemStatus.eItemState), strStatus);
                }
            }
            catch (Exception exc)
            {
            }

            return state;
        }

        /// <summary>
        /// Meant to follow ProcessPluginData; it saves only the changed items in the list, so
        /// unchanged items keep their earlier saved state.
        /// </summary>
        public void SaveLastReportedItemStates()
        {
            // save these reported pstates to the registry
            foreach (ItemStatus item in m_listItemStatuses)
            {
                SetItemStateLastReported(item);
            }
        }

        private void SetItemStateLastReported(ItemStatus itemStatus)
        {
            try
            {
                string strDataItemPath = S_REPORTED_ITEM_REGPATH + @"\" + itemStatus.ItemID;
                // The enum value is not an int, so Registry.SetValue stores its string form, which
                // GetItemStateLastReported parses back.
                Registry.SetValue(strDataItemPath, S_LAST_STATUS, itemStatus.State);
            }
            catch (Exception exc)
            {
            }
        }

        private bool ProcessAlert(out ItemStatus itemStatus, string sAlertID)
        {
            itemStatus = null;
            bool bAdded = false;

            var state = GetAlertStatus(sAlertID);
            var oldState = GetItemStateLastReported(sAlertID);

            // For example, current Viewed against saved Presented gives a new entry, while Viewed
            // against Viewed, or NotApplicable against no saved value, gives none.
            if (state != oldState)
            {
                bAdded = true;
                itemStatus = new ItemStatus(sAlertID, ItemStatus.eItemType.Alert, state);   
            }

            return bAdded;
        }

        private void ProcessAlerts()
        {
            CCmdReg cmdReg = new CCmdReg();
            string[] subKeys = null;
            // On any return code other than RC_SUCCESS the loop is skipped and no alerts are
            // added.
            CMachInfo.ReturnCode rc = cmdReg.EnumRegSubKeys(ref subKeys, S_ALERTS_REGPATH);

            if (rc == CMachInfo.ReturnCode.RC_SUCCESS)
            {
                // 'subKeys' is an array of string items each representing the registry alert item name (or alertID)
                foreach (var alert in subKeys)
                {
                    ItemStatus itemStatus;

                    if (ProcessAlert(out itemStatus, alert))
                    {
                        // itemStatus is non-null only when ProcessAlert returned true, so only
                        // changed alerts reach the list.
                        m_listItemStatuses.Add(itemStatus);
                    }
                }
            }
        }

        private ItemStatus.eItemState GetSwUpdateStatus(string sSwUpdateID)
        {
            ItemStatus.eItemState state = ItemStatus.eItemState.NotApplicable;
            string strRegDataItemPath = S_SWUPDATES_REGPATH + @"\" + sSwUpdateID;

            try
            {
                string strStatus = (string)Registry.GetValue(strRegDataItemPath, S_PRESENTED_KEY, null);
                if (strStatus == "1")
                {
                    state = ItemStatus.eItemState.Presented;
                }

                strStatus = (string)Registry.GetValue(strRegDataItemPath, S_VIEWED_KEY, null);
                if (strStatus == "1")
                {
                    state = ItemStatus.eItemState.Viewed;
                }

                // Later checks override earlier ones, giving the order Installed over Downloaded
                // over Viewed over Presented; an update with Viewed and Installed both "1" reports
                // Installed.
                strStatus = (string)Registry.GetValue(strRegDataItemPath, S_DOWNLOADED_KEY, null);
                if (strStatus == "1")
                {
                    state = ItemStatus.eItemState.Downloaded;
                }

                strStatus = (string)Registry.GetValue(strRegDataItemPath, S_INSTALLED_KEY, null);
                if (strStatus == "1")
                {
                    state = ItemStatus.eItemState.Installed;
                }
            }
            catch (Exception exc)
            {
            }

            return state;
        }

        private bool ProcessSwUpdate(out ItemStatus itemStatus, string sSwUpdateID)
        {
            bool bAdded = false;
            itemStatus = null;

            var state = GetSwUpdateStatus(sSwUpdateID);
            var oldState = GetItemStateLastReported(sSwUpdateID);

           
            // The same change test as for alerts, so an update is sent only when its state moved
            // since the last save.
            if (state != oldState)
            {
                bAdded = true;
                itemStatus = new ItemStatus(sSwUpdateID, ItemStatus.eItemType.SoftwareUpdate, state);
            }

            return bAdded;
        }

        private void ProcessSwUpdates()
        {
            CCmdReg cmdReg = new CCmdReg();
            string[] subKeys = null;
            // Failure to enumerate the swupdates key leaves the list as it was after alerts.
            CMachInfo.ReturnCode rc = cmdReg.EnumRegSubKeys(ref subKeys, S_SWUPDATES_REGPATH);

            if (rc == CMachInfo.ReturnCode.RC_SUCCESS)
            {
                // 'subKeys' is an array of string items each representing the registry swupdates item name (or swupdateID)
                foreach (var swUpdate in subKeys)
                {
                    ItemStatus itemStatus;

                    if (ProcessSwUpdate(out itemStatus, swUpdate))
                    {
                        m_listItemStatuses.Add(itemStatus);
                    }
                }
            }
        }

        public void ProcessPluginData()
        {
            // Alerts are processed first, so their entries come before update entries in the query
            // string.
            ProcessAlerts();    // read alert plugin data states
            ProcessSwUpdates(); // read sw update plugin data states
        }

        #endregion
    }

}
