/*
 * Loads a cached update catalogue from UpdatesMeta.json in the device data directory, checks
 * entries with UpdateDetector and returns those that pass as SUDFUpdateResult items. StartDetect
 * drives the run: it chooses a full scan or a GUID-filtered scan, reports progress through
 * RunProgressChanged, records error codes in Session and raises RunCompleted. Cancel and the
 * detection loops share the _isRunning and _isCancelled flags; the loops poll the cancel flag once
 * per item. Whichever of Cancel or the end of StartDetect wins under _runLock raises the
 * completion event, so a run produces at most one RunCompleted.
 */
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Detector;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.ScanResult;
using IXVEVO.SupportFramework.Common.Utilities;
using System;
using System.Collections.Generic;
using System.IO;

namespace IXVEVO.SUDFClient.Task
{
    internal class DetectSUDFUpdateTask : ITask
    {
        /// <summary>
        /// True from the start of StartDetect until just before its final progress report; Cancel
        /// acts only while it is set.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Reset at every StartDetect, polled once per item by both detection loops, and checked
        /// again before results are kept and before StartDetect raises completion.
        /// </summary>
        private bool _isCancelled;
        private readonly object _runLock = new object();

        /// <summary>
        /// Task is completed
        /// </summary>
        public event EventHandler<ScanCompletedEventArgs> RunCompleted;

        /// <summary>
        /// Percentage of completion changes
        /// </summary>
        public event EventHandler<ScanProgressChangedEventArgs> RunProgressChanged;

        /// <summary>
        /// Cancel task
        /// </summary>
        public void Cancel()
        {
            // RunCompleted fires here at most once per run, with cancelled set and no results;
            // StartDetect then skips its own completion event, so listeners never get two. The
            // lock keeps this check apart from the end of StartDetect.
            lock (_runLock)
            {
                // Cancelling when no run is active, or a second time in the same run, does
                // nothing.
                if (_isRunning && !_isCancelled)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Update]Cancel SUDF update detect task.", DebugLog.IndentType.None);
                    }

                    // Cancel
                    _isCancelled = true;

                    // Task is cancelled.
                    var e = new ScanCompletedEventArgs(null, _isCancelled, null);
                    RunCompleted?.Invoke(this, e);
                }
            }
        }

        /// <summary>
        /// Detect SUDF updates
        /// </summary>
        /// <param name="scanParams"></param>
        public List<IScanResult> StartDetect(IParams scanParams)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("**********Detect SUDF update task starts to run.**********", DebugLog.IndentType.None);
            }

            // Both flags are reset here, so the same task object can be run again after a
            // cancelled run.
            _isRunning = true;
            _isCancelled = false;
            Exception exception = null;
            //Detect param
            var param = scanParams as CustomScanParams;

            // Stays empty on a parameter error, a load failure, an exception or a cancel; its
            // count still goes to Session.UpdCount.
            var updates = new List<IScanResult>();

            // Start
            ReportProgressChanged("Start detect SUDF updates.", 0);

            try
            {
                // A parameter object that is null or not a CustomScanParams skips detection and
                // completes with the param error.
                if (param != null)
                {
                    /********Load updates********/
                    var loadStatus = FileLoadResult.Successful;
                    // The loader sets loadStatus through the ref argument; only the null check on
                    // the response below decides whether detection goes on.
                    var getUpdateResponse = FileHelper.LoadJsonFile<GetUpdatesBySysIdResponse>(Path.Combine(SharedCommon.ProgramDataDeviceDirectory, "UpdatesMeta.json"), ref loadStatus);
                    // A missing file adds "U_4" and a failed load adds "U_5" to the session
                    // errors, in addition to any exception reported below.
                    if (loadStatus == FileLoadResult.NotExist)
                    {
                        Session.Instance.Error.Add("U_4");
                    }

                    if (loadStatus == FileLoadResult.LoadFailed)
                    {
                        Session.Instance.Error.Add("U_5");
                    }

                    if (getUpdateResponse != null)
                    {
                        var updateLibrary = getUpdateResponse.Updates;
                        var scanResult = new List<SUDFUpdate>();

                        //1.Detect all updates
                        if (param.GUIDList == null)
                        {
                            // Only a null GUIDList means a full scan; an empty list goes to
                            // DetectUpdatesByGUID and matches nothing.
                            scanResult = DetectAllUpdates(updateLibrary);
                        }
                        else//2.Only detect updates which GUID is in list
                        {
                            // Results from this path skip FilterResult, so several versions with
                            // the same title can all be returned.
                            scanResult = DetectUpdatesByGUID(updateLibrary, param.GUIDList);
                        }

                        //Add detect result
                        if (_isCancelled == false)
                        {
                            // The loops already return an empty list when cancelled mid-scan; this
                            // check also drops results when the cancel comes after the loop has
                            // finished.
                            foreach (var item in scanResult)
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("[Update]Add detect result " + item.Title, DebugLog.IndentType.None);
                                }

                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("[Update]GUID= " + item.Guid, DebugLog.IndentType.None);
                                }

                                updates.Add(new SUDFUpdateResult(item));
                            }
                        }
                    }
                    else
                    {
                        exception = new Exception("Update content is empty.");
                    }
                }
                else
                {
                    exception = new Exception("Detect SUDF update param error.");
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown by loading or detection is logged as "U_8:" plus its
                // message and passed on as the inner exception of the completion error.
                Session.Instance.Error.Add($"U_8:{ex.Message}");
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Detection SUDF updates failed: " + ex.Message, DebugLog.IndentType.None);
                }

                exception = new Exception("Detection SUDF updates failed.", ex);
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Update]Error in detect SUDF update task is " + (exception == null ? "none" : exception.Message), DebugLog.IndentType.None);
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Update]Detect SUDF update task finished", DebugLog.IndentType.None);
            }

            // After this, Cancel no longer raises an event, so the _isCancelled check below
            // decides alone whether StartDetect raises completion.
            lock (_runLock)
            {
                _isRunning = false;
            }
            // End
            ReportProgressChanged("End detect SUDF updates.", 100);
            // Stored as a string, for example "0" after a failed or cancelled run.
            Session.Instance.UpdCount = updates.Count.ToString();
            if (_isCancelled == false)
            {
                var e = new ScanCompletedEventArgs(exception, _isCancelled, updates);
                RunCompleted?.Invoke(this, e);
            }
            return updates;
        }

        /// <summary>
        /// Run detect updates task
        /// </summary>
        /// <param name="scanParams"></param>
        public void Run(IParams scanParams)
        {
            // The returned list is discarded, so callers of Run get results only from
            // RunCompleted.
            StartDetect(scanParams);
        }

        private List<SUDFUpdate> DetectAllUpdates(List<SUDFUpdate> updateLibrary)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Update]Start detecting all updates.", DebugLog.IndentType.None);
            }

            var scanResult = new List<SUDFUpdate>();
            // With a null or empty library nothing is validated and no per-item progress is
            // reported.
            if (updateLibrary != null && updateLibrary.Count > 0)
            {
                var updateAnalyzer = new UpdateDetector();
                var j = 1;

                foreach (var item in updateLibrary)
                {
                    // Cancelling discards matches found so far and skips FilterResult.
                    if (_isCancelled == true)
                    {
                        return new List<SUDFUpdate>();
                    }
                    var updateResult = updateAnalyzer.ValidateSUDFUpdate(item);
                    if (updateResult)
                    {
                        scanResult.Add(item);
                    }
                    // Integer division: with 3 items the reported values are 33, 66 and 100.
                    ReportProgressChanged(item.Title, j * 100 / updateLibrary.Count);
                    j++;
                }
            }
            else
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Update]No updates need to be detected.", DebugLog.IndentType.None);
                }
            }
            return FilterResult(scanResult);
        }

        private List<SUDFUpdate> DetectUpdatesByGUID(List<SUDFUpdate> updateLibrary, List<string> GUIDList)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Update]Start detecting these updates:", DebugLog.IndentType.None);
            }

            var scanResult = new List<SUDFUpdate>();
            // A null or empty list returns an empty result without reporting per-item progress.
            if (GUIDList != null && GUIDList.Count > 0)
            {
                var updateAnalyzer = new UpdateDetector();
                var j = 1;
                foreach (var guid in GUIDList)
                {
                    if (_isCancelled == true)
                    {
                        return new List<SUDFUpdate>();
                    }
                    // Surrounding whitespace is removed before the invariant, case-insensitive
                    // comparison below.
                    var guidItem = guid.Trim();

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Update]Guid=" + guidItem, DebugLog.IndentType.None);
                    }

                    // Find returns the first entry with a matching GUID, or null when none
                    // matches; that null still goes to ValidateSUDFUpdate, and the entry is added
                    // only if it returns true.
                    var update = updateLibrary.Find(o => o.Guid.Equals(guidItem, StringComparison.InvariantCultureIgnoreCase));
                    var updateResult = updateAnalyzer.ValidateSUDFUpdate(update);
                    if (updateResult)
                    {
                        scanResult.Add(update);
                    }

                    // Report progress
                    var title = update == null ? guidItem : update.Title;
                    // When no entry matched, the trimmed GUID is shown in place of a title.
                    ReportProgressChanged(title, j * 100 / GUIDList.Count);
                    j++;
                }
            }
            else
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Update]No updates need to be detected.", DebugLog.IndentType.None);
                }
            }

            return scanResult;
        }

        private void ReportProgressChanged(string details, int progressPercentage)
        {
            // The third argument is always null here.
            var e = new ScanProgressChangedEventArgs(details, progressPercentage, null);
            RunProgressChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Return SUDF Updates for which you are using.
        /// </summary>
        /// <param name="scanResult"></param>
        /// <returns></returns>
        private List<SUDFUpdate> FilterResult(List<SUDFUpdate> scanResult)
        {
            // Sort by title and version
            scanResult.Sort((SUDFUpdate a, SUDFUpdate b) =>
            {
                // Titles compare with string.Compare; equal titles order by numeric code, highest
                // first.
                if (a.Title != b.Title)
                {
                    return string.Compare(a.Title, b.Title);
                }
                else
                {
                    // The code is lower-cased and "sp" removed before parsing, so "SP12" gives 12
                    // and "SP3" gives 3.
                    bool codeAParsed = int.TryParse(a.Code.ToLower().Replace("sp", ""), out int codeA);
                    bool codeBParsed = int.TryParse(b.Code.ToLower().Replace("sp", ""), out int codeB);
                    if (codeAParsed && codeBParsed)
                    {
                        // Arguments are reversed so the higher code sorts first, for example SP12
                        // ahead of SP3.
                        return codeB.CompareTo(codeA);
                    }
                    else
                    {
                        // If either code is not numeric the two entries count as equal, and
                        // List.Sort does not keep their input order.
                        return 0;
                    }
                }
            });

            var result = new List<SUDFUpdate>();

            // Only return newest version
            foreach (var item in scanResult)
            {
                // Gathers already kept entries with this title; because the list is sorted, the
                // first entry of each title, the highest code, is the one kept.
                var repeat = new List<SUDFUpdate>();
                foreach (SUDFUpdate sudfUpdate in result)
                {
                    if (sudfUpdate.Title == item.Title)
                    {
                        repeat.Add(sudfUpdate);
                    }
                }

                // Only the first entry per title is kept; for "A SP3" and "A SP1" the result holds
                // just "A SP3" and logs the removal of the other.
                if (repeat.Count == 0)
                {
                    result.Add(item);
                }
                else
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage($"[Info]Update has been removed: {item.Title}", DebugLog.IndentType.None);
                    }
                }
            }

            return result;
        }
    }
}
