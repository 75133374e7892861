using System;
using System.Runtime.InteropServices;

namespace BitsLib
{
    #region Unmanaged structures, enumerations and interface definitions

    // NOTE:
    // This section defines basic structures, enumerations, and interface definitions
    // required for the managed interface to the native COM (unmanaged) code.
    #region Enumerations for BITS flags
    [Flags]
    internal enum BG_JOB_NOTIFICATION_TYPE : uint
    {
        BG_NOTIFY_JOB_TRANSFERRED   = 0x0001,
        BG_NOTIFY_JOB_ERROR         = 0x0002,
        BG_NOTIFY_DISABLE           = 0x0004,
        BG_NOTIFY_JOB_MODIFICATION  = 0x0008
    }

    internal enum BG_JOB_PROXY_USAGE
    {
        BG_JOB_PROXY_USAGE_PRECONFIG,     // Default preconfigured proxy settings
        BG_JOB_PROXY_USAGE_NO_PROXY,      // Do not use a proxy
        BG_JOB_PROXY_USAGE_OVERRIDE       // Override all
    }

    internal enum BG_JOB_TYPE
    {
        BG_JOB_TYPE_DOWNLOAD,        // Job transfers one or more files from server to client
        BG_JOB_TYPE_UPLOAD,          // Job transfers one or more files from client to server
        BG_JOB_TYPE_UPLOAD_REPLY,    // Job transfers one or more files from client to server and receives a response file from the server
        BG_JOB_TYPE_UNKNOWN
    }

    internal enum BG_JOB_PRIORITY
    {
        BG_JOB_PRIORITY_FOREGROUND,
        BG_JOB_PRIORITY_HIGH,
        BG_JOB_PRIORITY_NORMAL,
        BG_JOB_PRIORITY_LOW
    }

    public enum BG_JOB_STATE
    {
        BG_JOB_STATE_QUEUED,         // Job is in the transfer queue waiting to be processed
        BG_JOB_STATE_CONNECTING,     // Job is trying to establish a connection with the remote server
        BG_JOB_STATE_TRANSFERRING,   // Job is in the process of transferring the file ranges to the client
        BG_JOB_STATE_SUSPENDED,      // Job is suspended.
        BG_JOB_STATE_ERROR,          // One or more files have a permanent error.
        BG_JOB_STATE_TRANSIENT_ERROR,// One or more files have a transient error and the time-out has not been exceeded.
        BG_JOB_STATE_TRANSFERRED,    // All the files have been successfully transferred and acknowledged. The job is waiting for a call to Complete.
        BG_JOB_STATE_ACKNOWLEDGED,   // The job has successfully completed. 
        BG_JOB_STATE_CANCELLED,      // The job has been cancelled by the caller. 
        BG_JOB_STATE_UNKNOWN = 1001,
    };

    internal enum BG_ERROR_CONTEXT
    {
        BG_ERROR_CONTEXT_NONE,                   // No error context provided.
        BG_ERROR_CONTEXT_UNKNOWN,                // Unknown context. This value is currently not used.
        BG_ERROR_CONTEXT_GENERAL_QUEUE_MANAGER,  // The error occurred in a general queue manager operation.
        BG_ERROR_CONTEXT_QUEUE_MANAGER_NOTIFICATION, // The error occurred in the client implementation of the callback method.
        BG_ERROR_CONTEXT_LOCAL_FILE,             // The error occurred when manipulating a local file.
        BG_ERROR_CONTEXT_REMOTE_FILE,            // The error occurred when accessing a remote file.
        BG_ERROR_CONTEXT_GENERAL_TRANSPORT       // A general transport error occurred. The context stored in StatusCode may provide more information. Refer to the protocol HRESULT error codes for possible values.
    }

    internal enum BG_AUTH_TARGET
    {
        BG_AUTH_TARGET_SERVER = 1,
        BG_AUTH_TARGET_PROXY  = 2
    }

    internal enum BG_AUTH_SCHEME
    {
        BG_AUTH_SCHEME_BASIC = 1,
        BG_AUTH_SCHEME_DIGEST = 2,
        BG_AUTH_SCHEME_NTLM = 3,
        BG_AUTH_SCHEME_NEGOTIATE = 4,
        BG_AUTH_SCHEME_PASSPORT = 5
    }
    #endregion Enumerations for BITS flags

    #region IBackgroundCopyXxx Interface declarations
    [ComImport(), InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
        Guid("97EA99C7-0186-4AD4-8DF9-C5B4E0ED6B22")]
    internal interface IBackgroundCopyCallback
    {
        void JobTransferred([In, MarshalAs(UnmanagedType.Interface)]
                            IBackgroundCopyJob pJob);
        void JobError([In, MarshalAs(UnmanagedType.Interface)] 
                            IBackgroundCopyJob pJob,
                            [In, MarshalAs(UnmanagedType.Interface)]
                            IBackgroundCopyError pError);
        void JobModification([In, MarshalAs(UnmanagedType.Interface)] 
                            IBackgroundCopyJob pJob,
                            [In] UInt32 dwReserved);
    }

    [ComImport(), InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
        Guid("19C613A0-FCB8-4F28-81AE-897C3D078F81")]
    internal interface IBackgroundCopyError
    {
        void GetError(out BG_ERROR_CONTEXT pContext,
                            [MarshalAs(UnmanagedType.Error)] out int pCode);
        void GetFile([MarshalAs(UnmanagedType.Interface)]
                            out IBackgroundCopyFile pVal);
        void GetErrorDescription(UInt32 LanguageId,
                            [MarshalAs(UnmanagedType.LPWStr)] out string pErrorDescription);
        void GetErrorContextDescription(UInt32 LanguageId,
                            [MarshalAs(UnmanagedType.LPWStr)] out string pContextDescription);
        void GetProtocol([MarshalAs(UnmanagedType.LPWStr)]
                            out string pProtocol);
    }

    [ComImport(), InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
        Guid("01B7BD23-FB88-4A77-8490-5891D3E4653A")]
    internal interface IBackgroundCopyFile
    {
        void GetRemoteName([MarshalAs(UnmanagedType.LPWStr)]
                            out string pVal);
        void GetLocalName([MarshalAs(UnmanagedType.LPWStr)]
                            out string pVal);
        void GetProgress(out BG_FILE_PROGRESS pVal);
    }

    // Methods in the vtable order of bits.h, up to the last one used (SetNoProgressTimeout)
    [ComImport(), InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
        Guid("37668D37-507E-4160-9316-26306D150B12")]
    internal interface IBackgroundCopyJob
    {
        void AddFileSet(UInt32 cFileCount,
                            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)]
                            BG_FILE_INFO[] pFileSet);
        void AddFile([MarshalAs(UnmanagedType.LPWStr)] string RemoteUrl,
                            [MarshalAs(UnmanagedType.LPWStr)] string LocalName);
        void EnumFiles([MarshalAs(UnmanagedType.IUnknown)]
                            out object pEnum);
        void Suspend();
        void Resume();
        void Cancel();
        void Complete();
        void GetId(out Guid pVal);
        void GetType(out BG_JOB_TYPE pVal);
        void GetProgress(out BG_JOB_PROGRESS pVal);
        void GetTimes(out BG_JOB_TIMES pVal);
        void GetState(out BG_JOB_STATE pVal);
        void GetError([MarshalAs(UnmanagedType.Interface)]
                            out IBackgroundCopyError ppError);
        void GetOwner([MarshalAs(UnmanagedType.LPWStr)]
                            out string pVal);
        void SetDisplayName([MarshalAs(UnmanagedType.LPWStr)] string Val);
        void GetDisplayName([MarshalAs(UnmanagedType.LPWStr)]
                            out string pVal);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string Val);
        void GetDescription([MarshalAs(UnmanagedType.LPWStr)]
                            out string pVal);
        void SetPriority(BG_JOB_PRIORITY Val);
        void GetPriority(out BG_JOB_PRIORITY pVal);
        void SetNotifyFlags(UInt32 Val);
        void GetNotifyFlags(out UInt32 pVal);
        void SetNotifyInterface([MarshalAs(UnmanagedType.IUnknown)] object Val);
        void GetNotifyInterface([MarshalAs(UnmanagedType.IUnknown)]
                            out object pVal);
        void SetMinimumRetryDelay(UInt32 Seconds);
        void GetMinimumRetryDelay(out UInt32 Seconds);
        void SetNoProgressTimeout(UInt32 Seconds);
    }

    // Methods in the vtable order of bits.h, up to the last one used (GetJob)
    [ComImport(), InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
        Guid("5CE34C0D-0DC9-4C1F-897C-DAA1B78CEE7C")]
    internal interface IBackgroundCopyManager
    {
        void CreateJob([MarshalAs(UnmanagedType.LPWStr)] string DisplayName,
                            BG_JOB_TYPE Type,
                            out Guid pJobId,
                            [MarshalAs(UnmanagedType.Interface)]
                            out IBackgroundCopyJob ppJob);
        void GetJob(ref Guid jobID,
                            [MarshalAs(UnmanagedType.Interface)]
                            out IBackgroundCopyJob ppJob);
    }

    // The BITS coclass (CLSID_BackgroundCopyManager)
    [ComImport(), Guid("4991D34B-80A1-4291-83B6-3328366B9097")]
    internal class BackgroundCopyManager
    {
    }
    #endregion IBackgroundCopyXxx Interfaces

    #region BITSXXX structure declarations
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct BG_FILE_INFO {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string RemoteName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string LocalName;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct BG_JOB_PROGRESS
    {
        public ulong BytesTotal;
        public ulong BytesTransferred;
        public uint FilesTotal;
        public uint FilesTransferred;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct BG_JOB_TIMES {
        public FILETIME CreationTime;
        public FILETIME ModificationTime;
        public FILETIME TransferCompletionTime;
    }
    
    //
    // typedef struct _BG_AUTH_CREDENTIALS
    // {
    //     BG_AUTH_TARGET Target;
    //     BG_AUTH_SCHEME Scheme;
    //     union 
    //     {
    //         BG_BASIC_CREDENTIAL Basic;
    //     } Credentials;
    // } BG_AUTH_CREDENTIALS;
    //
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct BG_AUTH_CREDENTIALS_UNION {
        public BG_BASIC_CREDENTIALS Basic;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct BG_AUTH_CREDENTIALS {
        public BG_AUTH_TARGET Target;
        public BG_AUTH_SCHEME Scheme;
        public BG_AUTH_CREDENTIALS_UNION Credentials;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct BG_BASIC_CREDENTIALS {
        [MarshalAs(UnmanagedType.LPWStr)]
        internal string UserName;
        [MarshalAs(UnmanagedType.LPWStr)]
        internal string Password;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct BG_FILE_PROGRESS
    {
        public UInt64 BytesTotal;
        public UInt64 BytesTransferred;
        public Int32 Completed;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct BG_JOB_REPLY_PROGRESS
    {
        public ulong BytesTotal;
        public ulong BytesTransferred;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct FILETIME {
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    } 
    #endregion BITSXXX structure declarations
    #endregion Unmanaged structures, enumerations and interface definitions
}
