/*
 * Runs a full health scan by driving the installed support application through three things: a
 * service object obtained by reflection, its registry settings and its HPSF.exe process. Each
 * outcome is reported as a JSON status through frmMain.PostDevicesData. HPSAIsOpen checks
 * beforehand whether the application is missing, open or already busy. StartFullHealthScan signs
 * the requested user in, forces the keep-signed-in flag and the updates install level to "1",
 * launches HPSF.exe and blocks on _healthScanFinishedEvent while the progress monitors run.
 * Afterwards it restores the saved install level once the launched process exits, and signs out
 * unless the JSON in _data asks to stay signed in.
 */
using System;
using System.Linq;
using System.Diagnostics;
using IXVEVO.SupportFramework.Common.Security;
using IXVEVO.SupportFramework.Common.Utilities;
using Microsoft.Win32;
using RENROTOR.Utils;
using System.Threading;
using System.Runtime.Serialization;

namespace RENROTOR.FullHealthScan
{
    /// <summary>
    /// Shape of the JSON held in _data; only KeepSignedIn is read, by LogoutAfterHealthScan.
    /// </summary>
    [DataContract]
    class CacheData
    {
        #region Public properties
        /// <summary>
        /// Compared case-insensitively with "true"; any other value, null included, leads to a
        /// sign-out after the scan.
        /// </summary>
        [DataMember]
        public string KeepSignedIn { get; set; }
        #endregion
    }

    /// <summary>
    /// This class is used to invoke HPSA for health scan in HPSA 8.0
    /// </summary>
    class FullHealthScan8 : FullHealthScanBase
    {
        /// <summary>
        /// Set by LaunchHPSAForHealthScan, so StartFullHealthScan can wait for this exact process
        /// to exit before restoring the install level; stays null when the signature check rejects
        /// the file.
        /// </summary>
        private Process _HPSAProcess = null;

        /// <summary>
        /// Returns true whenever it has posted a final status at progress 100: application not
        /// installed, open in its UI, or another HPSF process present. Returns false, with nothing
        /// posted, when no HPSF process exists or an exception is thrown.
        /// </summary>
        public override bool HPSAIsOpen()
        {
            try
            {
                //Check HPSA version.
                if (!CommonUtils.HPSADesktopIsInstalled())
                {
                    PostHealthScanStatus(status_NoHPSA, 100);
                    return true;
                }

                //Check whether HPSA process is running.
                Process[] hpsaUI = Process.GetProcessesByName("HPSF");
                if (hpsaUI == null || hpsaUI.Length == 0)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("FullHealthScan8 - HPSAIsOpen() - Can't find HPSF process. ");
                    }
                    return false;
                }

                //Check whether HPSA is scanning.
                foreach (Process hpsa in hpsaUI)
                {
                    string mainWindowTitle = hpsa.MainWindowTitle;
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("FullHealthScan8 - HPSAIsOpen() - HPSA main window title: " + mainWindowTitle);
                    }
                    if (string.Compare(mainWindowTitle, "HP Support Assistant", true) == 0 )
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("FullHealthScan9 - HPSAIsOpen() - By checking main window title, HPSA is running in UI mode.");
                        }
                        
                        //Post message to HP.com when attempting to do health scan when HPSA is open.
                        PostHealthScanStatus(status_HPSAOpen, 100);

                        return true;
                    }

                    //Post message to HP.com when attempting to do health scan when HPSA is scanning.
                    PostHealthScanStatus(status_HPSAScanning, 100);

                    return true;
   
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScan8 - HPSAIsOpen() - Exception: " + ex.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the finished event is signalled before the timeout. The early
        /// returns for a missing service instance or a failed login happen before any setting is
        /// changed, so nothing needs restoring there; exceptions are logged and give false.
        /// </summary>
        public bool StartFullHealthScan()
        {
            bool healthScanFinished = false;
            try
            {
                // The service singleton is fetched through its "Instance" member; the same object
                // is passed to every later login, logout and install-level call.
                object serviceInstance = DynamicInvoke.Invoke(CommonUtils.ServiceManagerDll, CommonUtils.ServiceInterfaceClass,
                            "Instance", null, null, false, false);
                if (serviceInstance == null)
                {
                    return healthScanFinished;
                }

                //Login HPSA.
                if (!LoginBeforeHealthScan(serviceInstance))
                {
                    return healthScanFinished;
                }

                //Set HPSA to keep signed in if it isn't.
                string hpsaKeepSignedInSetting = GetHPSAKeepSignedInValue();
                // The previous keep-signed-in value is not saved; LogoutAfterHealthScan decides
                // later whether to write "0".
                if (hpsaKeepSignedInSetting != "1")
                {
                    SetHPSAKeepSignedInValue("1");
                }

                //Set HPSA Updates Install Level to 1.
                string hpsaUpdatesInstallLevel = GetHPSAUpdatesInstallLevel();
                // The original level stays in hpsaUpdatesInstallLevel for the restore below; if it
                // could not be read it is an empty string, and that empty string is what gets
                // written back.
                if (hpsaUpdatesInstallLevel != "1")
                {
                    SetHPSAUpdatesInstallLevel(serviceInstance, "1");
                }

                //Launch HPSA.
                if (LaunchHPSAForHealthScan())
                {
                    // A new unsignalled event per run, created before the monitors start, so a
                    // signal left over from an earlier run cannot end this wait.
                    _healthScanFinishedEvent = new AutoResetEvent(false);
                    StartEstimateProgressMonitor();
                    // On 64-bit Windows the progress key is read from the Wow6432Node view.
                    if (CommonUtils.Is64BitSystem())
                    {
                        StartProgressMonitor(@"SOFTWARE\\Wow6432Node\\Hewlett-Packard\\HPActiveSupport\\HPSF\\Progress", "AnalysisStep");
                    }
                    else
                    {
                        StartProgressMonitor(@"SOFTWARE\\Hewlett-Packard\\HPActiveSupport\\HPSF\\Progress", "AnalysisStep");
                    }
                    // Timeout is in seconds, so 600 gives a wait of 600000 ms; on timeout only a
                    // status is posted and the monitors are still stopped below.
                    if (!_healthScanFinishedEvent.WaitOne(CommandLineParser.Timeout * 1000))
                    {
                        PostHealthScanStatus(status_Timeout, 100);
                    }
                    else
                    {
                        healthScanFinished = true;
                    }
                    StopProgressMonitor();
                    StopEstimateProgressMonitor();
                }
                else
                {
                    // Reached when the signature check rejects HPSF.exe or starting it throws.
                    PostHealthScanStatus(status_Error, 100);
                }

                //Re-set HPSA Updates Install Level.
                if (hpsaUpdatesInstallLevel != "1")
                {
                    if (_HPSAProcess != null)
                    {
                        // Waits with no time limit, so after a timeout this blocks until HPSF.exe
                        // ends on its own.
                        _HPSAProcess.WaitForExit();
                    }
                    SetHPSAUpdatesInstallLevel(serviceInstance, hpsaUpdatesInstallLevel);
                }

                //Logout HPSA.
                LogoutAfterHealthScan(serviceInstance);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScan8 - StartFullHealthScan() - Exception: " + ex.Message);
                }
            }

            return healthScanFinished;
        }

        /// <summary>
        /// Post JSON message to hp.com to show progress and status.
        /// </summary>
        protected override void PostHealthScanStatus(string healthScanStatus, int progress)
        {
            // For status "X" this posts {"Status": { "HealthScan": "X"}} with the given progress;
            // the status text is inserted as is.
            frmMain.PostDevicesData("{\"Status\": { \"HealthScan\": \"" + healthScanStatus + "\"}}",progress);
        }

        /// <summary>
        /// Starts HPSF.exe from the program files folder only after WinTrust.VerifyHPSignature
        /// accepts the file. Returns true as soon as the process has started, without waiting for
        /// it, and false when the check rejects the file or starting throws.
        /// </summary>
        private bool LaunchHPSAForHealthScan()
        {
            try
            {
                string filePath = CommonUtils.ProgramFilesPath + @"\MellaDor\HP Support Framework\HPSF.exe";
                if (WinTrust.VerifyHPSignature(filePath))
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.Arguments = "/L Analysis";
                    startInfo.FileName = filePath;
                    startInfo.WorkingDirectory = CommonUtils.ProgramFilesPath + @"\MellaDor\HP Support Framework";

                    _HPSAProcess = new Process();
                    _HPSAProcess.StartInfo = startInfo;
                    _HPSAProcess.Start();
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScan8 - LaunchHPSAForHealthScan() - Exception: " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Makes the application's signed-in user match CommandLineParser.CustID. With no current
        /// user it signs in with _credentials; with a different user, compared ignoring case, it
        /// signs out and then in; with the same user it returns true at once. Each failed step
        /// posts its own status and returns false, while an exception returns false with nothing
        /// posted.
        /// </summary>
        private bool LoginBeforeHealthScan(object serviceInstance)
        {
            try
            {
                string hpsaSignedInUserIDDecrypted = ProfileOperationForHPSA.GetHPSASignedInUserID(serviceInstance);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScan8 - LoginBeforeHealthScan() - HPSA login user ID: " + hpsaSignedInUserIDDecrypted);
                }

                if (string.IsNullOrEmpty(hpsaSignedInUserIDDecrypted))
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("FullHealthScan8 - LoginBeforeHealthScan() - No login user in HPSA. Do login operation directly.");
                    }
                    if (!ProfileOperationForHPSA.LoginForHPSA(serviceInstance, _credentials))
                    {
                        PostHealthScanStatus(status_LoginError, 100);
                        return false;
                    }
                }
                else if (string.Compare(hpsaSignedInUserIDDecrypted, CommandLineParser.CustID, true) != 0)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("FullHealthScan8 - LoginBeforeHealthScan() - Web User is different from HPSA user. Logout HPSA user then login web user.");
                    }
                    //Logout current user
                    if (!ProfileOperationForHPSA.LogoutForHPSA(serviceInstance))
                    {
                        PostHealthScanStatus(status_LogoutError, 100);
                        return false;
                    }
                    //Login web user.
                    if (!ProfileOperationForHPSA.LoginForHPSA(serviceInstance, _credentials))
                    {
                        PostHealthScanStatus(status_LoginError, 100);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScan8 - LoginBeforeHealthScan() - Exception: " + ex.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// When _data is null or empty nothing happens, so the user stays signed in with
        /// keep-signed-in left at "1". Otherwise the user is signed out and the flag set to "0"
        /// unless KeepSignedIn is "true", ignoring case; a missing KeepSignedIn counts as not
        /// "true". Exceptions, a failed parse included, are only logged.
        /// </summary>
        private void LogoutAfterHealthScan(object serviceInstance)
        {
            try
            {
                if (!string.IsNullOrEmpty(_data) )
                {
                    CacheData cacheData = JsonHelper.JsonDeserialize<CacheData>(_data);

                    if (string.Compare(cacheData.KeepSignedIn, "true", true) != 0)
                    {
                        ProfileOperationForHPSA.LogoutForHPSA(serviceInstance);
                        SetHPSAKeepSignedInValue("0");
                    }

                }
               
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScan8 - LogoutAfterHealthScan() - Exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads "Install" under HKLM, with the key path prefixed by CommonUtils.Set64BitPath.
        /// Returns an empty string when the key or value is missing, or when the value is not a
        /// string, since the cast then throws and is caught.
        /// </summary>
        private string  GetHPSAUpdatesInstallLevel()
        {
            try
            {
                string keyPath = @"Software\" + CommonUtils.Set64BitPath() + @"Hewlett-Packard\HPActiveSupport\HPHC";
                RegistryKey machineKey = Registry.LocalMachine.OpenSubKey(keyPath);
                if (machineKey != null)
                using (machineKey)
                {
                    return (string)machineKey.GetValue("Install", string.Empty);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScan8 - GetUpdatesSetting() - Exception: " + ex.Message);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes through the service's SetAnalysisInstallLevel, not the registry key
        /// GetHPSAUpdatesInstallLevel reads; failures are only logged, so the caller cannot tell
        /// whether the level changed.
        /// </summary>
        private void SetHPSAUpdatesInstallLevel(object serviceInstance, string installLevel)
        {
            try
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScan8 - SetHPSAUpdatesInstallLevel() - Set HPSA Updates Install level to: " + installLevel);
                }
                DynamicInvoke.Invoke(CommonUtils.ServiceManagerDll, CommonUtils.ServiceInterfaceClass,
                    "SetAnalysisInstallLevel", new object[] { installLevel }, serviceInstance, true, false);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScan8 - SetHPSAUpdatesInstallLevel() - Exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Current-user setting; gives an empty string when the key or value is missing or the
        /// value is not a string.
        /// </summary>
        private string GetHPSAKeepSignedInValue()
        {
            try
            {
                string keyPath = @"Software\Hewlett-Packard\HPSF";
                RegistryKey machineKey = Registry.CurrentUser.OpenSubKey(keyPath);
                if (machineKey != null)
                {
                    return (string)machineKey.GetValue("KeepSignedIn", string.Empty);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScan8 - GetHPSAKeepSignedInValue() - Exception: " + ex.Message);
                }
            }

            return string.Empty;
        }

        private void SetHPSAKeepSignedInValue(string val)
        {
            try
            {
                string keyPath = @"Software\Hewlett-Packard\HPSF";
                // Opened for writing; if the key does not exist nothing is created and the value
                // is not written.
                RegistryKey machineKey = Registry.CurrentUser.OpenSubKey(keyPath, true);
                if (machineKey != null)
                {
                    machineKey.SetValue("KeepSignedIn", val);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScan8 - SetHPSAKeepSignedInValue() - Exception: " + ex.Message);
                }
            }
        }
    }
}
