/*
 * Wrappers around Microsoft.Win32.Registry that use HKLM unless currentUser is set. Each method
 * opens its key, does one action and closes the key in finally. Exceptions are logged to DebugLog
 * in debug mode and are not rethrown, and a missing key makes the action a no-op.
 */
using Microsoft.Win32;
using System;

namespace VelriFen
{
    static class RegistryHelper
    {
        /// <summary>
        /// Returns the value as a string, or else the fallback: defaultValue.ToString(), or "" when
        /// no default is given. A non-string value makes the cast throw; the exception is caught
        /// and the fallback is returned, so a DWORD value gives the default.
        /// </summary>
        internal static string GetValueAsString(string regPath, string regName, bool currentUser = false, object defaultValue = null)
        {
            RegistryKey registryKey = null;
            try
            {
                if (currentUser)
                {
                    registryKey = Registry.CurrentUser.OpenSubKey(regPath);
                }
                else
                {
                    registryKey = Registry.LocalMachine.OpenSubKey(regPath);
                }

                if (registryKey != null)
                {
                    // When the value is missing, GetValue returns the default object. A non-string
                    // default such as 5 fails the cast, and the catch then returns "5".
                    if (defaultValue == null)
                        return (string)registryKey.GetValue(regName, string.Empty);
                    else
                        return (string)registryKey.GetValue(regName, defaultValue);
                }
            }
            catch (Exception ex)
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Exception when get Registry value: " + ex.Message);
                }
            }
            finally
            {
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }

            // Reached when the key is missing or an exception was caught.
            if (defaultValue != null)
                return defaultValue.ToString();
            else
                return string.Empty;
        }

        /// <summary>
        /// The value is written as a string. Nothing is created when the key is missing. The return
        /// value is "" in every case, so it tells the caller nothing about success.
        /// </summary>
        internal static string SetValue(string regPath, string regName, string regValue, bool currentUser = false)
        {
            RegistryKey registryKey = null;
            try
            {
                if (currentUser)
                {
                    registryKey = Registry.CurrentUser.OpenSubKey(regPath, true);
                }
                else
                {
                    registryKey = Registry.LocalMachine.OpenSubKey(regPath, true);
                }

                if (registryKey != null)
                {
                    registryKey.SetValue(regName, regValue);
                }
            }
            catch (Exception ex)
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Exception when set Registry value: " + ex.Message);
                }
            }
            finally
            {
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Works only under HKLM. When rootKey does not exist, nothing is created and nothing is
        /// logged.
        /// </summary>
        internal static void CreateKeyIfNotExist(string rootKey, string subKey)
        {
            RegistryKey registryKey = null;
            try
            {
                // Adds a trailing backslash, so "A" and "A\" open the same key.
                if (!rootKey.EndsWith("\\"))
                    rootKey += "\\";
                registryKey = Registry.LocalMachine.OpenSubKey(rootKey, true);
                if (registryKey != null)
                {
                    // Opens the child to test for it, creates it when missing, and closes it.
                    RegistryKey childKey = registryKey.OpenSubKey(subKey);
                    // CreateSubKey runs only when the child key is missing; either way the child
                    // handle is closed right away.
                    if (childKey == null)
                        childKey = registryKey.CreateSubKey(subKey);
                    childKey.Close();
                }
            }
            catch (Exception ex)
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Exception when set Registry value: " + ex.Message);
                }
            }
            finally
            {
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }
        }

        /// <summary>
        /// Returns true also when the key is missing. It returns false when the call throws, for
        /// example when the value does not exist.
        /// </summary>
        internal static bool DeleteValue(string regPath, string RegName, bool currentUser = false)
        {
            RegistryKey registryKey = null;
            try
            {
                if (currentUser)
                {
                    registryKey = Registry.CurrentUser.OpenSubKey(regPath, true);
                }
                else
                {
                    registryKey = Registry.LocalMachine.OpenSubKey(regPath, true);
                }

                if (registryKey != null)
                {
                    // RegistryKey.DeleteValue(name) throws when the value is absent, which leads
                    // to the false return.
                    registryKey.DeleteValue(RegName);
                }

                return true;
            }
            catch (Exception ex)
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Exception when delete Registry value: " + ex.Message);
                }
                return false;
            }
            finally
            {
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }
        }

        /// <summary>
        /// An absent subkey is not an error (throwOnMissingSubKey is false). A subkey that still
        /// has children makes DeleteSubKey throw, and that exception is only logged.
        /// </summary>
        internal static void DeleteSubkey(string RegSubkey, bool currentUser = false)
        {
            try
            {
                if (currentUser)
                {
                    Registry.CurrentUser.DeleteSubKey(RegSubkey, false);
                }
                else
                {
                    Registry.LocalMachine.DeleteSubKey(RegSubkey, false);
                }
            }
            catch (Exception ex)
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Exception when delete Registry value: " + ex.Message);
                }
            }
        }
    }
}
