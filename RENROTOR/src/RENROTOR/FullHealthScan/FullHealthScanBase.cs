/*
 * Decides whether a full health scan was requested for this machine, checks that the product and
 * serial numbers given on the command line match the device, fetches session credentials and
 * optional prefetched data from a web cache, and reports progress through the abstract
 * PostHealthScanStatus. Derived classes supply HPSAIsOpen and the status posting; each failure
 * path here posts a status with progress 100 and then returns false. Progress comes either from a
 * watched registry value or from a timer that raises an estimate by 5 on each tick. Each Stop
 * method acts on the object its matching Start method created.
 */
using IXVEVO.ProfileService.Models;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Service.Utilities;
using RENROTOR.Utils;
using Microsoft.Win32;
using System;
using System.Threading;

namespace RENROTOR.FullHealthScan
{
    abstract class FullHealthScanBase
    {
        /// <summary>
        /// Status strings passed as the first argument to PostHealthScanStatus.
        /// </summary>
        protected readonly string status_ProductMismatch = "ProductMismatch";
        protected readonly string status_HPSAScanning = "HPSAScanning";
        protected readonly string status_HPSAOpen = "HPSAOpen";
        protected readonly string status_NoHPSA = "NoHPSA";
        protected readonly string status_LogoutError = "LogoutError";
        protected readonly string status_LoginError = "LoginError";
        protected readonly string status_InProgress = "InProgress";
        protected readonly string status_OK = "OK";
        protected readonly string status_Error = "Error";
        protected readonly string status_Timeout = "TimeOut";

        protected string _strCredentials;           // retrieved session credientials
        protected string _data;                     // retrieved session prefetched data
        protected SessionCredentials _credentials;   // retrieved session credientials
        /// <summary>
        /// The registry handler signals this when HPSA reports a finished value, but only if a
        /// derived class has assigned it.
        /// </summary>
        protected AutoResetEvent _healthScanFinishedEvent;
        private RegistryValueChange _progressChange;
        private string _progressRegPath;
        private string _progressRegName;

        private Timer _progressTimer;
        /// <summary>
        /// Starts at 0 and grows by 5 on each timer tick.
        /// </summary>
        private int _estimateProgress;

        public abstract bool HPSAIsOpen();

        protected abstract void PostHealthScanStatus(string healthScanStatus, int progress);

        /// <summary>
        /// True only when the command-line scan option is FullHealthScan.
        /// </summary>
        public bool FullHealthScanIsRequired()
        {
            if (CommandLineParser.UpdatesScan == CommandLineParser.UpdatesScanOptions.FullHealthScan)
            {
                return true;
            }

            return false;
        }

        public bool DeviceContextIsLocalHost()
        {
            // A missing product or serial number on the command line counts as a mismatch.
            if (string.IsNullOrEmpty(CommandLineParser.Pn) || string.IsNullOrEmpty(CommandLineParser.Sn))
            {
                PostHealthScanStatus(status_ProductMismatch, 100);
                return false;
            }

            string deviceSN = SysInfo.SerialNumber;
            string devicePN = SysInfo.ProductNumber;

            // some laptops include string like "#aba" in the returned product number, so we need remove them first
            if (!string.IsNullOrEmpty(devicePN) && devicePN.Contains("#"))
            { 
                devicePN = devicePN.Substring(0, devicePN.IndexOf("#"));
            }

            // Pn is non-empty here because of the check above. The command-line value is cut at
            // "#" and then loses one trailing "/", so "AB123/#X" becomes "AB123". The device value
            // is only cut at "#".
            string cmdPN = CommandLineParser.Pn;
            if (cmdPN.Contains("#"))
            {
                cmdPN = cmdPN.Substring(0, cmdPN.IndexOf("#"));
                if (cmdPN.EndsWith("/"))
                {
                    cmdPN = cmdPN.Substring(0, cmdPN.Length - 1);
                }
            }

            // Both numbers are compared ignoring case, and both must match.
            if (String.Compare(cmdPN, devicePN, true) == 0
                    && String.Compare(CommandLineParser.Sn, deviceSN, true) == 0)
            {
                return true;
            }

            PostHealthScanStatus(status_ProductMismatch, 100);
            return false;
        }

        // retrieve credentials from the session cache
        public bool GetCredentials(string webHost, string apiKey)
        {
            // Without a cache token there is nothing to look up, so a generic Error is posted.
            if (string.IsNullOrEmpty(CommandLineParser.Token))
            {
                PostHealthScanStatus(status_Error, 100);
                return false;
            }

            // Stays Error unless the response carries faults, in which case the first fault's
            // ReturnCode replaces it.
            string errorCode = status_Error;

            string cacheRes = AWS.WebGet(null, "cache?CacheToken=" + CommandLineParser.Token, webHost, apiKey);

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("FullHealthScanBase - GetCredentials() - AWS Cache API response length: " + (cacheRes == null ? 0 : cacheRes.Length), DebugLog.IndentType.None);
            }

            if (!string.IsNullOrEmpty(cacheRes))
            {
                GetSessionCacheResponse cacheResObj = JsonHelper.JsonDeserialize<GetSessionCacheResponse>(cacheRes);

                // Credentials alone mean success, even when Data is absent. They are kept both as
                // the object and as its JSON text.
                if (cacheResObj.Credentials != null)
                {
                    _credentials = cacheResObj.Credentials;
                    _strCredentials = JsonHelper.JsonSerializer<SessionCredentials>(cacheResObj.Credentials);

                    // retrieve Data node if found
                    if (cacheResObj.Data != null)
                    {
                        // Takes Data as raw JSON text rather than re-serializing the object. The
                        // copy runs from the first "{" after the key to the "}" that closes it, past
                        // any nested object. An index of 0 is skipped as well as not found.
                        int dataIndex = cacheRes.IndexOf("\"Data\":");
                        if (dataIndex > 0)
                        {
                            dataIndex = cacheRes.IndexOf("{", dataIndex);
                            int dataEndIndex = dataIndex;
                            // depth counts braces from the opening one. For {"a":{"b":1}} it goes
                            // 1, 2, 1, 0, and the loop stops on the final brace, which the
                            // Substring below includes.
                            for (int depth = 0; dataEndIndex < cacheRes.Length; dataEndIndex++)
                            {
                                if (cacheRes[dataEndIndex] == '{')
                                    depth++;
                                else if (cacheRes[dataEndIndex] == '}' && --depth == 0)
                                    break;
                            }
                            _data = cacheRes.Substring(dataIndex, dataEndIndex - dataIndex + 1);
                        }
                    }

                    return true;
                }
                else if (cacheResObj.FaultItemList != null && cacheResObj.FaultItemList.Count > 0)
                {
                    errorCode = cacheResObj.FaultItemList[0].ReturnCode;
                }
            }

            // Reached when the response is empty or carries no credentials. The posted code is
            // Error or the first fault's ReturnCode.
            PostHealthScanStatus(errorCode, 100);
            return false;
        }

        protected bool StartProgressMonitor(string progressRegValuePath, string progressRegValueName)
        {
            try
            { 
                _progressRegPath = progressRegValuePath;
                _progressRegName = progressRegValueName;

                // Watches the named value under HKLM. The handler reopens the key and reads the
                // value itself, using the path and name stored above.
                _progressChange = new RegistryValueChange(
                    Registry.LocalMachine,
                    _progressRegPath,
                    _progressRegName); // value to monitor
                _progressChange.RegistryValueChanged += new EventHandler<RegistryValueChangedEventArgs>(ProgressChange_RegistryValueChanged);
                _progressChange.Start();

                return true;
            }
            catch (Exception ex)
            { 
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScanBase - StartProgressMonitor() - Exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }

            return false;
        }
        
        protected void StopProgressMonitor()
        {
            try
            {
                _progressChange.Stop();
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScanBase - StopProgressMonitor() - Exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Runs on each change of the watched value. If HPSA is installed, the value is read as a
        /// string: "0" posts OK, "25" posts Error, both signal the finish event, and any other
        /// value is ignored. Otherwise the value is read as a number and posted as InProgress when
        /// it is from 0 to 100. Read or cast failures are caught and only logged.
        /// </summary>
        private void ProgressChange_RegistryValueChanged(object sender, RegistryValueChangedEventArgs e)
        {
            try
            { 
                // Get the progress value from the registry
                RegistryKey hkey = Registry.LocalMachine.OpenSubKey(_progressRegPath);
                if (hkey != null)
                using (hkey)
                {
                    // handle HPSA progress
                    if (CommonUtils.HPSADesktopIsInstalled())
                    {
                        string progressVal = (string)hkey.GetValue(_progressRegName, "0");
                        switch (progressVal)
                        {
                            case "0":
                                if (_healthScanFinishedEvent != null)
                                {
                                    _healthScanFinishedEvent.Set();
                                }

                                PostHealthScanStatus(status_OK, 100);
                                break;
                            case "25":
                                if (_healthScanFinishedEvent != null)
                                {
                                    _healthScanFinishedEvent.Set();
                                }

                                PostHealthScanStatus(status_Error, 100);
                                break;
                        }
                    }
                    // or handle HPSS progress
                    else
                    {
                        // Unboxing to int works only when the stored value is a DWORD. Any other
                        // type throws InvalidCastException, which the catch below logs.
                        int progressVal = (int)hkey.GetValue(_progressRegName, 0);
                        if (0 <= progressVal && progressVal <= 100)
                        {
                            PostHealthScanStatus(status_InProgress, progressVal);
                        }
                    }
                }
            }
            catch (Exception ex)
            { 
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScanUtil - ProgressChange_RegistryValueChanged() - Exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            
        }

        protected bool StartEstimateProgressMonitor()
        {
            try
            { 
                // Sets the tick so that 20 ticks of 5% cover the timeout. Timeout is in seconds.
                // For example, 600 gives 30000 ms and 30 gives 1500 ms.
                int progressTimerInterval = CommandLineParser.Timeout * 1000 / 20;
                // A due time of 0 makes the first tick fire at once and post 0.
                _progressTimer = new Timer(progressTimerMethod, null, 0, progressTimerInterval);

                return true;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(
                        "FullHealthScanBase - StartEstimateProgressMonitor() - Exception: " 
                            + ex.Message,
                        DebugLog.IndentType.None);
                }
            }

            return false;
        }

        protected void StopEstimateProgressMonitor()
        {
            // Needs StartEstimateProgressMonitor to have created the timer.
            _progressTimer.Dispose();
        }

        private void progressTimerMethod(object o)
        {
            // Posts 0, 5, …, 95 over 20 ticks. From 100 on, ticks still raise the counter but post
            // nothing.
            if (0 <= _estimateProgress && _estimateProgress < 100)
            {
                PostHealthScanStatus(status_InProgress, _estimateProgress);
            }

            _estimateProgress += 5;
        }

    }
}
