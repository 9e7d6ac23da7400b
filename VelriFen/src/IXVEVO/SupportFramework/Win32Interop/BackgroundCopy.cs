/*
 * Declares the managed shapes of the BITS COM API: the manager creates or finds jobs, and a job
 * takes files and reports its state, progress and errors. Calls through these interfaces go by
 * vtable slot, so the order of the members, not their names, selects the native method. The enum
 * values and the struct layout must match the native definitions exactly.
 */
using System;
using System.Runtime.InteropServices;

namespace IXVEVO.SupportFramework.Win32Interop
{
    // COM interop for the Background Intelligent Transfer Service (BITS). On a host without COM
    // (Mono), creating BackgroundCopyManagerSUDF throws and callers download without BITS.

    public enum BG_JOB_TYPE
    {
        /// <summary>
        /// Passed to CreateJob to choose the job's direction.
        /// </summary>
        BG_JOB_TYPE_DOWNLOAD = 0,
        BG_JOB_TYPE_UPLOAD = 1,
        BG_JOB_TYPE_UPLOAD_REPLY = 2
    }

    public enum BG_JOB_PROXY_USAGE
    {
        BG_JOB_PROXY_USAGE_PRECONFIG = 0,
        BG_JOB_PROXY_USAGE_NO_PROXY = 1,
        BG_JOB_PROXY_USAGE_OVERRIDE = 2,
        BG_JOB_PROXY_USAGE_AUTODETECT = 3
    }

    public enum BG_JOB_PRIORITY
    {
        BG_JOB_PRIORITY_FOREGROUND = 0,
        BG_JOB_PRIORITY_HIGH = 1,
        BG_JOB_PRIORITY_NORMAL = 2,
        BG_JOB_PRIORITY_LOW = 3
    }

    public enum BG_JOB_STATE
    {
        /// <summary>
        /// A job reaches TRANSFERRED when its data has arrived, and only Complete turns it into
        /// ACKNOWLEDGED with usable files; Cancel leads to CANCELLED.
        /// </summary>
        BG_JOB_STATE_QUEUED = 0,
        BG_JOB_STATE_CONNECTING = 1,
        BG_JOB_STATE_TRANSFERRING = 2,
        BG_JOB_STATE_SUSPENDED = 3,
        BG_JOB_STATE_ERROR = 4,
        /// <summary>
        /// In TRANSIENT_ERROR, BITS retries by itself after the minimum retry delay until the
        /// no-progress timeout turns it into ERROR.
        /// </summary>
        BG_JOB_STATE_TRANSIENT_ERROR = 5,
        BG_JOB_STATE_TRANSFERRED = 6,
        BG_JOB_STATE_ACKNOWLEDGED = 7,
        BG_JOB_STATE_CANCELLED = 8
    }

    public enum BG_ERROR_CONTEXT
    {
        BG_ERROR_CONTEXT_NONE = 0,
        BG_ERROR_CONTEXT_UNKNOWN = 1,
        BG_ERROR_CONTEXT_GENERAL_QUEUE_MANAGER = 2,
        BG_ERROR_CONTEXT_QUEUE_MANAGER_NOTIFICATION = 3,
        BG_ERROR_CONTEXT_LOCAL_FILE = 4,
        BG_ERROR_CONTEXT_REMOTE_FILE = 5,
        BG_ERROR_CONTEXT_GENERAL_TRANSPORT = 6,
        BG_ERROR_CONTEXT_REMOTE_APPLICATION = 7
    }

    /// <summary>
    /// Field order and sizes follow the native struct: two 64-bit byte counts, then two 32-bit file
    /// counts. BytesTotal is ulong.MaxValue while the size is not yet known.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct _BG_JOB_PROGRESS
    {
        public ulong BytesTotal;
        public ulong BytesTransferred;
        public uint FilesTotal;
        public uint FilesTransferred;
    }

    [ComImport, Guid("19C613A0-FCB8-4F28-81AE-897C3D078F81"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBackgroundCopyError
    {
        /// <summary>
        /// code is the HRESULT of the failure, and context tells where it happened, such as the
        /// local or the remote file.
        /// </summary>
        void GetError(out BG_ERROR_CONTEXT context, out int code);
    }

    [ComImport, Guid("37668D37-507E-4160-9316-26306D150B12"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBackgroundCopyJob
    {
        /// <summary>
        /// Every native method is declared in slot order after IUnknown, including ones that take
        /// raw pointers. Removing or reordering any of them shifts every later call onto the wrong
        /// native method.
        /// </summary>
        void AddFileSet(uint fileCount, IntPtr fileSet);
        void AddFile([MarshalAs(UnmanagedType.LPWStr)] string remoteUrl, [MarshalAs(UnmanagedType.LPWStr)] string localName);
        void EnumFiles(out IntPtr files);
        void Suspend();
        void Resume();
        void Cancel();
        /// <summary>
        /// Until Complete, the downloaded files exist only as temporary files; Complete gives them
        /// their local names.
        /// </summary>
        void Complete();
        void GetId(out Guid id);
        void GetType(out BG_JOB_TYPE type);
        void GetProgress(out _BG_JOB_PROGRESS progress);
        void GetTimes(out IntPtr times);
        void GetState(out BG_JOB_STATE state);
        void GetError(out IBackgroundCopyError error);
        void GetOwner(out IntPtr owner);
        void SetDisplayName([MarshalAs(UnmanagedType.LPWStr)] string displayName);
        /// <summary>
        /// displayName comes back as a pointer to a native string, which the caller must read and
        /// then free with Marshal.FreeCoTaskMem.
        /// </summary>
        void GetDisplayName(out IntPtr displayName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);
        void GetDescription(out IntPtr description);
        void SetPriority(BG_JOB_PRIORITY priority);
        void GetPriority(out BG_JOB_PRIORITY priority);
        void SetNotifyFlags(uint flags);
        void GetNotifyFlags(out uint flags);
        void SetNotifyInterface([MarshalAs(UnmanagedType.IUnknown)] object notify);
        void GetNotifyInterface([MarshalAs(UnmanagedType.IUnknown)] out object notify);
        void SetMinimumRetryDelay(uint seconds);
        void GetMinimumRetryDelay(out uint seconds);
        void SetNoProgressTimeout(uint seconds);
        void GetNoProgressTimeout(out uint seconds);
        void GetErrorCount(out uint errors);
        void SetProxySettings(BG_JOB_PROXY_USAGE proxyUsage, [MarshalAs(UnmanagedType.LPWStr)] string proxyList, [MarshalAs(UnmanagedType.LPWStr)] string proxyBypassList);
    }

    [ComImport, Guid("5CE34C0D-0DC9-4C1F-897C-DAA1B78CEE7C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBackgroundCopyManagerSUDF
    {
        /// <summary>
        /// Only the manager's first two native methods are declared; the later ones may be left
        /// off, but these two must stay first and in this order.
        /// </summary>
        void CreateJob([MarshalAs(UnmanagedType.LPWStr)] string displayName, BG_JOB_TYPE type, out Guid jobId, out IBackgroundCopyJob job);
        void GetJob(ref Guid jobId, out IBackgroundCopyJob job);
    }

    /// <summary>
    /// Because of CoClass, new BackgroundCopyManagerSUDF() creates BackgroundCopyManagerClass by
    /// its CLSID and returns it cast to this interface, whose GUID it shares with the one above.
    /// </summary>
    [ComImport, Guid("5CE34C0D-0DC9-4C1F-897C-DAA1B78CEE7C"), CoClass(typeof(BackgroundCopyManagerClass))]
    public interface BackgroundCopyManagerSUDF : IBackgroundCopyManagerSUDF
    {
    }

    [ComImport, Guid("4991D34B-80A1-4291-83B6-3328366B9097")]
    public class BackgroundCopyManagerClass
    {
    }
}
