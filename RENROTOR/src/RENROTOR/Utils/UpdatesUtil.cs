/*
 * Runs an asynchronous updates scan and turns its result into a JSON array plus a status word. The
 * constructor subscribes _scanManager_RunCompleted and creates the completion event.
 * StartUpdatesScan starts the scan with values from SysInfo and CommandLineParser, and
 * GetUpdatesList blocks until the handler signals or the timeout passes. The handler writes
 * _updatesList and _scanStatus, then sets _scanCompleted and the event. Status is "OK", "Error",
 * "NonHP" or, from GetUpdatesList only, "Timeout".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IXVEVO.SUDFClient;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.ScanResult;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SupportFramework.Common.Utilities;
using System.Threading;
using System.Web;

namespace RENROTOR.Utils
{
    class UpdatesUtil
    {
        private ScanManager _scanManager = null;
        /// <summary>
        /// Stays "[]" when the scan finds nothing, so callers always receive a JSON array.
        /// </summary>
        private string _updatesList = "[]";
        private AutoResetEvent _scanCompletedEvent;
        private string _scanStatus;
        /// <summary>
        /// GetUpdatesList checks this instead of the WaitOne result; once true it stays true.
        /// </summary>
        private bool _scanCompleted = false;

        public UpdatesUtil()
        {
            _scanManager = new ScanManager();
            _scanManager.RunCompleted += _scanManager_RunCompleted;
            _scanCompletedEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Called when SUK is finished for checking updates.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _scanManager_RunCompleted(object sender, ScanCompletedEventArgs e)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("UpdatesUtil - _scanManager_RunCompleted() - ENTRY");
            }
            // Found updates make the status "OK" even when e.Error is set.
            if (e.ScanResult != null && e.ScanResult.Count > 0)
            {
                //Update the _updatesList variable if some updates are found.
                StringBuilder strUpdates = new StringBuilder();
                foreach (IScanResult res in e.ScanResult)
                {
                    SUDFUpdateResult sudfUpdates = res as SUDFUpdateResult;
                    string severity = string.Empty;
                    // Severity 1, 2 and 3 map to Alert, Warning and Info; any other value leaves
                    // an empty string in the JSON.
                    switch (sudfUpdates.Severity)
                    {
                        case 1:
                            severity = "Alert";
                            break;
                        case 2:
                            severity = "Warning";
                            break;
                        case 3:
                            severity = "Info";
                            break;
                    }
                    // Values are JSON-escaped, so a quote or backslash in a title or URL stays
                    // valid JSON.
                    strUpdates.Append("{" + string.Format("\"SpName\": \"{0}\", \"Title\": \"{1}\", \"Url\": \"{2}\", \"Severity\": \"{3}\"", HttpUtility.JavaScriptStringEncode(sudfUpdates.Code), HttpUtility.JavaScriptStringEncode(sudfUpdates.Title), HttpUtility.JavaScriptStringEncode(sudfUpdates.Location), severity) + "},");
                }
                // Drops the trailing comma, so "{...},{...}," becomes "{...},{...}"; this branch
                // always has at least one result, so there is always a comma to remove.
                strUpdates = strUpdates.Remove(strUpdates.Length - 1, 1);
                _updatesList = "[" + strUpdates.ToString() + "]";

                //Set _scanStatus to be "OK" since updates are found.
                _scanStatus = "OK";

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(string.Format("UpdatesUtil - _scanManager_RunCompleted() - Get {0} updates. Set UpdatesScan status to OK. ", e.ScanResult.Count));
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("UpdatesUtil - _scanManager_RunCompleted() - Updates list: " + _updatesList);
                }
            }
            else if (e.Error == null)
            {
                //If no updates are found and Error is null, it means no updates are available for this device.
                _scanStatus = "OK";

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("UpdatesUtil - _scanManager_RunCompleted() - Can't get any updates. Since error is null, set UpdatesScan status to OK.");
                }
            }
            else
            {
                // With an error and no results, the status depends on SysInfo.IsHPMachine.
                if (SysInfo.IsHPMachine)
                {
                    _scanStatus = "Error";

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("UpdatesUtil - _scanManager_RunCompleted() - Can't get any updates. Since error is not null, for HP PC, set UpdatesScan status to Error.");
                    }
                }
                else
                {
                    //Set _scanStatus to be "NonHP" since it's not HP device.
                    _scanStatus = "NonHP";

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("UpdatesUtil - _scanManager_RunCompleted() - Can't get any updates. Since error is not null, for Non-HP PC, set UpdatesScan status to NonHP.");
                    }
                }
            }

            // Set last, after the list and status are written, so a waiter woken by the event or
            // seeing _scanCompleted reads the final values.
            _scanCompleted = true;
            _scanCompletedEvent.Set();
        }

        public void StartUpdatesScan()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("UpdatesUtil - StartUpdatesScan() - ENTRY.");
            }

            SUDFParams scanParams = new SUDFParams();
            scanParams.Client = "RENROTOR";
            scanParams.SysId = SysInfo.SysID;
            scanParams.ProductLine = SysInfo.ProductLineCode;
            // Joins the two codes, so "en" and "us" give "en-us".
            scanParams.Language = CommandLineParser.LC + "-" + CommandLineParser.CC;
            scanParams.Country = CommandLineParser.CC;
            scanParams.Auto = "3";

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(string.Format("UpdatesUtil - StartUpdatesScan() - SUDFParams: Client = RENROTOR; SysId = {0}; ProductLine = {1}; Language = {2}; Country = {3}; Auto = 3", scanParams.SysId, scanParams.ProductLine, scanParams.Language, scanParams.Country));
            }

            // Returns without waiting; the result arrives through _scanManager_RunCompleted.
            _scanManager.ScanSUDFUpdateAsync(scanParams);
        }

        public string GetUpdatesList(ref string updatesScanStatus)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("UpdatesUtil - GetUpdatesList() - ENTRY");
            }

            // Timeout is in seconds, so 60 gives 60000 ms. The event resets after releasing one
            // wait, so a second call waits the full timeout, yet still returns the list because
            // _scanCompleted stays true.
            _scanCompletedEvent.WaitOne(CommandLineParser.Timeout * 1000);

            if (_scanCompleted)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("UpdatesUtil - GetUpdatesList() - Updates scan completed. Return updates list.");
                }
                updatesScanStatus = _scanStatus;
                return _updatesList;
            }
            else
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("UpdatesUtil - GetUpdatesList() - Updates scan timeout. Return empty list.");
                }

                // Also reached when StartUpdatesScan was never called.
                updatesScanStatus = "Timeout";
                return "[]";
            }
        }
    }
}
