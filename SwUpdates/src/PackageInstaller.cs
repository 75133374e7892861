/*
 * Runs downloaded update packages one after another as separate installer processes, driven by a
 * one-second DispatcherTimer instead of blocking on each process. InitiateInstall filters the
 * shared update list for a multi-update session, seeds a Success exit code for each remaining
 * update and starts the timer; ContinueInstall restarts the timer from a given index. On each tick
 * the exit code of a finished installer is recorded, and ProcessNextInstall then launches the next
 * package after its MD5 check and any reboot prompt. This goes on until the list runs out, a
 * launch fails or the user declines. Afterwards VerifyInstallations reads the saved exit codes
 * back from the plugin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PrivotixXmlData;
using Microsoft.Win32;
using PluginLib;

namespace SwUpdates
{
    internal class PackageInstaller
    {
        private static TraceSource tsTracer = new TraceSource("SwUpdates.PackageInstaller");
        private const int FilePathPart = 2;

        private SwUpdatesPlugin m_piSwUpdates;
        private HomePage m_pipHome;
        private List<SwUpdate> m_listSwUpdates;
        /// <summary>
        /// Index of the next update to launch. After a launch it points one past the running
        /// installer, and the tick relies on that offset.
        /// </summary>
        private int m_nNextInstallerIndex;
        /// <summary>
        /// Set when the user declines a reboot or declines to let an installer run. The next idle
        /// tick then stops the timer without launching anything more.
        /// </summary>
        private bool m_bCancelledByUser;
        /// <summary>
        /// Created together with the object, so it ticks on the dispatcher of the constructing
        /// thread, and the Tick handler can work with m_pipHome directly.
        /// </summary>
        private DispatcherTimer m_timerInstallerMonitor = new DispatcherTimer();
        /// <summary>
        /// Non-null from a launch until the first tick that sees the process has exited;
        /// InstallInProgress reports from this field.
        /// </summary>
        private Process m_pInstallerInProgress;
        /// <summary>
        /// InitiateInstall sets this only when two or more updates remain after filtering, and
        /// ContinueInstall sets it from the list size. VerifyInstallations checks exit codes only
        /// when it is true.
        /// </summary>
        private bool m_bMultiUpdate;

        internal PackageInstaller(List<SwUpdate> listSwUpdates, HomePage pipHome, SwUpdatesPlugin piSwUpdates)
        {
            tsTracer.TraceInformation("[PackageInstaller] ==> listSwUpdates [{0}] pipHome [{1}] piSwUpdates [{2}]", listSwUpdates, pipHome, piSwUpdates);

            m_listSwUpdates = listSwUpdates;
            m_pipHome = pipHome;
            m_piSwUpdates = piSwUpdates;

            // With a one-second interval, an installer that has finished is noticed within about a
            // second.
            m_timerInstallerMonitor.Interval = new TimeSpan(0, 0, 1); // 1 second
            m_timerInstallerMonitor.Tick += new EventHandler(InstallerTimer_Tick);

            tsTracer.TraceInformation("[PackageInstaller] <==");
        }

        // 
        // method to prepare Install ALL Updates
        //
        public void InitiateInstall()
        {
            tsTracer.TraceInformation("[InitiateInstall] ==> m_listSwUpdates [{0}]", m_listSwUpdates);

            int nUpdatesFound = m_listSwUpdates.Count;          // count # of update BEFORE refining list

            m_piSwUpdates.ResetInstaller();
            // Filtering applies only when several updates were found; a single update is installed
            // as it is.
            if (nUpdatesFound > 1)
            {
                tsTracer.TraceInformation("Processing a multi-update installation");

                m_listSwUpdates.RemoveAll(swu => !EligibleForMultiInstall(swu));

                // Example: three updates are found and two need a reboot, so one remains. Install
                // All is then disabled and the exception tells the user to install individually,
                // carrying ReturnCode.Success rather than an error code.
                if (m_listSwUpdates.Count < 2)
                {
                    m_pipHome.DisableInstallAll();

                    string sMessage = Properties.Resources.InstallUpdatesIndividually;
                    
                    throw new PluginException(ReturnCode.Success, sMessage);
                }

                m_bMultiUpdate = true;
            }

            // ManualInstallRequired is true whenever filtering removed any update, for example
            // when 3 are found and 2 are kept.
            m_piSwUpdates.ManualInstallRequired = (m_listSwUpdates.Count == nUpdatesFound) ? false : true;
            m_piSwUpdates.UpdateIndex = m_nNextInstallerIndex = 0;
            m_bCancelledByUser = false;

            // create list of IDs to install all in this session
            StringBuilder sbDataIDs = new StringBuilder();

            foreach (SwUpdate swu in m_listSwUpdates)
            {
                string sDataId = swu.DataId.ToString();
                sbDataIDs.AppendFormat("{0} ", sDataId);
                // Each ID starts out as Success. A failed or declined launch overwrites its entry
                // with CriticalError, while updates after a failure are never attempted and keep
                // Success.
                m_piSwUpdates.SaveInstallerExitCode(sDataId, (int)ReturnCode.Success);
            }

            // The IDs are separated by spaces, and VerifyInstallations splits them again later.
            m_piSwUpdates.UpdatesToInstall = sbDataIDs.ToString().TrimEnd();

            // The first tick finds no installer running and calls ProcessNextInstall, which
            // launches index 0.
            m_timerInstallerMonitor.Start();

            // The page stays disabled until the finally block of InitiateInstall(SwUpdate) sets
            // IsEnabled back to true.
            m_pipHome.IsEnabled = false;

            tsTracer.TraceInformation("[InitiateInstall] <==");
        }

        //
        // method to prepare the process to resume installation from a point in list.
        //
        public void ContinueInstall(int nUpdateIndex)
        {
            tsTracer.TraceInformation("[ContinueInstall] ==> nUpdateIndex [{0}]", nUpdateIndex);

            // A running timer means a sequence is still active, and moving the index under it
            // would skip or repeat entries, so the call is rejected as Busy.
            if (m_timerInstallerMonitor.IsEnabled)
            {
                throw new PluginException(ReturnCode.Busy, Properties.Resources.InstallFailure);
            }

            m_nNextInstallerIndex = nUpdateIndex;
            m_bCancelledByUser = false;
            // Unlike InitiateInstall, no filtering happens here; multi-update mode follows only
            // the list size.
            m_bMultiUpdate = (m_listSwUpdates.Count > 1) ? true : false;

            tsTracer.TraceInformation("m_bMultiUpdate [{0}]", m_bMultiUpdate);

            m_timerInstallerMonitor.Start();
            m_pipHome.IsEnabled = false;

            tsTracer.TraceInformation("[ContinueInstall] <==");
        }

        //
        // eMMC does not like simultaneous package depackaging, we have to filter out those PrivotixInstaller dependency which has no relationship.
        //
        private bool EligibleForMultiInstall(SwUpdate swu)
        {
            tsTracer.TraceInformation("[EligibleForMultiInstall] ==> swu [{0}]", swu);

            //
            // Reboot Required update should not be included in multi-install process since we can 
            // only reboot our device once.
            //
            bool bIneligible = (swu.Category == SwUpdate.CategoryType.OSUI || swu.RebootReq == true || CompPkgInfo.IsTCInstaller(SwUpdatesPlugin.GetPackageFilePath(swu)[FilePathPart])) ? true : false;

            tsTracer.TraceInformation("[EligibleForMultiInstall] <== bIneligible [{0}]", bIneligible);
            return !bIneligible;
        }

        private void InstallerTimer_Tick(object sender, EventArgs e)
        {
            tsTracer.TraceInformation("[InstallerTimer_Tick] ==> m_pInstallerInProgress [{0}]", m_pInstallerInProgress);

            bool bInstallInProgress = false;

            try
            {
                // is there an installer in progress
                if (m_pInstallerInProgress != null)
                {
                    // 
                    // Did installer finish running?
                    // 

                    // Existing installer is done
                    if (m_pInstallerInProgress.HasExited)
                    {
                        tsTracer.TraceInformation("Installer process has exited with code [{0}] m_nInstallerIndex [{1}]", m_pInstallerInProgress.ExitCode, m_nNextInstallerIndex);

                        // ProcessNextInstall increments the index when it launches, so the
                        // finished installer sits one position back. Launching index 0 leaves the
                        // index at 1, and the exit code is saved for entry 0.
                        SwUpdate swu = m_listSwUpdates[m_nNextInstallerIndex - 1];
                        m_piSwUpdates.SaveInstallerExitCode(swu.DataId.ToString(), m_pInstallerInProgress.ExitCode);

                        // Dropping the reference lets this same tick go on to launch the next
                        // package.
                        m_pInstallerInProgress.Dispose();
                        m_pInstallerInProgress = null;
                    }
                    else
                    {
                        tsTracer.TraceInformation("Installer process [{0}] is still running", m_pInstallerInProgress.Id);
                        bInstallInProgress = true;
                    }
                }

                // still installing
                if (!bInstallInProgress)
                {
                    // user cancelled installer at reboot prompt
                    if (m_bCancelledByUser)
                    {
                        // A user cancellation ends the sequence without launching any further
                        // updates.
                        m_timerInstallerMonitor.Stop();
                    }
                    // haven't started install, or an installation has ended, so time to figure what to do next
                    // start next install if there are more updates
                    else if (!ProcessNextInstall())
                    {
                        // otherwise, we are done
                        tsTracer.TraceInformation("Stopping Installer Monitor timer...");
                        // ProcessNextInstall returns false both when the list is exhausted and
                        // when a launch fails, so a failed package ends the sequence and later
                        // updates are not attempted.
                        m_timerInstallerMonitor.Stop();
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only traced and the timer is left as it was, so if it is still
                // running the next tick repeats the check.
                tsTracer.TraceEvent(TraceEventType.Error, 0, "[InstallerTimer_Tick] Exception! [{0}]", ex.ToString());
            }

            // The UI is refreshed only while no installer is running, and the first argument
            // becomes true once the timer has stopped.
            if (!bInstallInProgress)
            {
                // ui.  RE-ENABLED ONLY IF EVERYTHING IS DONE
                m_pipHome.UpdateUIForInstall(m_timerInstallerMonitor.IsEnabled ? false : true, false);
            }

            // last time status - 
            if (!m_timerInstallerMonitor.IsEnabled)
            {
                // After Stop no further ticks arrive, so this runs once, on the tick that ended
                // the sequence.
                m_pipHome.InstallComplete(m_bCancelledByUser);
            }

            tsTracer.TraceInformation("[InstallerTimer_Tick] <==");
        }

        // 
        // method to continue installation until the list of updated are exhausted.
        //
        private bool ProcessNextInstall()
        {
            tsTracer.TraceInformation("[ProcessNextInstall] ==> m_listSwUpdates [{0}]", m_listSwUpdates);

            bool bInstallStarted = false;

            // more updates to install
            if ((m_listSwUpdates != null) && (m_listSwUpdates.Count > m_nNextInstallerIndex))
            {
                tsTracer.TraceInformation("m_listSwUpdates.Count [{0}]", m_listSwUpdates.Count);
                // The update at the current index is launched and the post-increment moves the
                // index past it even if the launch fails. UpdateIndex therefore always names the
                // next untried entry.
                bInstallStarted = InitiateInstall(m_listSwUpdates[m_nNextInstallerIndex++]);
                m_piSwUpdates.UpdateIndex = m_nNextInstallerIndex;
            }

            tsTracer.TraceInformation("[ProcessNextInstall] <== bInstallStarted [{0}]", bInstallStarted);
            return bInstallStarted;
        }

        //
        // method to start the Installer process.
        //
        private bool InitiateInstall(SwUpdate swu)
        {
            tsTracer.TraceInformation("[InitiateInstall] ==> swu [{0}]", swu);

            // Declared outside the try block so the FileInvalid handler can delete the file that
            // failed verification.
            string sPackageFilePath = "";
            bool bInstallStarted = false;
            try
            {
                string[] sPackagePath = SwUpdatesPlugin.GetPackageFilePath(swu);
                sPackageFilePath = sPackagePath[FilePathPart];

                // validate package integrity, MD5
                bool bPackageVerified = VerifyPackage(swu.PackageHash, sPackageFilePath);

                // A mismatch raises PluginException with FileInvalid, which the catch below turns
                // into an error message and deletes the package.
                if (!bPackageVerified)
                {
                    throw new PluginException(ReturnCode.FileInvalid, Properties.Resources.PackageVerifyFailedMsg);
                }

                // reboot prompting
                if (RebootPrompt(swu))
                {
                    m_pipHome.Cursor = Cursors.Wait;

                    // Test installer will send different processing path, So I need to code special to 
                    // allow test run installer.
                    swu.Installed = true;
                    StringBuilder sbArgs = new StringBuilder(swu.SetupArgs);
                    // For test installers "-test" is appended, with a separating space only when
                    // SetupArgs is non-empty. For example, "/q" becomes "/q -test" and an empty
                    // string becomes "-test".
                    if (  (CompPkgInfo.IsTCInstaller(SwUpdatesPlugin.GetPackageFilePath(swu)[FilePathPart]))  )
                    {
                        if (sbArgs.Length > 0)
                        {
                            sbArgs.Append(" ");
                        }
                        sbArgs.Append("-test");
                    }

                    m_pInstallerInProgress = LaunchDownloadPackage(sPackageFilePath, sbArgs.ToString());
                    // Once an installer is running, the container's next scheduled action is moved
                    // one hour ahead.
                    m_pipHome.Container.SetNextActionDate(DateTime.Now.AddHours(1));

                    bInstallStarted = true;
                }
                else
                {
                    // the user declined the reboot: the installation stops here
                    m_bCancelledByUser = true;
                }
            }
            catch (PluginException pex)
            {
                //
                //  Show General Failure Status
                //
                m_piSwUpdates.DisplayMessage(Properties.Resources.PluginCaption, pex.Message, SeverityLevel.Error);
       
                // Only a failed hash check deletes the package; other plugin errors keep the file.
                if (pex.Code == ReturnCode.FileInvalid)
                {
                    m_piSwUpdates.DeletePackage(sPackageFilePath, false);
                }
            }
            catch (System.ComponentModel.Win32Exception w32ex)
            {
                // 1223: the user declined to let the installer run
                if (w32ex.NativeErrorCode == 1223)
                {
                    // The flag also lowers the message shown below from Error to Info, and it
                    // makes the next tick stop the timer.
                    m_bCancelledByUser = true;
                }
   
                //
                //  Show General Failure Status
                //
                m_piSwUpdates.DisplayMessage(Properties.Resources.PluginCaption, w32ex.Message, m_bCancelledByUser ? SeverityLevel.Info : SeverityLevel.Error);

            }
            catch (Exception ex)
            {

                //
                //  Show General Failure Status
                //
                m_piSwUpdates.DisplayMessage(Properties.Resources.PluginCaption, ex.Message, SeverityLevel.Error);
            }
            finally
            {
                // localhandings at error/success
                m_pipHome.Cursor = Cursors.Arrow;
                // The finally block runs on every path, so the page is re-enabled and the cursor
                // restored whether or not the installer started.
                m_pipHome.IsEnabled = true;

                // an update that never ran has not succeeded
                if (!bInstallStarted)
                {
                    // Overwrites the seeded Success, so VerifyInstallations fails a multi-update
                    // session when a package failed its hash check, had its reboot declined or
                    // could not be launched.
                    m_piSwUpdates.SaveInstallerExitCode(swu.DataId.ToString(), (int)ReturnCode.CriticalError);
                }
            }

            tsTracer.TraceInformation("[InitiateInstall] <== bInstallStarted [{0}]", bInstallStarted);
            return bInstallStarted;
        }

        /// <summary>
        /// In multi-update mode, checks each ID saved in UpdatesToInstall against its recorded exit
        /// code and fails on the first code other than Success, Reboot or UserIgnored.
        /// Single-update sessions return true without checking anything.
        /// </summary>
        public bool VerifyInstallations()
        {
            tsTracer.TraceInformation("[VerifyInstallations] ==> m_bMultiUpdate [{0}]", m_bMultiUpdate);

            bool bOK = true;
            if (m_bMultiUpdate)
            {
                // Split() with no arguments splits on whitespace, which matches the
                // space-separated list built in InitiateInstall.
                string[] sUpdateSessionIDs = m_piSwUpdates.UpdatesToInstall.Split();

                foreach (string sUpdateSessionID in sUpdateSessionIDs)
                {
                    tsTracer.TraceInformation("Checking exit code for update ID [{0}]", sUpdateSessionID);

                    int updateResultCode = m_piSwUpdates.GetInstallerExitCode(sUpdateSessionID);
               
                    // pass failure if result code is not success or reboot required. 
                    bOK = (updateResultCode == (int)ReturnCode.Success ||
                           updateResultCode == (int)ReturnCode.Reboot ||
                           updateResultCode == (int)ReturnCode.UserIgnored) ? true : false;

                    // Breaking here keeps the failing result in bOK; without it, a later success
                    // would overwrite it.
                    if (!bOK)
                    {
                        break;
                    }
                }
            }

            tsTracer.TraceInformation("[VerifyInstallations] <== bOK [{0}]", bOK);
            return bOK;
        }

        public bool CancelledByUser
        {
            get { return m_bCancelledByUser; }
            set { m_bCancelledByUser = value; }
        }
 
        public bool InstallInProgress
        {
            // Stays true after the process exits, until the next tick records its exit code and
            // clears the reference.
            get { return (m_pInstallerInProgress == null) ? false : true; }
        }

        public bool MultiUpdate
        {
            get { return m_bMultiUpdate; }
        }

        private Process LaunchDownloadPackage(string sPackagePath, string sPackageArgs)
        {
            tsTracer.TraceInformation("[LaunchDownloadPackage] ==> sPackagePath [{0}] sPackageArgs [{1}]", sPackagePath, sPackageArgs);

            Process pInstaller = PluginLib.Util.StartProcess(sPackagePath, sPackageArgs, "", false);

            tsTracer.TraceInformation("[LaunchDownloadPackage] <== pInstaller [{0}]", pInstaller);
            return pInstaller;
        }

        // Return TRUE if no reboot is required or the customer answers "Yes". 
        // Return FALSE if the customer answers "No".
        private bool RebootPrompt(SwUpdate swu)
        {
            tsTracer.TraceInformation("[RebootPrompt] ==> swu [{0}]", swu);

            bool bRC = true;

            // The box is shown only for reboot-required updates, and any answer other than Yes
            // counts as No.
            if (swu.RebootReq == true)
            {
                bRC = (PluginLib.MessageBox.Show(Properties.Resources.RebootReqPrompt, Properties.Resources.PluginCaption, MessageBoxButton.YesNo, MessageBoxImage.Question, null, true) == MessageBoxResult.Yes);
            }

            tsTracer.TraceInformation("[RebootPrompt] <== bRC [{0}]", bRC);
            return bRC;
        }

        //
        // method to verify downloaded file if it matches its MD5 hash
        //
        private bool VerifyPackage(byte[] abPackageHash, string sPackageFilePath)
        {
            tsTracer.TraceInformation("[VerifyPackage] ==> abPackageHash [{0}] sPackageFilePath [{1}]", abPackageHash, sPackageFilePath);

            bool bRC = false;
            try
            {
                var abFileHash = PluginLib.Util.ComputeMD5Digest(sPackageFilePath);
                // Every exception, including the two thrown here and the one from a null expected
                // hash, is caught below. Each failure therefore returns false with a warning
                // trace.
                if (abFileHash.Length != abPackageHash.Length)
                {
                    throw new Exception("abFileHash.Length != abPackageHash.Length");
                }

                // Once the lengths match, the bytes are compared one by one, and the first
                // differing byte fails the check.
                for (int i = 0; i < abFileHash.Length; i++)
                {
                    if (abFileHash[i] != abPackageHash[i])
                    {
                        throw new Exception("abFileHash != abPackageHash");
                    }
                }

                bRC = true;
            }
            catch (Exception ex)
            {
                tsTracer.TraceEvent(TraceEventType.Warning, 0, "{0}", ex);
            }

            tsTracer.TraceInformation("[VerifyPackage] <== bRC [{0}]", bRC);
            return bRC;
        }
    }
}
