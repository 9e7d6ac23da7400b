/*
 * Fetches available updates for a system from the GetUpdatesBySysId web API and saves the raw JSON
 * response to UpdatesMeta.json. Run builds the request from SUDFParams plus the current OS and
 * scan mode, and records timing, result and error codes in the analytics session. It then handles
 * an empty reply, a fault list or a success. The SysId of the latest run is kept in a static
 * property shared by all instances. Cancel raises RunCompleted itself, after which Run skips
 * saving and its own completion; otherwise completion carries the raw response.
 */
using System;
using System.Linq;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SupportFramework.Common.Utilities;

namespace IXVEVO.SUDFClient.Task
{
    public class DownloadSUDFUpdateTask : ITask
    {
        private bool _isRunning;
        private bool _isCancelled;

        /// <summary>
        /// Static, so it holds the SysId across instances. It is updated only when the params carry
        /// a non-empty SysId, yet Run copies it to the session either way.
        /// </summary>
        public static string SysId { get; set; }

        #region ITask interface methods
        /// <summary>
        /// Cancel sudf update download task
        /// </summary>
        public void Cancel()
        {
            // Only a running task that has not been cancelled yet reacts, which keeps the cancel
            // completion event to one per run.
            if (_isRunning && !_isCancelled)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Info]Cancel SUDF update download task.");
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
        /// Run sudf update download task
        /// </summary>
        /// <param name="sudfParams">Scan params</param>
        public void Run(IParams sudfParams)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("**********Download SUDF update task starts to run.**********");
            }

            _isRunning = true;
            Exception error = null;

            // Non-SUDFParams input leaves this null; the run then skips the web call and completes
            // with no error and an empty result string.
            SUDFParams currentScanParams = sudfParams as SUDFParams;
            string strGetUpdateResult = string.Empty;

            ReportProgressChanged("Start download SUDF update files.", 0);

            try
            {
                if (currentScanParams != null)
                {
                    GetUpdatesBySysIdRequest request = new GetUpdatesBySysIdRequest();

                    request.UseCase = SharedCommon.GetUseCaseOverride(ScanTypeEnum.Update);
                    if (!string.IsNullOrEmpty(currentScanParams.SysId))
                    {
                        // The request gets the trimmed SysId, while the static property keeps the
                        // untrimmed value.
                        request.SysId = currentScanParams.SysId.Trim();
                        SysId = currentScanParams.SysId;
                    }

                    if (!string.IsNullOrEmpty(currentScanParams.Country))
                    {
                        request.Country = currentScanParams.Country.Trim();
                    }

                    if (!string.IsNullOrEmpty(currentScanParams.Language))
                    {
                        request.Language = currentScanParams.Language.Trim();
                    }

                    OSParamsCreator creator = new OSParamsCreator();
                    // Only the first OS parameter set from OSParamsCreator is sent; FirstOrDefault
                    // gives the default value if it yields none.
                    request.OS = creator.Create().FirstOrDefault();

                    // Auto is "0" for a manual scan and "1" for any other scan mode.
                    request.Auto = SharedCommon.ScanMode == ScanModeEnum.Manual ? "0" : "1";

                    Session.Instance.SysId = DownloadSUDFUpdateTask.SysId;// Add SysId for counter analytics
                    // The key joins SysId, use case, OS, Auto, country and language in that order,
                    // and is passed to CallWebAPI with the request.
                    string key = request.SysId + request.UseCase + request.OS + request.Auto + request.Country + request.Language;
                    int timeSpan = 0;
                    string result = string.Empty;
                    strGetUpdateResult = WebUtil.CallWebAPI(request, "GetUpdatesBySysId", key, ref timeSpan, ref result);
                    // Errors WebUtil collected for the call become U_8 entries, the same code used
                    // for exceptions below.
                    foreach (string errorCode in WebUtil.ErrorList)
                    {
                        Session.Instance.Error.Add(string.Format("U_8:{0}", errorCode));
                    }
                    #region counter analytics
                    Session.Instance.UpdTime = timeSpan.ToString();
                    Session.Instance.UpdRes = result;
                    #endregion
                    // The response is deserialized before the empty check. An empty reply then
                    // sets error, a fault list only logs U_7 codes, and anything else is saved.
                    GetUpdatesBySysIdResponse response = SerializeUtil.Deserialize<GetUpdatesBySysIdResponse>(strGetUpdateResult);
                    ReportProgressChanged("Start Save SUDF files.", 50);

                    if (string.IsNullOrEmpty(strGetUpdateResult))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Exception]The web service returns null.");
                        }

                        error = new Exception("The web service returns null.");
                    }
                    else if (response != null && response.FaultItemList != null && response.FaultItemList.Count > 0)
                    {
                        // Faults are joined as ReturnCode(FieldName) pairs without separators.
                        // This branch leaves error null, so completion reports no error.
                        Session.Instance.UpdRes = "6";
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
                        Session.Instance.Error.Add(string.Format("U_7:{0}", errorCodes)); //There are down time issue
                    }
                    else
                    {
                        if (response.Updates != null)
                        {
                            Session.Instance.UpdRec = response.Updates.Count.ToString(); // Get valid update count
                        }
                        // A cancel during the web call keeps UpdatesMeta.json from being
                        // overwritten.
                        if (!_isCancelled)
                        {
                            if (!FileHelper.SaveFile(strGetUpdateResult, SharedCommon.ProgramDataDeviceDirectory, "UpdatesMeta.json"))
                            {
                                Session.Instance.Error.Add("U_6"); //U_6-Fail to create "UpdatesMeta.json"
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Download SUDF update failed: " + ex.Message);
                }

                // An exception adds a U_8 code with its message and becomes the run's error.
                Session.Instance.Error.Add(string.Format("U_8:{0}", ex.Message));
                error = new Exception("Download SUDF update failed.", ex);
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]Error in download SUDF update task is " + (error == null ? "none" : error.Message));
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]Download SUDF update task finished.");
            }

            _isRunning = false;

            // Progress reaches 100 even after a failure or a cancel.
            ReportProgressChanged("End download SUDF update files.", 100);

            if (!_isCancelled)
            {
                // The raw reply is passed in the event, so callers need not reread
                // UpdatesMeta.json.
                ScanCompletedEventArgs Event = new ScanCompletedEventArgs(error, _isCancelled, strGetUpdateResult);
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
