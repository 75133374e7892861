using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Threading;
using System.Runtime.InteropServices;

/// <summary>
/// Wrapper class for Background File Transfer
/// </summary>
namespace BitsLib
{
    public class BitsManager
    {
        // Declare trace source
        private static TraceSource tsTracer = new TraceSource("BitsLib");

        public const UInt64 BG_SIZE_UNKNOWN = 0xFFFFFFFFFFFFFFFF;

        #region Public members
        public delegate void JobStatusChangeDelegate(object oSender, BitsJob job);
        #endregion Public members

        #region Public methods
        ///<summary>
        ///    Constructor for use if callback is not required
        ///</summary>
        public BitsManager()
        {
            tsTracer.TraceInformation("[BitsManager] ==>");

            m_bcm = new BackgroundCopyManager() as IBackgroundCopyManager;

            tsTracer.TraceInformation("[BitsManager] <==");
        }

        ///<summary>
        ///    Constructor to allow using callbacks
        ///</summary>
        ///<param name="ctrlUI">
        ///    A valid UserControl to marshall callbacks back to the main thread.
        ///    Without this callback delegates will not execute in the UI context of this control.
        ///</param>
        public BitsManager(UserControl ctrlUI, JobStatusChangeDelegate dlgJobStatusChange)
        {
            tsTracer.TraceInformation("[BitsManager] ==> ctrlUI [{0}] dlgJobStatusChange [{1}]", ctrlUI, dlgJobStatusChange);

            m_ctrlUI = ctrlUI;
            m_dlgJobStatusChange = dlgJobStatusChange;

            m_bcm = new BackgroundCopyManager() as IBackgroundCopyManager;

            tsTracer.TraceInformation("[BitsManager] <==");
        }

        ///<summary>
        ///    Create a new transfer job.
        ///    A job can have multiple files.
        ///    Once a job, and any files, are added the Job can be resumed.
        ///</summary>
        public string CreateJob(string sJobName, string sJobDescription, BG_FILE_INFO[] arFiles, UInt32 nDownloadTimeout)
        {
            tsTracer.TraceInformation("[CreateJob] ==> sJobName [{0}] sJobDescription [{1}] arFiles [{2}] nDownloadTimeout [{3}]", sJobName, sJobDescription, arFiles, nDownloadTimeout);

            if (m_job != null)
            {
                throw new InvalidOperationException("BindToJob() called when m_job not null!");
            }

            // Create the job
            m_bcm.CreateJob(sJobName, BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out m_jobID, out m_job);

            try
            {
                // Add a description
                m_job.SetDescription(sJobDescription);

                // Add file(s) to job
                m_job.AddFileSet((uint)arFiles.Length, arFiles);

                // Set callbacks
                BindCallbacks(m_job);

                // Set retry delay to 600 seconds (10 minutes)
                m_job.SetMinimumRetryDelay(600);

                // Set the download timeout
                m_job.SetNoProgressTimeout(nDownloadTimeout);
            }
            catch (Exception)
            {
                // a job that can't be set up is not left queued, and a new one can be created
                CancelJob(true);
                ReleaseJob(false);
                throw;
            }

            string sJobGuid = m_jobID.ToString();

            tsTracer.TraceInformation("[CreateJob] <== Job ID [{0}]", sJobGuid);

            return sJobGuid;
        }

        ///<summary>
        ///    Rebind to a job which was previously created.
        ///    Note that a UserControl object and delegate must have been provided
        ///    to the constructor for callbacks to execute.
        ///</summary>
        public BitsJob BindToJob(string sJobGuid)
        {
            tsTracer.TraceInformation("[BindToJob] ==> sJobGuid [{0}] m_dlgJobStatusChange [{1}]", sJobGuid, m_dlgJobStatusChange);

            BitsJob job = null;

            if (m_job != null)
            {
                throw new InvalidOperationException("BindToJob() called when m_job not null!");
            }

            try
            {
                m_jobID = new Guid(sJobGuid);
                m_bcm.GetJob(ref m_jobID, out m_job);
                if (m_job != null)
                {
                    // Set callbacks
                    if (m_dlgJobStatusChange != null)
                    {
                        BindCallbacks(m_job);
                    }

                    // Create a BitsJob we can return
                    job = new BitsJob(m_job);
                }
            }
            catch (Exception ex)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "[BindToJob] exception! [{0}]", ex.Message);
            }

            tsTracer.TraceInformation("[BindToJob] <== bJobFound [{0}]", job);

            return job;
        }

        public void ReleaseJob(bool bDisableCallbacks)
        {
            tsTracer.TraceInformation("[ReleaseJob] ==> bDisableCallbacks [{0}]", bDisableCallbacks);

            if (m_job != null)
            {
                try
                {
                    // Before releasing, make sure that the callback is disabled
                    // so as not to leak memory. It is not necessary to do this
                    // if the notification interface pointer is NULL.
                    if (bDisableCallbacks)
                    {
                        m_job.SetNotifyFlags((uint)BG_JOB_NOTIFICATION_TYPE.BG_NOTIFY_DISABLE);
                        m_job.SetNotifyInterface(null);
                    }
                }
                catch (Exception ex)
                {
                    tsTracer.TraceEvent(TraceEventType.Warning, 0, "[ReleaseJob] exception [{0}]", ex.Message);
                }

                // m_job is a com object created externally
                // we must release it to decrement the reference count and allow
                // the GC to cleanup
                Marshal.ReleaseComObject(m_job);

                m_job = null;
            }

            tsTracer.TraceInformation("[ReleaseJob] <==");
        }

        ///<summary>
        ///    OPTIONAL: Release BACKGROUND FILE TRANSFER objects.
        ///    JobManager does not require this be called but releasing objects is good programming practice.
        ///</summary>
        public void Release(bool bDisableCallbacks)
        {
            tsTracer.TraceInformation("[Release] ==> bDisableCallbacks [{0}]", bDisableCallbacks);

            ReleaseJob(bDisableCallbacks);

            if (m_bcm != null)
            {
                // m_bcm is a com object created externally
                // we must release it to decrement the reference count and allow
                // the GC to cleanup
                Marshal.ReleaseComObject(m_bcm);

                m_bcm = null;
            }

            tsTracer.TraceInformation("[Release] <==");
        }
        #endregion Public methods

        #region Private methods
        ///<summary>
        ///    This routine forces the UI manager window to invoke the user
        ///    supplied dialog box (via the delegate).
        ///
        ///    Invoking allows us to cross threads and satisfy Windows message passing
        ///    requirements.
        ///</summary>
        private void InvokeJobStatusDelegate(IBackgroundCopyJob job)
        {
            tsTracer.TraceInformation("[InvokeJobStatusDelegate] ==> m_ctrlUI [{0}] m_dlgJobStatusChange [{1}]", m_ctrlUI, m_dlgJobStatusChange);

            if ((m_ctrlUI != null) && (m_dlgJobStatusChange != null))
            {
                object[] oParams = new object[2];
                oParams[0] = this;
                oParams[1] = new BitsJob(job);
                m_ctrlUI.Dispatcher.Invoke(
                    new JobStatusChangeDelegate(m_dlgJobStatusChange),
                    oParams);
            }
            else
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "[InvokeJobStatusDelegate] m_dlgJobStatusChange is null!");
            }

            tsTracer.TraceInformation("[InvokeJobStatusDelegate] <==");
        }

        /// <summary>
        /// Basic initialization for callbacks
        /// </summary>
        private void BindCallbacks(IBackgroundCopyJob job)
        {
            tsTracer.TraceInformation("[BindCallbacks] ==>");

            // Set a callback interface for incoming events
            BitsCallback callback = new BitsCallback();
            callback.JobModified += new EventHandler<BitsCallback.NotificationEventArgs>(OnJobModifiedEvent);
            callback.JobError += new EventHandler<BitsCallback.NotificationEventArgs>(OnJobErrorEvent);
            callback.JobTransferred += new EventHandler<BitsCallback.NotificationEventArgs>(OnJobTransferredEvent);

            job.SetNotifyInterface(callback);

            // Set notification flags
            UInt32 flags = (uint)BG_JOB_NOTIFICATION_TYPE.BG_NOTIFY_JOB_TRANSFERRED |
                             (uint)BG_JOB_NOTIFICATION_TYPE.BG_NOTIFY_JOB_ERROR |
                             (uint)BG_JOB_NOTIFICATION_TYPE.BG_NOTIFY_JOB_MODIFICATION;

            job.SetNotifyFlags(flags);

            tsTracer.TraceInformation("[BindCallbacks] <==");
        }
        #endregion Private methods

        #region Event handlers
        ///<summary>
        ///    BITS event handler for the job modified event
        ///</summary>
        void OnJobModifiedEvent(object sender, BitsCallback.NotificationEventArgs e)
        {
            tsTracer.TraceInformation("[OnJobModifiedEvent] ==> thread ID [{0}]", Thread.CurrentThread.ManagedThreadId);

            InvokeJobStatusDelegate(e.Job);

            tsTracer.TraceInformation("[OnJobModifiedEvent] <== thread ID [{0}]", Thread.CurrentThread.ManagedThreadId);
        }

        ///<summary>
        ///    BITS event handler for the job error event
        ///</summary>
        void OnJobErrorEvent(object sender, BitsCallback.NotificationEventArgs e)
        {
            tsTracer.TraceInformation("[OnJobErrorEvent] ==> thread ID [{0}]", Thread.CurrentThread.ManagedThreadId);

            BitsJob job = new BitsJob(e.Job);
            job.GetError();

            InvokeJobStatusDelegate(e.Job);

            tsTracer.TraceInformation("[OnJobErrorEvent] <==");
        }

        ///<summary>
        ///    BITS event handler for the job transferred event
        ///</summary>
        void OnJobTransferredEvent(object sender, BitsCallback.NotificationEventArgs e)
        {
            tsTracer.TraceInformation("[OnJobTransferredEvent] ==> thread ID [{0}]", Thread.CurrentThread.ManagedThreadId);

            InvokeJobStatusDelegate(e.Job);

            tsTracer.TraceInformation("[OnJobTransferredEvent] <==");
        }
        #endregion Event handlers

        #region Public methods
        public void CancelJob(bool bCancel)
        {
            tsTracer.TraceInformation("[CancelJob] ==> bCancel [{0}]", bCancel);

            if (m_job != null)
            {
                try
                {
                    if (bCancel)
                    {
                        m_job.Cancel();
                    }
                    else
                    {
                        m_job.Complete();
                    }
                }
                catch (Exception ex)
                {
                    tsTracer.TraceEvent(TraceEventType.Warning, 0, "[CancelJob] exception [{0}]", ex.Message);
                }
            }

            tsTracer.TraceInformation("[CancelJob] <==");
        }
        #endregion Public methods

        #region Private vars
        IBackgroundCopyManager m_bcm;
        IBackgroundCopyJob m_job;
        Guid m_jobID = Guid.Empty;

        UserControl m_ctrlUI;
        JobStatusChangeDelegate m_dlgJobStatusChange;
        #endregion Private vars
    }
}
