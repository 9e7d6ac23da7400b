/*
 * Supplies the registry and file-system locations of the support installation and of its device
 * and warranty records. Most locations are chosen between two roots by IsRENROTOR9. Set64BitPath
 * adds a Wow6432Node segment to HKLM paths on 64-bit systems. Each path property builds its string
 * on first read and caches it in a static field, so IsRENROTOR9 must be set before any of them is
 * read. HPSADesktopIsInstalled is the install check that AvailableDiagsUtil and DeviceDetection
 * rely on.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace RENROTOR.Utils
{
    internal class CommonUtils
    {
        /// <summary>
        /// Caches for the path properties below. Each stays null until its property is first read,
        /// and is never rebuilt afterwards.
        /// </summary>
        private static string _localDevicesRegPath;
        private static string _remoteDevicesRegPath;
        private static string _devicesFilePath;
        private static string _warrantyRegPath;
        private static string _programFilesPath;

        #region system settings

        public static bool Is64BitSystem()
        {
            // A 64-bit Windows is detected by the presence of notepad.exe in syswow64 under the
            // system drive root, for example C:\windows\syswow64\notepad.exe.
            return !string.IsNullOrEmpty(Environment.SystemDirectory) && File.Exists(Path.GetPathRoot(Environment.SystemDirectory) + "windows\\syswow64\\notepad.exe");
        }

        /// <summary>
        /// Whether the current process is 64-bit, based on pointer size (8 bytes).
        /// </summary>
        public static bool Is64BitProcess
        {
            get
            {
                bool is64BitProcess;
                if (IntPtr.Size == 8)
                {
                    is64BitProcess = true;
                }
                else
                {
                    is64BitProcess = false;
                }

                return is64BitProcess;
            }
        }

        /// <summary>
        /// Returns the segment placed right after "Software\\" so that 64-bit systems read the
        /// 32-bit registry view, giving "Software\\Wow6432Node\\...". On 32-bit systems it is empty
        /// and the path is unchanged.
        /// </summary>
        public static string Set64BitPath()
        {
            if (!Is64BitSystem())
            {
                return string.Empty;
            }

            return "Wow6432Node\\";
        }

        #endregion

        #region HPSA related
        /// <summary>
        /// Backing field for IsRENROTOR9. It stays false until a caller sets it, and it switches
        /// the path roots, login detection and whether DeviceDetection scans.
        /// </summary>
        private static bool _installedWithHPSAUWP = false;
        internal static bool IsRENROTOR9
        {
            get { return _installedWithHPSAUWP; }
            set { _installedWithHPSAUWP = value; }
        }

        /// <summary>
        /// Counts as installed only when the key exists, both Version and Path are non-empty, and
        /// HPSF.exe exists under Path.
        /// </summary>
        internal static bool HPSADesktopIsInstalled()
        {
            RegistryKey rkSet = Registry.LocalMachine.OpenSubKey("Software\\" + Set64BitPath() + "MellaDor\\HPActiveSupport");

            if (rkSet == null)
            {
                return false;
            }

            //Check if there are values in registry "Version" and the files exist as expected.
            string hpsaVersion = (string)rkSet.GetValue("Version", string.Empty);
            string hpsaHome = (string)rkSet.GetValue("Path", string.Empty);
            // The key is closed before the file check. Path.Combine supplies the separator, so a
            // Path value works with or without a trailing backslash.
            rkSet.Close();
            if (!string.IsNullOrEmpty(hpsaHome) && File.Exists(Path.Combine(hpsaHome, "HPSF.exe")) && !string.IsNullOrEmpty(hpsaVersion))
            {
                return true;
            }

            return false;
        }

        internal static string LocalDevicesRegPath
        {
            get
            {
                // An empty cache triggers the build. Once built, the path is fixed for the process
                // even if IsRENROTOR9 changes later.
                if (string.IsNullOrEmpty(_localDevicesRegPath))
                {
                    if (IsRENROTOR9)
                    {
                        _localDevicesRegPath = "Software\\" + Set64BitPath() + "HP\\HPActiveSupport\\Devices\\";
                    }
                    else
                    {
                        _localDevicesRegPath = "Software\\" + Set64BitPath() + "MellaDor\\HPActiveSupport\\Devices\\";
                    }
                }
                return _localDevicesRegPath;
            }
        }

        /// <summary>
        /// No Wow6432Node segment is inserted here, because GetDevicesList opens this path under
        /// HKEY_CURRENT_USER.
        /// </summary>
        internal static string RemoteDevicesRegPath
        {
            get
            {
                if (string.IsNullOrEmpty(_remoteDevicesRegPath))
                {
                    if (IsRENROTOR9)
                    {
                        _remoteDevicesRegPath = "Software\\HP\\HPSF\\Devices\\";
                    }
                    else
                    {
                        _remoteDevicesRegPath = "Software\\MellaDor\\HPSF\\Devices\\";
                    }
                }

                return _remoteDevicesRegPath;
            }
        }

        /// <summary>
        /// Built under the common application data folder, with the same two-root choice as the
        /// registry paths.
        /// </summary>
        internal static string DevicesFilePath
        {
            get
            {
                if (string.IsNullOrEmpty(_devicesFilePath))
                {
                    if (IsRENROTOR9)
                    {
                        _devicesFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\HP\\HP Support Framework\\Devices\\";
                    }
                    else
                    {
                        _devicesFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MellaDor\\HP Support Framework\\Devices\\";
                    }
                }
                return _devicesFilePath;
            }
        }

        internal static string WarrantyRegPath
        {
            get
            {
                if (string.IsNullOrEmpty(_warrantyRegPath))
                {
                    if (IsRENROTOR9)
                    {
                        _warrantyRegPath = "Software\\" + Set64BitPath() + "HP\\HPActiveSupport\\HPSF\\Warranty\\";
                    }
                    else
                    {
                        _warrantyRegPath = "Software\\" + Set64BitPath() + "MellaDor\\HPActiveSupport\\HPSF\\Warranty\\";
                    }
                }
                return _warrantyRegPath;
            }
        }
        /// <summary>
        /// On a 64-bit system this aims at the 32-bit Program Files folder. A 64-bit process
        /// reading "C:\Program Files" gets " (x86)" appended. A 32-bit process already receives the
        /// "(x86)" folder and keeps it.
        /// </summary>
        internal static string ProgramFilesPath
        {
            get
            {
                if (string.IsNullOrEmpty(_programFilesPath))
                {
                    string programFiles = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                    string destPath;

                    if (Is64BitSystem())
                    {
                        if (programFiles.EndsWith("(x86)"))
                        {
                            destPath = programFiles;
                        }
                        else
                        {
                            destPath = programFiles + (Is64BitProcess ? " (x86)" : "");
                        }
                    }
                    else
                    {
                        destPath = programFiles;
                    }

                    _programFilesPath = destPath;
                }
                return _programFilesPath;
            }
        }
        /// <summary>
        /// Assembly and class names that DeviceDetection.DeviceDetectionSSF passes to
        /// DynamicInvoke.
        /// </summary>
        internal static string ServiceManagerDll
        {
            get
            {
                return "HP.SupportFramework.ServiceManager";
            }
        }

        internal static string ServiceInterfaceClass
        {
            get
            {
                return "HP.SupportFramework.ServiceManager.Interfaces.ServiceInterface";
            }
        }
        #endregion
    }
}
