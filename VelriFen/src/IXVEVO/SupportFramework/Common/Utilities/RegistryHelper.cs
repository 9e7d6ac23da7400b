using System;
using System.IO;
using Microsoft.Win32;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    /// <summary>
    /// Reads values under HKLM\SOFTWARE, in the 32-bit view (Wow6432Node) on 64-bit Windows.
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// "Wow6432Node" on 64-bit Windows, else empty; it has no trailing backslash.
        /// </summary>
        public static string Set64BitPath()
        {
            string systemDirectory = Environment.SystemDirectory;
            if (!string.IsNullOrEmpty(systemDirectory) && File.Exists(Path.GetPathRoot(systemDirectory) + "windows\\syswow64\\notepad.exe"))
            {
                return "Wow6432Node";
            }
            return string.Empty;
        }

        /// <summary>
        /// The value under HKLM\SOFTWARE\[Wow6432Node\]subKey, or null when the key or value is absent.
        /// </summary>
        public static object GetLMSoftwareKeyValue(string subKey, string valueName)
        {
            string wow = Set64BitPath();
            string path = "SOFTWARE\\" + (string.IsNullOrEmpty(wow) ? string.Empty : wow + "\\") + subKey;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                return key == null ? null : key.GetValue(valueName);
            }
        }
    }
}
