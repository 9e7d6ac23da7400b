/*
 * Fetches message metadata from the GetMessages web API for a product line, country and language,
 * and saves the raw JSON response to MessagesMeta.json. Run builds the request from SUDFParams and
 * records timing, result and error codes in the analytics session. It then sorts the response into
 * empty, fault or success handling. Cancel raises RunCompleted itself and sets a flag, so Run
 * neither saves the file nor raises completion again. On completion the event also carries the raw
 * response string.
 */
using System;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.ScanParams;
using System.Security;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SupportFramework.Common.Utilities;

namespace IXVEVO.SUDFClient.Task
{
    public class DownloadSUDFMessageTask : ITask
    {
        private bool _isRunning;
        private bool _isCancelled;

        #region ITask interface methods
        /// <summary>
        /// Cancel message download task
        /// </summary>
        public void Cancel()
        {
            // Only a running task that is not yet cancelled reacts, so completion is raised at
            // most once from here per run.
            if (_isRunning && !_isCancelled)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Info]Cancel SUDF message download task.");
                }

                _isCancelled = true;

                ScanCompletedEventArgs Event = new ScanCompletedEventArgs(null, _isCancelled);
                if (this.RunCompleted != null)
                {
                    this.RunCompleted(this, Event);
                }
            }
        }

        /// <summary>
        /// Run message download task
        /// </summary>
        /// <param name="sudfParams">Scan params</param>
        public void Run(IParams sudfParams)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("**********Download SUDF message task starts to run.**********");
            }

            _isRunning = true;
            // The cancel flag is reset at the start of each run, so one instance can run again
            // after being cancelled.
            _isCancelled = false;
            Exception error = null;

            // Non-SUDFParams input leaves this null; the run then skips the request and completes
            // with no error and an empty result string.
            SUDFParams currentScanParams = sudfParams as SUDFParams;
            string strGetMessageResult = string.Empty;

            ReportProgressChanged("Start download SUDF message files.", 0);

            try
            {
                if (currentScanParams != null)
                {
                    GetMessagesRequest request = new GetMessagesRequest();

                    request.UseCase = request.UseCase = SharedCommon.GetUseCaseOverride(ScanTypeEnum.Message);
                    // Only non-empty values are copied into the request, trimmed; empty ones leave
                    // the request's own defaults.
                    if (!string.IsNullOrEmpty(currentScanParams.ProductLine))
                    {
                        request.PL = currentScanParams.ProductLine.Trim();
                    }

                    if (!string.IsNullOrEmpty(currentScanParams.Country))
                    {
                        request.CountryCd = currentScanParams.Country.Trim();
                    }

                    if (!string.IsNullOrEmpty(currentScanParams.Language))
                    {
                        request.Language = currentScanParams.Language.Trim();
                    }

                    if (!string.IsNullOrEmpty(currentScanParams.SysId))
                    {
                        // SysId is not sent in this request; it only goes to the session.
                        Session.Instance.SysId = currentScanParams.SysId; // Add SysId for counter analytics
                    }

                    // The key is a plain concatenation of the request fields; for example, PL
                    // "AB", use case "C", country "US" and language "en" give "ABCUSen". It is
                    // passed to CallWebAPI along with the request.
                    string key = request.PL + request.UseCase + request.CountryCd + request.Language;

                    int timeSpan = 0;
                    string result = string.Empty;
                    strGetMessageResult = WebUtil.CallWebAPI(request, "GetMessages", key, ref timeSpan, ref result);
                    #region counter analytics
                    // Each error WebUtil recorded for the call becomes an M_17 code, the same code
                    // used for exceptions below.
                    foreach(string errorCode in WebUtil.ErrorList)
                    {
                        Session.Instance.Error.Add(string.Format("M_17:{0}", errorCode));
                    }
                    Session.Instance.MsgTime = timeSpan.ToString();
                    Session.Instance.MsgRes = result;
                    #endregion
                    // The response is deserialized before the empty check. Empty text then becomes
                    // the run's error, a fault list is logged as M_16 without setting error, and
                    // anything else is saved.
                    GetMessagesResponse response = SerializeUtil.Deserialize<GetMessagesResponse >(strGetMessageResult);
                    ReportProgressChanged("Start Save SUDF files.", 50);

                    if (string.IsNullOrEmpty(strGetMessageResult))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Exception]The web service returns null.");
                        }

                        error = new Exception("The web service returns null.");
                    }
                    else if (response != null && response.FaultItemList != null && response.FaultItemList.Count > 0)
                    {
                        // Fault codes are joined as ReturnCode(FieldName) with no separator, so
                        // two faults give for example "3(PL)5(Language)". This branch leaves error
                        // null, so completion reports no error.
                        Session.Instance.MsgRes = "6";
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Exception]The web service returns error below:");
                        }
                        string errorCodes = string.Empty;
                        foreach (FaultResponse fault in response.FaultItemList)
                        {
                            errorCodes += string.Format("{0}({1})", fault.ReturnCode, fault.FieldName);
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Exception]" + fault.ToString());
                            }
                        }
                        Session.Instance.Error.Add(string.Format("M_16:{0}", errorCodes)); //There are down time issue
                    }
                    else
                    {
                        if (response.Messages != null)
                        {
                            Session.Instance.MsgRec = response.Messages.Count.ToString(); // Get valid message count
                        }
                        // A cancel that arrives during the web call keeps the file from being
                        // written.
                        if (!_isCancelled)
                        {
                            if (!FileHelper.SaveFile(strGetMessageResult, SharedCommon.ProgramDataDeviceDirectory, "MessagesMeta.json"))
                            {
                                Session.Instance.Error.Add("M_14"); //M_14-Fail to create "MessagesMeta.json"
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Session.Instance.Error.Add(string.Format("M_17:{0}", ex.Message));
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Download SUDF message failed: " + ex.Message);
                }

                error = new Exception("Download SUDF message failed.", ex);
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]Error in download SUDF message task is "+(error==null?"none":error.Message));
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]Download SUDF message task finished.");
            }

            _isRunning = false;

            // Progress reaches 100 before the cancel check, whether or not the run was cancelled.
            ReportProgressChanged("End download SUDF message files.", 100);

            if (!_isCancelled)
            {
                // The raw response text travels with the event, so callers can use it without
                // reading MessagesMeta.json.
                ScanCompletedEventArgs Event = new ScanCompletedEventArgs(error, _isCancelled, strGetMessageResult);
                if (this.RunCompleted != null)
                {
                    this.RunCompleted(this, Event);
                }
            }
        }

        public event EventHandler<ScanCompletedEventArgs> RunCompleted;

        public event EventHandler<ScanProgressChangedEventArgs> RunProgressChanged;
        #endregion

        /// <summary>
        /// Invoke progress changed event with details and progress percentage
        /// </summary>
        /// <param name="details">Progress details</param>
        /// <param name="progressPercentage">Progress percentage</param>
        private void ReportProgressChanged(string details, int progressPercentage)
        {
            ScanProgressChangedEventArgs Event = new ScanProgressChangedEventArgs(details, progressPercentage);
            if (this.RunProgressChanged != null)
            {
                this.RunProgressChanged(this, Event);
            }
        }
    }
}
