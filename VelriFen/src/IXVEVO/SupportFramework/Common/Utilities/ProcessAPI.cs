using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    /// <summary>
    /// Finds the desktop user's shell and the account (SID) that owns a process, so callers can
    /// read that user's hive under HKEY_USERS.
    /// </summary>
    public static class ProcessAPI
    {
        private const uint PROCESS_QUERY_INFORMATION = 0x0400;
        private const uint TOKEN_QUERY = 0x0008;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>
        /// The id of the desktop shell (explorer.exe), 0 when none runs. A host without the
        /// Windows shell has its desktop user run this process, so its id is returned there.
        /// </summary>
        public static int GetExplorerPID()
        {
            Process explorer = Process.GetProcessesByName("explorer").FirstOrDefault();
            if (explorer != null)
            {
                return explorer.Id;
            }
            return IsWindows ? 0 : Process.GetCurrentProcess().Id;
        }

        /// <summary>
        /// The SID of the account that owns the process, or null. On Unix the owner's uid is
        /// given under the Unix-user SID prefix S-1-22-1.
        /// </summary>
        public static string GetSidFromPid(int pid)
        {
            try
            {
                if (!IsWindows)
                {
                    string uid = File.ReadAllLines("/proc/" + pid + "/status").First(l => l.StartsWith("Uid:")).Split('\t')[1];
                    return "S-1-22-1-" + uid;
                }

                IntPtr process = OpenProcess(PROCESS_QUERY_INFORMATION, false, pid);
                if (process == IntPtr.Zero)
                {
                    return null;
                }
                try
                {
                    IntPtr token;
                    if (!OpenProcessToken(process, TOKEN_QUERY, out token))
                    {
                        return null;
                    }
                    try
                    {
                        using (var identity = new WindowsIdentity(token))
                        {
                            return identity.User.Value;
                        }
                    }
                    finally
                    {
                        CloseHandle(token);
                    }
                }
                finally
                {
                    CloseHandle(process);
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("GetSidFromPid: " + e.Message);
                return null;
            }
        }
    }
}
