/*
 * Receives BITS job notifications through the IBackgroundCopyCallback COM interface and raises
 * them again as managed events. Each callback reads the job's GUID and logs it to the "BitsLib"
 * trace source. Then, if anything is subscribed, it wraps the job in a NotificationEventArgs and
 * raises the matching event synchronously on the calling thread. The class keeps no state beyond
 * the three subscriber lists.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;

/// <summary>
/// Handler for events fired asynchronously by BITS.
/// </summary>
namespace BitsLib
{
    internal class BitsCallback : IBackgroundCopyCallback
    {
        // Declare trace source
        private static TraceSource tsTracer = new TraceSource("BitsLib");

        public class NotificationEventArgs : EventArgs
        {
            public IBackgroundCopyJob Job
            {
                get { return m_job; }
            }

            public NotificationEventArgs(IBackgroundCopyJob job)
            {
                m_job = job;
            }

            /// <summary>
            /// Assigned only in the constructor, so every handler of one notification sees the same
            /// job reference.
            /// </summary>
            private IBackgroundCopyJob m_job;
        }

        #region Events

        /// <summary>
        /// Private backing event: the public accessors below only forward add and remove, so it can
        /// be raised only from inside this class.
        /// </summary>
        private event EventHandler<NotificationEventArgs> m_eventJobModified;
        public event EventHandler<NotificationEventArgs> JobModified
        {
            add { m_eventJobModified += value; }
            remove { m_eventJobModified -= value; }
        }

        private event EventHandler<NotificationEventArgs> m_eventJobTransferred;
        public event EventHandler<NotificationEventArgs> JobTransferred
        {
            add { m_eventJobTransferred += value; }
            remove { m_eventJobTransferred -= value; }
        }

        private event EventHandler<NotificationEventArgs> m_eventJobError;
        public event EventHandler<NotificationEventArgs> JobError
        {
            add { m_eventJobError += value; }
            remove { m_eventJobError -= value; }
        }
        #endregion Events

        #region IBackgroundCopyCallback Members
        void IBackgroundCopyCallback.JobTransferred(IBackgroundCopyJob pJob)
        {
            Guid g;
            pJob.GetId(out g);
            tsTracer.TraceInformation("[IBackgroundCopyCallback.JobTransferred] guid [{0}]", g.ToString());

            // Without this check, invoking the delegate with no subscribers would throw a
            // NullReferenceException back into the COM caller.
            if (m_eventJobTransferred != null)
            {
                NotificationEventArgs args = new NotificationEventArgs(pJob);
                m_eventJobTransferred(this, args);
            }
        }

        void IBackgroundCopyCallback.JobError(IBackgroundCopyJob pJob, IBackgroundCopyError pError)
        {
            Guid g;
            pJob.GetId(out g);
            tsTracer.TraceInformation("[IBackgroundCopyCallback.JobError] guid [{0}]", g.ToString());

            if (m_eventJobError != null)
            {
                NotificationEventArgs args = new NotificationEventArgs(pJob);
                // pError is not forwarded, so a handler must call the job's own GetError to learn
                // the cause.
                m_eventJobError(this, args);
            }
        }

        void IBackgroundCopyCallback.JobModification(IBackgroundCopyJob pJob, uint dwReserved)
        {
            Guid g;
            pJob.GetId(out g);
            // The thread ID is logged because subscribers run on whatever thread delivered this
            // call, not necessarily the UI thread.
            tsTracer.TraceInformation("[IBackgroundCopyCallback.JobModification] ==> guid [{0}] thread ID [{1}]", g.ToString(), Thread.CurrentThread.ManagedThreadId);

            if (m_eventJobModified != null)
            {
                NotificationEventArgs args = new NotificationEventArgs(pJob);
                m_eventJobModified(this, args);
            }
        }
        #endregion
    }
}
