/*
 * Prepares and runs the background download of update packages through a BitsManager job. The
 * caller passes in a list of SwUpdate entries that every method here reads, and that Optimize
 * shrinks in place. Init creates each package folder, Optimize drops entries whose package file
 * already exists, and BeginDownload builds one job for what remains and keeps its GUID. Job status
 * changes come back through OnBitsJobStatusChange and go to the home page along with the same
 * list, RejoinDownload binds to an earlier job by GUID, and CancelDownload and Release end the
 * job.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BitsLib;
using PrivotixXmlData;
using PluginLib;
using System.IO;

namespace SwUpdates
{
    internal class PackageDownloader
    {
        private static TraceSource tsTracer = new TraceSource("SwUpdates.PackageDownloader");
        /// <summary>
        /// These are indexes into the array returned by SwUpdatesPlugin.GetPackageFilePath: element
        /// 0 is the folder that PrepareDownloadArea creates, and element 2 is the file path used
        /// both as the local download target and as the existence check in Optimize.
        /// </summary>
        private const int FolderPathPart = 0;
        private const int FilePathPart = 2;
        private HomePage m_pipHome;
        private List<SwUpdate> m_listSwUpdates;
        private BitsManager m_bitsManager;
        private string m_sJobGuid;

        internal PackageDownloader(List<SwUpdate> listSwUpdates, HomePage pipHome)
        {
            tsTracer.TraceInformation("[PackageDownloader] ==> listSwUpdates [{0}] pipHome [{1}]", listSwUpdates, pipHome);

            m_listSwUpdates = listSwUpdates;
            m_pipHome = pipHome;
            // The manager reports job status changes through OnBitsJobStatusChange, so the handler
            // is wired in before CreateJob or BindToJob can run.
            m_bitsManager = new BitsManager(m_pipHome, new BitsManager.JobStatusChangeDelegate(OnBitsJobStatusChange));

            tsTracer.TraceInformation("[PackageDownloader] <==");
        }

        private void OnBitsJobStatusChange(object sender, BitsJob job)
        {
            tsTracer.TraceInformation("[OnBitsJobStatusChange] ==> sender [{0}] thread ID [{1}]", sender.ToString(), System.Threading.Thread.CurrentThread.ManagedThreadId);

            // Passes the shared update list so the home page can relate the job status to the
            // updates that the job covers.
            m_pipHome.ProcessJobStatus(job, m_listSwUpdates, null);

            tsTracer.TraceInformation("[OnBitsJobStatusChange] <==");
        }

        //
        // method to handle any IO 
        //
        internal ReturnCode Init()
        {
            tsTracer.TraceInformation("[Init] ==>");

            ReturnCode nRC = ReturnCode.Success;

            // let's make sure the files can be downloaded to area
            nRC = PrepareDownloadArea();

            tsTracer.TraceInformation("[Init] <== nRC [{0}]", nRC);
            return nRC;
        }

        //
        // method to remove the download list that already exist in the CE 
        //
        internal void Optimize()
        {
            tsTracer.TraceInformation("[Optimize] ==>");

            // RemoveAll changes the caller's list in place, so the caller and every later method
            // see only updates whose package file is not yet on disk. Calling this before
            // BeginDownload keeps files that are already downloaded out of the job.
            m_listSwUpdates.RemoveAll(swu => File.Exists(SwUpdatesPlugin.GetPackageFilePath(swu)[FilePathPart]));

            tsTracer.TraceInformation("[Optimize] <==");
        }

        //
        // method to create job and save the job GUID in the persistent member.
        //
        internal string BeginDownload(uint nDownloadTimeout)
        {
            tsTracer.TraceInformation("[BeginDownload] ==> nDownloadTimeout [{0}]", nDownloadTimeout);

            StringBuilder sbDataIDs = new StringBuilder();
            List<BitsLib.BG_FILE_INFO> listBgFileInfos = new List<BitsLib.BG_FILE_INFO>(m_listSwUpdates.Count);

            string[] sCombinedPath;
            BitsLib.BG_FILE_INFO FileInfo;
            foreach (SwUpdate swu in m_listSwUpdates)
            {
                sCombinedPath = SwUpdatesPlugin.GetPackageFilePath(swu);

                FileInfo = new BitsLib.BG_FILE_INFO();
                FileInfo.LocalName = sCombinedPath[FilePathPart];
                FileInfo.RemoteName = swu.PackageUrl;

                listBgFileInfos.Add(FileInfo);
                // Each DataId is followed by a space, and TrimEnd below removes the last one; for
                // IDs 5 and 9 the result is "5 9".
                sbDataIDs.AppendFormat("{0} ", swu.DataId.ToString());
            }

            BitsLib.BG_FILE_INFO[] FileInfos = listBgFileInfos.ToArray();
            // The first update's DataId is passed separately, so the list must hold at least one
            // entry or this indexing throws ArgumentOutOfRangeException.
            SwUpdate swuFirst = m_listSwUpdates[0];
            m_sJobGuid = m_bitsManager.CreateJob(swuFirst.DataId, sbDataIDs.ToString().TrimEnd(), FileInfos, nDownloadTimeout);

            tsTracer.TraceInformation("[BeginDownload] <== m_sJobGuid [{0}]", m_sJobGuid);
            return m_sJobGuid;
        }

        //
        // method to rejoin an existing download job
        //
        internal BitsJob RejoinDownload(string sJobGuid)
        {
            tsTracer.TraceInformation("[RejoinDownload] ==> sJobGuid [{0}]", sJobGuid);
            // The result can be null, which the trace below shows as "(null)", and the caller has
            // to handle that case.
            BitsJob job = m_bitsManager.BindToJob(sJobGuid);
            tsTracer.TraceInformation("[RejoinDownload] <== job [{0}]", (job == null) ? "(null)" : job.ToString());

            return job;
        }

        //
        // method to cancel downloading if available
        //
        internal void CancelDownload()
        {
            tsTracer.TraceInformation("[CancelDownload] ==>");

            // Partial files are deleted only when the job covers a single update. With two or more
            // updates, bDeletePartial is false and the partial data is kept.
            bool bDeletePartial = (m_listSwUpdates.Count < 2) ? true : false;
            m_bitsManager.CancelJob(bDeletePartial);

            tsTracer.TraceInformation("[CancelDownload] <==");
        }

        //
        // method to make sure I can download the files to their respective Update ID Directories
        //
        private ReturnCode PrepareDownloadArea()
        {
            tsTracer.TraceInformation("[PrepareDownloadArea] ==>");

            ReturnCode nRC = ReturnCode.Success;

            string[] sCombinedPath;
            string sUpdatePath;
            foreach (SwUpdate swu in m_listSwUpdates)
            {
                sCombinedPath = SwUpdatesPlugin.GetPackageFilePath(swu);

                sUpdatePath = sCombinedPath[FolderPathPart];
                // A directory is created only when it is missing. nRC never changes, so the method
                // returns Success unless CreateDirectory throws, and in that case the exception
                // passes through Init to its caller.
                if (!Directory.Exists(sUpdatePath))
                {
                    Directory.CreateDirectory(sUpdatePath);
                }
            }

            tsTracer.TraceInformation("[PrepareDownloadArea] <== nRC [{0}]", nRC);
            return nRC;
        }

        //
        // method to free objects.
        //
        public void Release()
        {
            tsTracer.TraceInformation("[Release] ==>");


            // Clearing the field makes any later Release call skip the manager.
            if (m_bitsManager != null)
            {
                m_bitsManager.Release(true);
                m_bitsManager = null;
            }

            tsTracer.TraceInformation("[Release] <==");
        }
    }
}
