using System;
using Microsoft.Win32;

namespace RENROTOR
{
    /// <summary>
    /// Registers a URL scheme so that a browser starts this program with the link as its one
    /// argument: HKEY_CLASSES_ROOT\&lt;scheme&gt; with "URL Protocol" and shell\open\command.
    /// DebugLog tells what was done.
    /// </summary>
    internal static class CustomProtocol
    {
        private static string _log = string.Empty;

        public static string DebugLog
        {
            get { return _log; }
        }

        public static void RegisterUrlProtocol(string scheme, string exePath)
        {
            try
            {
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(scheme))
                {
                    key.SetValue(string.Empty, "URL:" + scheme + " Protocol");
                    key.SetValue("URL Protocol", string.Empty);
                    using (RegistryKey icon = key.CreateSubKey("DefaultIcon"))
                    {
                        icon.SetValue(string.Empty, "\"" + exePath + "\",0");
                    }
                    using (RegistryKey command = key.CreateSubKey(@"shell\open\command"))
                    {
                        command.SetValue(string.Empty, "\"" + exePath + "\" \"%1\"");
                    }
                }
                _log += "Registered " + scheme + " to " + exePath + "\r\n";
            }
            catch (Exception e)
            {
                _log += "Register " + scheme + " failed: " + e.Message + "\r\n";
            }
        }

        /// <summary>
        /// Removes the scheme when it starts this program; a scheme of another program stays.
        /// </summary>
        public static void UnregisterUrlProtocol(string scheme, string exePath)
        {
            try
            {
                using (RegistryKey command = Registry.ClassesRoot.OpenSubKey(scheme + @"\shell\open\command"))
                {
                    if (command == null)
                    {
                        _log += scheme + " is not registered\r\n";
                        return;
                    }
                    string value = command.GetValue(string.Empty, string.Empty).ToString();
                    if (value.IndexOf(exePath, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        _log += scheme + " starts another program: " + value + "\r\n";
                        return;
                    }
                }
                Registry.ClassesRoot.DeleteSubKeyTree(scheme, false);
                _log += "Unregistered " + scheme + "\r\n";
            }
            catch (Exception e)
            {
                _log += "Unregister " + scheme + " failed: " + e.Message + "\r\n";
            }
        }
    }
}
