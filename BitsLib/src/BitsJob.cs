using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// Wrapper class for managing Background File Transfer
/// </summary>
namespace BitsLib
{
    ///<summary>
    ///    Wrapper class for managing Background File Transfer
    ///</summary>
    public class BitsJob
    {
        #region Private vars
        private static TraceSource tsTracer = new TraceSource("BitsLib");
        IBackgroundCopyJob m_job;
        #endregion Private vars

        #region Interop calls
        [DllImport("kernel32.dll")]
        private static extern UInt32 GetThreadLocale();
        #endregion Interop calls

        #region Methods

        internal BitsJob(IBackgroundCopyJob job)
        {
            tsTracer.TraceInformation("[BitsJob] ==>");

            m_job = job;

            tsTracer.TraceInformation("[BitsJob] <==");
        }

        public void Cancel()
        {
            tsTracer.TraceInformation("[Cancel] ==>");

            m_job.Cancel();

            tsTracer.TraceInformation("[Cancel] <==");
        }

        public void Resume()
        {
            tsTracer.TraceInformation("[Resume] ==>");

            m_job.Resume();

            tsTracer.TraceInformation("[Resume] <==");
        }

        public void Complete()
        {
            tsTracer.TraceInformation("[Complete] ==>");

            m_job.Complete();

            tsTracer.TraceInformation("[Complete] <==");
        }

        ///<summary>
        ///    Get the display name (NOT the job ID) for this job.
        ///</summary>
        public string GetName()
        {
            tsTracer.TraceInformation("[GetName] ==>");

            string sName;
            m_job.GetDisplayName(out sName);

            tsTracer.TraceInformation("[GetName] <== sName [{0}]", sName);

            return sName;
        }

        ///<summary>
        ///    Get the description set for this job.
        ///</summary>
        public string GetDescription()
        {
            tsTracer.TraceInformation("[GetDescription] ==>");

            string sDescription;
            m_job.GetDescription(out sDescription);

            tsTracer.TraceInformation("[GetDescription] <== sName [{0}]", sDescription);

            return sDescription;
        }

        ///<summary>
        ///    Get the current job state.
        ///</summary>
        public BG_JOB_STATE GetState()
        {
            tsTracer.TraceInformation("[GetState] ==>");

            BG_JOB_STATE JobState = BG_JOB_STATE.BG_JOB_STATE_UNKNOWN;
            m_job.GetState(out JobState);

            tsTracer.TraceInformation("[GetState] <== jobstate [{0}]", JobState.ToString());

            return JobState;
        }

        ///<summary>
        ///    Get the progress struct for the job.
        ///</summary>
        public BG_JOB_PROGRESS GetProgress()
        {
            BG_JOB_PROGRESS progress;

            m_job.GetProgress(out progress);

            return progress;
        }

        ///<summary>
        ///    Retrieve the last known error from BITS.
        ///</summary>
        public int GetError()
        {
            tsTracer.TraceInformation("[GetError] ==>");

            // Retrieve the error
            IBackgroundCopyError downloadError;
            m_job.GetError(out downloadError);
            BG_ERROR_CONTEXT context;
            int nErrorCode = 0;
            downloadError.GetError(out context, out nErrorCode);

            tsTracer.TraceInformation("[GetError] <== errcontext [{0}] nErrorCode [{1:x}]", context.ToString(), nErrorCode);

            return nErrorCode;
        }

        ///<summary>
        /// Compute the current thread language ID for use with GetErrorDescription
        ///</summary>
        private UInt32 GetThreadLangID()
        {
            tsTracer.TraceInformation("[GetThreadLangID] ==>");

            uint nUserLangID = GetThreadLocale() & 0x0000FFFF;

            tsTracer.TraceInformation("[GetThreadLangID] <== nUserLangID [0x{0:x}]", nUserLangID);

            return nUserLangID;
        }

        ///<summary>
        ///    Retrieve a human readable description of the last known BITS error.
        ///</summary>
        public string GetErrorMsg()
        {
            tsTracer.TraceInformation("[GetErrorMsg] ==>");

            string sErrorDescription = "Undefined";
            try
            {
                IBackgroundCopyError downloadError;
                m_job.GetError(out downloadError);
                downloadError.GetErrorDescription(this.GetThreadLangID(), out sErrorDescription);
            }
            catch (Exception ex)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "[GetErrorMsg] exception! [{0}]", ex.Message);
                sErrorDescription = ex.Message;
            }

            tsTracer.TraceInformation("[GetErrorMsg] <== sErrorDescription [{0}]", sErrorDescription);

            return sErrorDescription;
        }

        ///<summary>
        ///    Percentage complete as a value from 0-100
        ///</summary>
        public int ComputePercentComplete()
        {
            tsTracer.TraceInformation("[ComputePercentComplete] ==>");

            int nPercentComplete = 0;

            BG_JOB_PROGRESS prog;
            m_job.GetProgress(out prog);
            if (prog.BytesTotal != BitsManager.BG_SIZE_UNKNOWN)
            {
                // Guard against divide by zero
                if (prog.BytesTotal > 0)
                {
                    nPercentComplete = (int)((prog.BytesTransferred * 100) / prog.BytesTotal);
                }
            }

            tsTracer.TraceInformation("[ComputePercentComplete] <== nPercentComplete [{0}]", nPercentComplete);

            return nPercentComplete;
        }
        #endregion Methods
    }
}
