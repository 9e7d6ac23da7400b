/*
 * Runs message detectors for the entries in MessagesMeta.json and collects the ones whose detector
 * answers DISPLAY. Run accepts only CustomScanParams, loads the catalog and drops common
 * resources. It then passes the list to DetectAllMessagesAsync, which runs detectors in batches of
 * processor-count tasks, or to DetectMessageByGUID, which starts one task per requested GUID. Both
 * wait for their tasks before returning, so Run is synchronous for its caller. Results gather in
 * _detectionResult and progress goes out through RunProgressChanged. Workers, Cancel and the
 * timeout handler all read the shared _isRunning and _isCancelled flags.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Timers;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Detector;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.ScanResult;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Report;

namespace IXVEVO.SUDFClient.Task
{
    class DetectSUDFMessageTask : ITask
    {
        #region Private Variables 

        /// <summary>
        /// Reset to 1 at the start of each detection method.
        /// </summary>
        private int _currentIndex = 1;
        /// <summary>
        /// Static, so one lock is shared by every instance; the error path in Run raises
        /// RunCompleted while holding it.
        /// </summary>
        private static object _objLock = new object();
        /// <summary>
        /// Set true at the start of Run and false when a detection method finishes. Cancel acts
        /// only while it is true, and the GUID path stops adding results once it is false.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Set only by Cancel. The batch loop then stops creating tasks and the GUID loop returns,
        /// but tasks already started keep running.
        /// </summary>
        private bool _isCancelled = false;

        /// <summary>
        /// timer to handle scan time out exception
        /// </summary>
        private Timer _timeOutTimer;
        /// <summary>
        /// Divisor for progress percentages: the filtered catalog size, or the GUID count when a
        /// list is passed.
        /// </summary>
        private int _totalCount = 0;
        private List<string> _runningDetections;
        /// <summary>
        /// Replaced with a new list on each Run, so a list handed to an earlier RunCompleted is not
        /// changed by a later run.
        /// </summary>
        private List<IScanResult> _detectionResult; // detect details; 
        private Exception _error; // default no exception happends
        /// <summary>
        /// Set by any worker whose detector returns Exception; when set, the run records M_1 in the
        /// session before completing.
        /// </summary>
        private bool _hasDetectionException = false;
        /// <summary>
        /// Serializes CloseTimer so stop, dispose and clear happen once even when two threads call
        /// it.
        /// </summary>
        private readonly object _timerLock = new object();
        #endregion

        #region Public Events 

        /// <summary>
        /// Occurs when the scan completed.
        /// </summary>
        public event EventHandler<ScanCompletedEventArgs> RunCompleted;

        /// <summary>
        /// Occurs when scan progress changed.
        /// </summary>
        public event EventHandler<ScanProgressChangedEventArgs> RunProgressChanged;

        #endregion

        #region Public Methods 

        /// <summary>
        /// Cancels the detect SUDF message task.
        /// </summary>
        public void Cancel()
        {
            // Only the first call during a run acts. It raises RunCompleted with no error and no
            // results; the running loops then see _isCancelled and stop starting new detectors.
            if (_isRunning && !_isCancelled)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Message]Cancel SUDF message detect task.", DebugLog.IndentType.None);
                }

                this._isCancelled = true;
                // Notify user detect is cancel
                var args = new ScanCompletedEventArgs(null, this._isCancelled, null);
                RunCompleted?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Run Detect SUDF message task with passed in parameters.
        /// </summary>
        /// <param name="scanParams">Scan parameters.</param>
        public void Run(IParams scanParams)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("**********Detect SUDF message task starts to run.**********", DebugLog.IndentType.None);
            }

            // These lists must be fresh before the detection methods start, because worker threads
            // add to them and RunCompleted hands them out.
            this._isRunning = true;
            this._detectionResult = new List<IScanResult>();
            this._runningDetections = new List<string>();

            // A null argument or any other IParams type gives null here and leads to the "param
            // error" completion below.
            CustomScanParams param = scanParams as CustomScanParams;

            this.ReportProgressChanged("Start detect SUDF messages.", 0);
            Exception ex = null;
            try
            {
                if (param != null)
                {
                    // Load message meta file
                    FileLoadResult result = FileLoadResult.Successful;
                    // LoadJsonFile reports its outcome through result. A missing or unreadable
                    // file records M_8 or M_9, and detection goes on only if a response object
                    // came back.
                    GetMessagesResponse updatesResponse = FileHelper.LoadJsonFile<GetMessagesResponse>(Path.Combine(SharedCommon.ProgramDataDeviceDirectory, "MessagesMeta.json"), ref result);
                    if (result == FileLoadResult.NotExist)
                    {
                        Session.Instance.Error.Add("M_8");
                    }
                    if (result == FileLoadResult.LoadFailed)
                    {
                        Session.Instance.Error.Add("M_9");
                    }
                    if (updatesResponse != null)
                    {
                        this._timeOutTimer = new System.Timers.Timer();
                        // 300,000 ms (5 minutes) in manual scan mode, otherwise 600,000 ms (10
                        // minutes).
                        this._timeOutTimer.Interval = SharedCommon.ScanMode == ScanModeEnum.Manual ? 1000 * 5 * 60 : 1000 * 10 * 60;
                        this._timeOutTimer.Elapsed += _timeOutTimer_Elapsed;

                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Message]Set Detection timeout: " + this._timeOutTimer.Interval, DebugLog.IndentType.None);
                        }

                        // Get messages which is not common resource
                        var libraries = updatesResponse.Messages.FindAll(o => !SharedCommon.IsCommonResource(o));

                        // Only a null list means detect all; a non-null empty list goes to
                        // DetectMessageByGUID instead.
                        if (param.GUIDList == null)
                        {
                            this._totalCount = libraries.Count;
                            // Detect all finding
                            this.DetectAllMessagesAsync(libraries);
                        }
                        else
                        {
                           this. _totalCount = param.GUIDList.Count;
                            // Detect findings by guid
                            this.DetectMessageByGUID(libraries, param.GUIDList);
                        }
                    }
                    else
                    {
                        ex = new Exception("Messages content is empty.");
                    }
                }
                else
                {
                    ex = new Exception("Detect SUDF messages param error.");
                }
            }
            catch (Exception exception)
            {
                // Each failure is recorded in the session as M_17 plus the exception message, then
                // wrapped so the cause stays available as InnerException.
                Session.Instance.Error.Add($"M_17:{ exception.Message}");
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Detection SUDF messages failed: " + exception.Message, DebugLog.IndentType.None);
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Detection SUDF messages failed: " + exception.StackTrace, DebugLog.IndentType.None);
                }

                ex = new Exception("Detection SUDF messages failed.", exception);
            }

            // if task failed, notify user error message.
            if (ex != null)
            {
                // Reached for bad parameters, a null catalog or an escaped exception; RunCompleted
                // carries the error and whatever results were gathered before it.
                lock (_objLock)
                {
                    this._error = ex;
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Message]Error in detect SUDF message task is " + ex.Message, DebugLog.IndentType.None);
                    }

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Message]Detect SUDF message task finished", DebugLog.IndentType.None);
                    }

                    var resultEventArgs = new ScanCompletedEventArgs(this._error, this._isCancelled, this._detectionResult);
                    RunCompleted?.Invoke(this, resultEventArgs);
                    this._isRunning = false;
                }
            }
        }
        #endregion

        #region Private Methods 
        /// <summary>
        /// Timer callback, raised on a thread-pool thread. It marks the run stopped, records M_10,
        /// kills the processes named in _runningDetections, raises RunCompleted with a timeout
        /// error and disposes the timer. Any exception inside it is swallowed.
        /// </summary>
        private void _timeOutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                this._isRunning = false;
                Session.Instance.Error.Add("M_10");

                foreach (var item in _runningDetections)
                {
                    ProcessHelper.KillProcess(Path.Combine(SharedCommon.SUDFDirectory, item), false);
                }
                _error = new Exception("Detetion timeout.");
                var args = new ScanCompletedEventArgs(this._error, this._isCancelled, this._detectionResult);
                Session.Instance.MsgCount = _detectionResult.Count.ToString();
                RunCompleted?.Invoke(this, args);

                CloseTimer();
            }
            catch
            { }
        }

        private void CloseTimer()
        {
            lock (_timerLock)
            {
                // The null check makes calls after the first harmless.
                if (this._timeOutTimer == null) return;

                this._timeOutTimer.Stop();
                this._timeOutTimer.Dispose();
                this._timeOutTimer = null;
            }
        }

        private void DetectAllMessagesAsync(List<SUDFMessage> messageLibrary)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Message]Start detecting all messages.", DebugLog.IndentType.None);
            }

            // A processor count of 0 falls back to 10 tasks per batch.
            int threadCount = SharedCommon.ProcessorCount;
            if (threadCount == 0)
            {
                threadCount = 10;
            }

            if (messageLibrary != null && messageLibrary.Count > 0)
            {
                this._currentIndex = 1;

                // Ceiling of Count / threadCount. Example: 25 messages and 8 tasks per batch give
                // (24 / 8) + 1 = 4 batches; the last batch covers indexes 25 to 32 and stops after
                // 25.
                int taskGroup = (messageLibrary.Count - 1) / threadCount + 1;

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Message]" + messageLibrary.Count + " need detect.", DebugLog.IndentType.None);
                }

                for (int index = 0; index < taskGroup; index++)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Message]" + index + "/" + taskGroup, DebugLog.IndentType.None);
                    }

                    // Each batch keeps its own task list, process list and result list; results
                    // reach _detectionResult only after the batch's wait ends.
                    List<System.Threading.Tasks.Task> taskList = new List<System.Threading.Tasks.Task>();
                    List<string> runningList = new List<string>();
                    List<SUDFMessageResult> detectResult = new List<SUDFMessageResult>();

                    for (int i = 0; i < threadCount; i++)
                    {
                        if (this._isCancelled) break;

                        // One-based position in messageLibrary, also used as the numerator of the
                        // progress percentage.
                        int currentIndex = index * threadCount + i + 1;

                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Message]" + currentIndex + " is detecting.", DebugLog.IndentType.None);
                        }

                        if (currentIndex > messageLibrary.Count)
                            break;

                        try
                        {
                            // Get the message to detect
                            var message = messageLibrary[currentIndex - 1];
                            string detectionExePath = Path.Combine(SharedCommon.SUDFDirectory, message.DetectExe);
                            // A missing executable, or one that fails the signature or file check,
                            // gets no task but still counts toward progress.
                            if (!File.Exists(detectionExePath) || !FileHelper.VerifySignature(detectionExePath) || !FileHelper.IsValidFile(detectionExePath))
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage(string.Format("[Message]Detector_DetectionCompleted: {0} of {1}", currentIndex, this._totalCount), DebugLog.IndentType.None);
                                }
                                // Example: index 13 of 25 reports 13 * 100 / 25 = 52 percent;
                                // integer division truncates.
                                this.ReportProgressChanged(message.Title, currentIndex * 100 / this._totalCount);
                                continue;
                            }

                            // Recorded so KillProcess can be called for it if this batch's wait
                            // times out.
                            runningList.Add(message.DetectExe);
                            // Run detect message task
                            taskList.Add(System.Threading.Tasks.Task.Factory.StartNew((messageObj) =>
                            {
                                try
                                {
                                    System.Threading.Thread.Sleep(50 * i);

                                    var libraryItem = messageObj as SUDFMessage;
                                    var detector = new MessageDetector();
                                    var detectionResult = detector.ValidateSUDFMessageAsync(libraryItem);

                                    if (detectionResult == DetectionResult.DISPLAY)
                                    {
                                        if (DebugLog.IsDebug)
                                        {
                                            DebugLog.LogDebugMessage("[Message]Add detect result " + libraryItem.Title, DebugLog.IndentType.None);
                                        }
                                        // Several tasks of the batch add at the same time and List
                                        // is not thread-safe, hence the lock.
                                        lock (detectResult)
                                        {
                                            detectResult.Add(new SUDFMessageResult(libraryItem));
                                        }


                                    }
                                    else if (detectionResult == DetectionResult.Exception)
                                    {

                                        this._hasDetectionException = true;
                                    }

                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage(string.Format("[Message]Detector_DetectionCompleted: {0} of {1}", currentIndex, this._totalCount), DebugLog.IndentType.None);
                                    }
                                    

                                    // Raised on the worker thread, so RunProgressChanged handlers
                                    // run on task threads and percentages can arrive out of order.
                                    this.ReportProgressChanged(libraryItem.Title, currentIndex * 100 / this._totalCount);

                                }
                                catch (Exception ex)
                                {
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("[Message]Exception when run detection task: " + ex.Message, DebugLog.IndentType.None);
                                    }
                                }
                                return;
                            }, message, TaskCreationOptions.PreferFairness | TaskCreationOptions.LongRunning));

                        }
                        catch (Exception ex)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Message]Exception when add detection task: " + ex.Message, DebugLog.IndentType.None);
                            }
                        }
                    }

                    try
                    {
                        if (taskList.Count > 0)
                        {
                            bool isCompleted = true;
                            try
                            {
                                // Waits at most 60 seconds per batch; false means at least one
                                // task was still running. The tasks catch their own exceptions,
                                // and any AggregateException is logged and treated as handled.
                                isCompleted = System.Threading.Tasks.Task.WaitAll(taskList.ToArray(), 60 * 1000);
                            }
                            catch (AggregateException ae)
                            {
                                ae.Handle((x) =>
                                {
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("[Message]Exception when run scan taskList task: " + ae.Message, DebugLog.IndentType.None);
                                    }
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("[Message]" + ae.StackTrace, DebugLog.IndentType.None);
                                    }

                                    return true;
                                });
                            }

                            // Merged even when the wait timed out; a result that a late task adds
                            // after this line stays in the batch list and never reaches
                            // _detectionResult.
                            _detectionResult.AddRange(detectResult);
                            // On timeout KillProcess is called for every executable started in
                            // this batch, including ones whose tasks already finished.
                            if (!isCompleted)
                            {
                                // need to kill the process running
                                foreach (var item in runningList)
                                {
                                    if (!String.IsNullOrEmpty(item))
                                    {
                                       
                                        ProcessHelper.KillProcess(Path.Combine(SharedCommon.SUDFDirectory, item), false);
                                    }
                                }
                            }
                        }
                        
                    
                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Message]Exception when run taskList task: " + ex.Message, DebugLog.IndentType.None);
                        }
                    }

                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Message]All detection finished", DebugLog.IndentType.None);
                }
                // Cleared before RunCompleted is raised, so a Cancel made from a completion
                // handler does nothing.
                this._isRunning = false;
                this.ReportProgressChanged("End detect SUDF messages.", 100);

                if (this._hasDetectionException)
                {
                    Session.Instance.Error.Add("M_1");
                }
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Message]Detect SUDF message task finished", DebugLog.IndentType.None);
                }

                var args = new ScanCompletedEventArgs(this._error, this._isCancelled, this._detectionResult);
                // The session count is the number of messages to display, stored as a string.
                Session.Instance.MsgCount = _detectionResult.Count.ToString();
                RunCompleted?.Invoke(this, args);

            }
            else
            {
                // A null or empty catalog completes at once, with no progress beyond the initial
                // 0.
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Message]No messages need to be detected.", DebugLog.IndentType.None);
                }
                this._isRunning = false;
                RunCompleted?.Invoke(this, new ScanCompletedEventArgs(this._error, this._isCancelled, this._detectionResult));
            }
        }

        private void DetectMessageByGUID(List<SUDFMessage> messageLibrary, List<string> GUIDList)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Message]Start detecting these messages:", DebugLog.IndentType.None);
            }

            // An empty GUID list reports no progress.
            if (GUIDList != null && GUIDList.Count > 0)
            {
                this._currentIndex = 1;
                List<System.Threading.Tasks.Task> taskList = new List<System.Threading.Tasks.Task>();

                // Unlike the batch path, every requested message gets its own task queued at once,
                // with no per-batch limit.
                foreach (var guid in GUIDList)
                {
                    // Returning here raises no RunCompleted from this method, because Cancel has
                    // already raised it; _isRunning stays true.
                    if (this._isCancelled)
                        return;

                    // A new detector is created for every GUID, even for GUIDs that have no
                    // catalog entry.
                    MessageDetector detector = new MessageDetector();
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Message]Guid=" + guid, DebugLog.IndentType.None);
                    }

                    // The GUID match ignores case. A GUID with no catalog entry is skipped.
                    var message = messageLibrary.Find(o => o.Guid.Equals(guid, StringComparison.InvariantCultureIgnoreCase));
                    if (message == null)
                        continue;

                    // Run detect message task
                    taskList.Add(System.Threading.Tasks.Task.Run(() =>
                    {
                        // Each task captures its own message and detector, because both are
                        // declared inside the foreach body.
                        var detectionResult = detector.ValidateSUDFMessageAsync(message);
                        _runningDetections.Remove(message.DetectExe);
                        if (detectionResult == DetectionResult.DISPLAY)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Message]Add detect result " + message.Title, DebugLog.IndentType.None);
                            }
                            // A detector that ends after the run has reported adds nothing.
                            lock (_detectionResult)
                            {
                                if (_isRunning)
                                    _detectionResult.Add(new SUDFMessageResult(message));
                            }
                        }
                        else if (detectionResult == DetectionResult.Exception)
                        {
                            this._hasDetectionException = true;
                        }
                    }));
                }
                // After 60 seconds the run reports completion; tasks still running then no longer
                // add to _detectionResult. The WaitAll result is ignored here.
                System.Threading.Tasks.Task.WaitAll(taskList.ToArray(), 60 * 1000);
                lock (_detectionResult)
                {
                    this._isRunning = false;
                }
                // This path reports only the final 100 percent; there is no progress per message.
                this.ReportProgressChanged("End detect SUDF messages.", 100);

                if (this._hasDetectionException)
                {
                    Session.Instance.Error.Add("M_1");
                }
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Message]Detect SUDF message task finished", DebugLog.IndentType.None);
                }

                var args = new ScanCompletedEventArgs(this._error, this._isCancelled, this._detectionResult);
                Session.Instance.MsgCount = _detectionResult.Count.ToString();
                RunCompleted?.Invoke(this, args);
            }
            else
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Message]No message need to be detected.", DebugLog.IndentType.None);
                }
                // Completes at once with whatever error and results the fields already hold.
                this._isRunning = false;
                RunCompleted?.Invoke(this, new ScanCompletedEventArgs(this._error, this._isCancelled, this._detectionResult));
            }
        }

        private void Detector_DetectionCompleted(object sender, MessageDetectionCompletedEventArgs e)
        {
            if (!this._isCancelled && this._isRunning)
            {
                lock (_objLock)
                {
                    _runningDetections.Remove(e.Message.DetectExe);
                    if (e.Result == DetectionResult.DISPLAY)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Message]Add detect result " + e.Message.Title, DebugLog.IndentType.None);
                        }
                        _detectionResult.Add(new SUDFMessageResult(e.Message));

                    }
                    else if (e.Result == DetectionResult.Exception)
                    {

                        this._hasDetectionException = true;
                    }


                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(string.Format("[Message]Detector_DetectionCompleted: {0} of {1}", _currentIndex, this._totalCount), DebugLog.IndentType.None);
                    }

                    this.ReportProgressChanged(e.Message.Title, _currentIndex * 100 / this._totalCount);

                    //reach the end
                    if (_currentIndex == this._totalCount)
                    {
                        this._isRunning = false;
                        CloseTimer();
                        this.ReportProgressChanged("End detect SUDF messages.", 100);

                        if (this._hasDetectionException)
                        {
                            Session.Instance.Error.Add("M_1");
                        }
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Message]Detect SUDF message task finished", DebugLog.IndentType.None);
                        }

                        var args = new ScanCompletedEventArgs(this._error, this._isCancelled, this._detectionResult);
                        Session.Instance.MsgCount = _detectionResult.Count.ToString();
                        RunCompleted?.Invoke(this, args);

                    }

                    _currentIndex++;
                }
            }
        }

        /// <summary>
        /// Reports the detect progress changed.
        /// </summary>
        /// <param name="details">Current scan details.</param>
        /// <param name="progressPercentage">Current scan progress percentage.</param>
        private void ReportProgressChanged(string details, int progressPercentage)
        {
            // The event is raised synchronously on the calling thread, and the third argument is
            // always null here.
            var args = new ScanProgressChangedEventArgs(details, progressPercentage, null);
            RunProgressChanged?.Invoke(this, args);
        }

        #endregion
    }
}
