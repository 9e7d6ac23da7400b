/*
 * Coordinates scans for a caller. Each async entry point cancels any running engine, records scan
 * type, client and mode in the static SharedCommon state, prepares the singleton Session, then
 * creates one engine, subscribes to its events and starts it. Only one engine is held at a time,
 * so a new scan replaces the one before it. Engine progress is turned into SharedCommon step
 * results and percentages, then forwarded through two events. Completion closes the BITS
 * downloads, sends the session report and raises RunCompleted.
 */
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Engine;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.ScanResult;
using IXVEVO.SUDFClient.Task;
using IXVEVO.SupportFramework.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace IXVEVO.SUDFClient
{
    public class ScanManager
    {
        public event EventHandler<ScanCompletedEventArgs> RunCompleted;
        public event EventHandler<ScanProgressChangedEventArgs> ScanProgressChanged;
        public event EventHandler<ScanProgressChangedEventArgs> ScanAllProgressChanged;
        /// <summary>
        /// Null while idle. Each async entry point sets it, and Cancel clears it.
        /// </summary>
        IEngine _engine;
        public ScanManager()
        {
            DebugLog.Init("SUDFClient", false);
            // This replaces the process-wide setting, so every later HTTPS connection in the
            // process can negotiate only TLS 1.0, 1.1 or 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        public void FullSUDFScanAsync(IParams sudfParams)
        {
            // Cancelling first detaches the old engine's handlers, so late events from an earlier
            // scan cannot reach this manager's subscribers.
            Cancel();
            SharedCommon.ScanType = ScanTypeEnum.Full;
            // p is null for other IParams types. Client and scan mode then keep their earlier
            // static values, and SetSessionInfo falls back to its defaults.
            SUDFParams p = sudfParams as SUDFParams;
            if (p != null)
            {
                SharedCommon.Client = p.Client;
                SetMode(p.Auto);
            }
            SetSessionInfo(p);
            
            _engine = new SUDFFullEngine();
            _engine.ScanCompleted+=Engine_ScanCompleted;
            _engine.ScanProgressChanged+=_engine_ScanProgressChanged;

            // The handlers are attached before StartAsync, so events raised as the engine starts
            // are not lost.
            _engine.StartAsync(sudfParams);
        }

        public void ScanSUDFUpdateAsync(IParams sudfParams)
        {
            Cancel();
            SharedCommon.ScanType = ScanTypeEnum.Update;
            SUDFParams p = sudfParams as SUDFParams;
            if (p != null)
            {
                SharedCommon.Client = p.Client;
                SetMode(p.Auto);
            }
            SetSessionInfo(p);
            _engine = new SUDFUpdateEngine();
            _engine.ScanCompleted +=Engine_ScanCompleted;
            _engine.ScanProgressChanged+=_engine_ScanProgressChanged;
            _engine.StartAsync(sudfParams);
        }

        public void ScanSUDFMessageAsync(IParams sudfParams)
        {
            Cancel();
            SharedCommon.ScanType = ScanTypeEnum.Message;
            SUDFParams p = sudfParams as SUDFParams;
            if (p != null)
            {
                SharedCommon.Client = p.Client;
                SetMode(p.Auto);
            }
            SetSessionInfo(p);
            _engine = new SUDFMessageEngine();
            
            _engine.ScanCompleted+=Engine_ScanCompleted;
            _engine.ScanProgressChanged+=_engine_ScanProgressChanged;

            _engine.StartAsync(sudfParams);
        }

        public void ScanSUDFCustomAsync(IParams customParams)
        {
            // Unlike the other entry points, this sets the scan type before cancelling and leaves
            // client, mode and session as the previous scan set them.
            SharedCommon.ScanType = ScanTypeEnum.Custom;
            Cancel();
            _engine = new SUDFCustomEngine();
            
            _engine.ScanCompleted+=Engine_ScanCompleted;
            _engine.ScanProgressChanged+=_engine_ScanProgressChanged;

            _engine.StartAsync(customParams);
        }

        public List<IScanResult> ScanSUDFCustom(IParams customParams)
        {
            SharedCommon.ScanType = ScanTypeEnum.Custom;
            // This runs on the caller's thread and returns the results directly. It leaves _engine
            // untouched and raises no events.
            return new DetectSUDFUpdateTask().StartDetect(customParams);
        }
        public void Cancel()
        {
            if (_engine != null)
            {
                _engine.Cancel();
                _engine.ScanCompleted -= Engine_ScanCompleted;
                _engine.ScanProgressChanged -= _engine_ScanProgressChanged;
                _engine = null;
                // BITS is closed only when an engine existed, so calling Cancel while idle does
                // nothing.
                WebDownloader.CloseBITS();
            }
        }
        private void SetSessionInfo(SUDFParams p)
        {
            Session.Instance.Init();
            string sessionID = p?.SessionID;
            // If the SessionId registry value exists, its text becomes the session ID. Otherwise
            // each call makes a fresh GUID, so two scans without that value get different IDs.
            object regSessionId = RegistryHelper.GetLMSoftwareKeyValue("MellaDor\\HPActiveSupport\\HPSF\\Targeting", "SessionId");
            if (regSessionId == null)
            {
                sessionID = Guid.NewGuid().ToString();
            }
            else
                sessionID = regSessionId.ToString();
            Session.Instance.SessionID = sessionID;
            Session.Instance.Mode = "1";
            // Session mode is the inverse of Auto: "1" gives "0", "0" gives "1", empty keeps the
            // default "1", and any other value is copied as is. Params that are not SUDFParams keep
            // the defaults.
            if (p != null && !string.IsNullOrEmpty(p.Auto))
            {
                if (string.Compare(p.Auto, "1") == 0)
                {
                    Session.Instance.Mode = "0";
                }
                else if (string.Compare(p.Auto, "0") == 0)
                {
                    Session.Instance.Mode = "1";
                }
                else
                {
                    Session.Instance.Mode = p.Auto;
                }
            }
            // Optin ends up null when the params are not SUDFParams.
            Session.Instance.OptinString = p?.Optin;
        }

        private void SetMode(string auto)
        {
            // Only the exact text "1" selects Auto. Null, empty, "0" and any other text select
            // Manual.
            if (string.IsNullOrEmpty(auto))
            {
                SharedCommon.ScanMode = ScanModeEnum.Manual;
            }
            else if (string.Compare(auto, "1") == 0)
            {
                SharedCommon.ScanMode = ScanModeEnum.Auto;
            }
            else
            {
                SharedCommon.ScanMode = ScanModeEnum.Manual;
            }
        }

        private void Engine_ScanCompleted(object sender, ScanCompletedEventArgs e)
        {
            // Downloads are closed and the report is sent before subscribers are notified.
            WebDownloader.CloseBITS();
            Session.Instance.SendReport();
            if (RunCompleted != null)
            {
                RunCompleted.Invoke(this, e);
            }
        }        

        private void _engine_ScanProgressChanged(object sender, ScanProgressChangedEventArgs e)
        {
            // ScanEventDetails must not be null. Only texts containing "[" are treated as step
            // messages; the rest skip step bookkeeping and ScanProgressChanged but still reach
            // ScanAllProgressChanged.
            if (e.ScanEventDetails.Contains("["))
            {
                var details = e.ScanEventDetails;
                if (e.UserState != null)
                {
                    // A non-null UserState must be a boxed bool, or this cast throws
                    // InvalidCastException.
                    var result = (bool)e.UserState;
                    // Markers are tested in order, so "[1]" wins when a text holds several. Marker
                    // [n] stores the result of step n-1. For example, "[3]" with true records step
                    // 2 as true and sets progress to "15".
                    if (details.Contains("[1]"))
                    {
                        SharedCommon.SetActiveCheckProgress("5");
                    }
                    else if (details.Contains("[2]"))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Info]ScanProgressChanged Step 1 result: " + result, DebugLog.IndentType.None);
                        }
                        SharedCommon.SetProgressResult(result, 1);
                        SharedCommon.SetActiveCheckProgress("10");
                    }
                    else if (details.Contains("[3]"))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Info]ScanProgressChanged Step 2 result: " + result, DebugLog.IndentType.None);
                        }
                        SharedCommon.SetProgressResult(result, 2);
                        SharedCommon.SetActiveCheckProgress("15");
                    }
                    else if (details.Contains("[4]"))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Info]ScanProgressChanged Step 3 result: " + result, DebugLog.IndentType.None);
                        }
                        SharedCommon.SetProgressResult(result, 3);
                        SharedCommon.SetActiveCheckProgress("20");
                    }
                    else if (details.Contains("[5]"))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Info]ScanProgressChanged Step 4 result: " + result, DebugLog.IndentType.None);
                        }
                        SharedCommon.SetProgressResult(result, 4);
                        SharedCommon.SetActiveCheckProgress("30");
                    }
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Info]ScanProgressChanged Running step: " + details, DebugLog.IndentType.None);
                    }
                }
                // Bracketed messages without a UserState skip the step bookkeeping but are still
                // forwarded here.
                ScanProgressChanged?.Invoke(this, e);
            }

            ScanAllProgressChanged?.Invoke(this, e);
        }
    }
}
