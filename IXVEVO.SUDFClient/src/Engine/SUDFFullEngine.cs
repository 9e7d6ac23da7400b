using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.ScanResult;
using IXVEVO.SUDFClient.Task;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace IXVEVO.SUDFClient.Engine
{
    /// <summary>
    /// SUDF Full Engine class
    /// </summary>
    internal class SUDFFullEngine : IEngine
    {
        /// <summary>
        /// The ScanParams
        /// </summary>
        private IParams _params;

        /// <summary>
        /// Scan command result.
        /// </summary>
        private List<IScanResult> _result = new List<IScanResult>();

        /// <summary>
        /// Flag to indicate whether the scan command has been cancelled.
        /// </summary>
        private bool _isCancelled;

        /// <summary>
        /// Scan start time
        /// </summary>
        private DateTime _startTime;

        /// <summary>
        /// Download update info error
        /// </summary>
        private Exception _updateDownloadError;

        /// <summary>
        /// Detection update info error
        /// </summary>
        private Exception _updateDetectError;

        /// <summary>
        /// Download message info error
        /// </summary>
        private Exception _messageDownloadError;

        /// <summary>
        /// Download resource error
        /// </summary>
        private Exception _resourceDownloadError;

        /// <summary>
        /// Detect message info error
        /// </summary>
        private Exception _messageDetectError;

        /// <summary>
        /// Download message cab error
        /// </summary>
        private Exception _messageCabError;

        /// <summary>
        /// Whether detect update completed or not
        /// </summary>
        private bool _detectSUDFUpdateTaskFinished;

        /// <summary>
        /// Whether detect message completed or not
        /// </summary>
        private bool _detectSUDFMessageTaskFinished;

        /// <summary>
        /// Download message task
        /// </summary>
        private ITask _downloadMessageTask;

        /// <summary>
        /// Download resources task
        /// </summary>
        private ITask _downloadResourcesTask;

        /// <summary>
        /// Download update task
        /// </summary>
        private ITask _downloadUpdateTask;

        /// <summary>
        /// Detection message task
        /// </summary>
        private ITask _detectMessageTask;

        /// <summary>
        /// Detection update task
        /// </summary>
        private ITask _detectUpdateTask;

        /// <summary>
        /// Download message cab task
        /// </summary>
        private ITask _downloadMessageCabTask;

        /// <summary>
        /// Position will be used
        /// </summary>
        private int _pos;

        /// <summary>
        /// Weight will be used
        /// </summary>
        private double _weight;

        /// <summary>
        /// Whether report progress in parallel
        /// </summary>
        private bool _startChangeProgress;
        /// <summary>
        /// Progress change event.
        /// </summary>
        public event EventHandler<ScanProgressChangedEventArgs> ScanProgressChanged;

        /// <summary>
        /// Scan completed event.
        /// </summary>
        public event EventHandler<ScanCompletedEventArgs> ScanCompleted;

        /// <summary>
        /// Initializes a new instance of the <see cref="SUDFFullEngine" /> class.
        /// </summary>
        public SUDFFullEngine()
        {
            // Each task is created once per engine and its handlers are wired here, so an engine
            // instance drives one run; the completion handlers chain the stages, and nothing
            // resets the error fields, finish flags or the result list between runs.
            _detectUpdateTask = new DetectSUDFUpdateTask();
            _downloadUpdateTask = new DownloadSUDFUpdateTask();
            _downloadMessageTask = new DownloadSUDFMessageTask();
            _downloadResourcesTask = new DownloadResourcesTask();
            _detectMessageTask = new DetectSUDFMessageTask();
            _downloadMessageCabTask = new DownloadSUDFMessageCabTask();

            _downloadMessageTask.RunCompleted += new EventHandler<ScanCompletedEventArgs>(_downloadMessageTask_RunCompleted);
            _downloadUpdateTask.RunCompleted += new EventHandler<ScanCompletedEventArgs>(_downloadUpdateTask_RunCompleted);
            _downloadResourcesTask.RunCompleted += new EventHandler<ScanCompletedEventArgs>(_downloadResourcesTask_RunCompleted);
            // Both detection tasks share one completion handler, which tells them apart by the
            // sender's runtime type and joins them once both have reported.
            _detectMessageTask.RunCompleted += new EventHandler<ScanCompletedEventArgs>(_detectTask_RunCompleted);
            _detectUpdateTask.RunCompleted += new EventHandler<ScanCompletedEventArgs>(_detectTask_RunCompleted);
            _downloadMessageCabTask.RunCompleted += new EventHandler<ScanCompletedEventArgs>(_downloadMessageCabTask_RunCompleted);

            _downloadUpdateTask.RunProgressChanged += new EventHandler<ScanProgressChangedEventArgs>(_task_RunProgressChanged);
            // Only the update detection reports through the gated handler, so its progress is
            // ignored until the message detection has finished first and opened the gate.
            _detectUpdateTask.RunProgressChanged += new EventHandler<ScanProgressChangedEventArgs>(_parallel_task_RunProgressChanged);
            _downloadMessageTask.RunProgressChanged += new EventHandler<ScanProgressChangedEventArgs>(_task_RunProgressChanged);
            _downloadResourcesTask.RunProgressChanged += new EventHandler<ScanProgressChangedEventArgs>(_task_RunProgressChanged);
            _detectMessageTask.RunProgressChanged += new EventHandler<ScanProgressChangedEventArgs>(_task_RunProgressChanged);
            _downloadMessageCabTask.RunProgressChanged += new EventHandler<ScanProgressChangedEventArgs>(_task_RunProgressChanged);
        }

        #region Private Methods

        /// <summary>
        /// Handles the RunProgressChanged event of the _parallel_task control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="IXVEVO.SUDFClient.Model.ScanProgressChangedEventArgs"/> instance containing the event data.</param>
        private void _parallel_task_RunProgressChanged(object sender, ScanProgressChangedEventArgs e)
        {
            // Set only after one detection finishes while the other still runs; before that,
            // update detection progress is dropped so the two parallel tasks do not both move the
            // bar.
            if (_startChangeProgress)
            {
                // Maps a task's own 0 to 100 percent into this engine's band; with _pos 70 and
                // _weight 0.2, a task at 50 percent reports 80.
                int progress = (int)(_pos + e.ProgressPercentage * _weight);
                ReportProgressChanged(e.ScanEventDetails, progress, e.UserState);
            }
        }

        /// <summary>
        /// Handles the RunProgressChanged event of the _task control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="IXVEVO.SUDFClient.Model.ScanProgressChangedEventArgs"/> instance containing the event data.</param>
        private void _task_RunProgressChanged(object sender, ScanProgressChangedEventArgs e)
        {
            // Same mapping as the gated handler but always reported; e.g. _pos 10 and _weight 0.2
            // turn a task's 100 percent into 30, the start of the next stage.
            int progress = (int)(_pos + e.ProgressPercentage * _weight);
            ReportProgressChanged(e.ScanEventDetails, progress, e.UserState);
        }

        /// <summary>
        /// Returns at once; the staged run continues on a BackgroundWorker and through task
        /// completion events, ending with exactly one ScanCompleted raise per finished or cancelled
        /// path.
        /// </summary>
        public void StartAsync(IParams sudfParams)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(" ");
                DebugLog.LogDebugMessage("--------------------Full Scan for is starting--------------------");
            }
            // Runs before any download task is started, so every stage of the run sees the same
            // proxy state.
            WebUtil.ClearWebProxy();
            // The start time is taken here, before the worker starts, so the reported scan time
            // includes the delays inside progress reporting.
            _startTime = DateTime.Now;
            _params = sudfParams;

            var worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(Worker_DoWork);
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Handles the DoWork event of the Worker control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.ComponentModel.DoWorkEventArgs"/> instance containing the event data.</param>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            ReportProgressChanged("[1] - [Active Check launch]", 0);

            // Check for updates step
            ReportProgressChanged("[2] - [Check for updates]", 5, true);

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]Start download update json.");
            }
            // Download change info
            _downloadUpdateTask.Run(_params);
        }

        void _downloadUpdateTask_RunCompleted(object sender, ScanCompletedEventArgs e)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]Download update json completed.");
            }
            _updateDownloadError = e.Error;

            if (!e.Cancelled)
            {
                // Download message stage maps to 5 to 10 percent of the overall bar.
                _pos = 5;
                _weight = 0.05;

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Info]Start download message json.");
                }                
                // A failed update download does not stop the chain; its error is kept and only
                // reported in the final result.
                _downloadMessageTask.Run(_params);

            }
            else
            {
                // On cancel the run ends here with the update download error and the task's user
                // state; later stages are never started.
                FireCompletedEvent(_updateDownloadError, e.UserState);
            }
        }

        /// <summary>
        /// Handles the RunCompleted event of the _downloadMessageTask control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="IXVEVO.SUDFClient.Model.ScanCompletedEventArgs"/> instance containing the event data.</param>
        private void _downloadMessageTask_RunCompleted(object sender, ScanCompletedEventArgs e)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]Download message json completed.");
            }
            _messageDownloadError = e.Error;

            if (!e.Cancelled)
            {
                // Resource download maps to 10 to 30 percent, matching the 30 reported by
                // StartDetection.
                _pos = 10;
                _weight = 0.2;

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Info]Start download resource.");
                }
                _downloadResourcesTask.Run(_params);
            }
            else
            {
                // The cancel path passes the message download error just stored.
                FireCompletedEvent(_messageDownloadError, e.UserState);
            }
        }

        private void _downloadResourcesTask_RunCompleted(object sender, ScanCompletedEventArgs e)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]Download resources completed.");
            }
            _resourceDownloadError = e.Error;

            if (!e.Cancelled)
            {
                StartDetection();
            }
            else
            {
                // The cancel path passes the resource download error just stored.
                FireCompletedEvent(_resourceDownloadError, e.UserState);
            }
        }

        /// <summary>
        /// Start detection
        /// </summary>
        private void StartDetection()
        {
            // Collect standard inventory step
            ReportProgressChanged("[3] - [Collecting standard inventory]", 30,
                _resourceDownloadError == null && _messageDownloadError == null && _updateDownloadError == null);

            // Both detections start with a 30 to 70 band; GoOnTheRemainDetectionWork moves it to
            // 70 to 90 once one of them finishes.
            _pos = 30;
            _weight = 0.4;

            // The two detections run on separate workers at the same time, so their completion
            // handlers can run on different threads; the handler is synchronized because both
            // touch _result and the finish flags.
            var worker_detect = new BackgroundWorker();
            worker_detect.DoWork += new DoWorkEventHandler(DetectUpdateWorker_DoWork);
            worker_detect.RunWorkerAsync();

            var worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(DetectMessageWorker_DoWork);
            worker.RunWorkerAsync();            
        }

        /// <summary>
        /// Detect message worker DoWork function
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DetectMessageWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]Start detect messages.");
            }
            // Detection gets a fresh parameter object rather than the caller's parameters.
            _detectMessageTask.Run(new CustomScanParams());
        }

        /// <summary>
        /// Detect update worker DoWork function
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DetectUpdateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]Start detect updates.");
            }
            _detectUpdateTask.Run(new CustomScanParams());
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void _detectTask_RunCompleted(object sender, ScanCompletedEventArgs e)
        {
            // Results are appended from both detections; a null or non-list user state adds
            // nothing.
            var detectedResult = e.UserState as List<IScanResult>;

            if (detectedResult != null)
            {
                _result.AddRange(detectedResult);
            }

            // Detect message completed
            if (sender is DetectSUDFMessageTask) 
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Info]End detect messages.");
                }
                _messageDetectError = e.Error;
                _detectSUDFMessageTaskFinished = true;

                // Whichever detection finishes second starts the cab download, passing its own
                // cancelled flag.
                if (_detectSUDFUpdateTaskFinished) // Both message and update detections are finished
                {
                    StartDownloadMessageCabTask(e.Cancelled);
                }
                else
                {
                    // The first detection to finish only moves the progress band; the scan waits
                    // for the other detection.
                    GoOnTheRemainDetectionWork();
                }                
            }
            // Detect update completed
            if (sender is DetectSUDFUpdateTask) 
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Info]End detect updates.");
                }
                _updateDetectError = e.Error;
                _detectSUDFUpdateTaskFinished = true;

                if (_detectSUDFMessageTaskFinished) // Both message and update detections are finished
                {
                    StartDownloadMessageCabTask(e.Cancelled);
                }
                else
                {
                    GoOnTheRemainDetectionWork();
                }                
            }
        }

        /// <summary>
        /// Go on the remain detection working; update progress bar;
        /// </summary>
        private void GoOnTheRemainDetectionWork()
        {
            // Detecting SysID objects step
            ReportProgressChanged("[4] - [Detecting SysID objects]", 80, true);
            // Opens the gate for update detection progress only after the band has moved to 70 to
            // 90, so late reports land in that band.
            _startChangeProgress = true;
            _pos = 70;
            _weight = 0.2;
        }

        private void StartDownloadMessageCabTask(bool isCancelled)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]Detection completed.");
            }
            // Only when user does not cancel before this step 
            if (!isCancelled)
            {
                // Cab download maps to 90 to 100 percent.
                _pos = 90;
                _weight = 0.1;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Info]Start download message cab.");
                }
                var downloadMessageCabParams = new DownloadMessageCabParams();
                var sudfMessageGuidList = new List<string>();
                // Only message results name cabs to fetch; update results stay in _result but are
                // skipped here, and an empty GUID list is still passed on.
                foreach (var result in _result)
                {
                    if (result is SUDFMessageResult)
                    {
                        sudfMessageGuidList.Add(result.GUID);
                    }
                }
                downloadMessageCabParams.GUIDList = sudfMessageGuidList;
                _downloadMessageCabTask.Run(downloadMessageCabParams);
            }
            else
            {
                // A cancel during detection ends the run with no result data and with the update
                // download error.
                FireCompletedEvent(_updateDownloadError, null);
            }
        }

        private void _downloadMessageCabTask_RunCompleted(object sender, ScanCompletedEventArgs e)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]Download message cab completed.");
            }
            _messageCabError = e.Error;
            CompleteScanTasks();
        }

        /// <summary>
        /// Complete scan tasks.
        /// </summary>
        private void CompleteScanTasks()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]End full scan.");
            }

            // Closes the gate so late progress from update detection after the run ends is
            // ignored.
            _startChangeProgress = false;

            // Final Step
            Exception finalError = null;
            string errorMessage = string.Empty;

            // Each later error adds to the message but replaces finalError, so the inner exception
            // is always the last failed stage in this order; e.g. a message download failure and a
            // cab failure give text naming both, with only the cab error kept as the inner
            // exception.
            if (_updateDownloadError != null)
            {
                errorMessage = "Download update task failed.";
                finalError = new Exception(errorMessage, _updateDownloadError);
            }
            if (_messageDownloadError != null)
            {
                errorMessage += "Download message task failed.";
                finalError = new Exception(errorMessage, _messageDownloadError);
            }
            if (_resourceDownloadError != null)
            {
                errorMessage += "Download resources task failed.";
                finalError = new Exception(errorMessage, _resourceDownloadError);
            }
            if (_messageDetectError != null)
            {
                errorMessage += "Detection message task failed.";
                finalError = new Exception(errorMessage, _messageDetectError);
            }
            if (_updateDetectError != null)
            {
                errorMessage += "Detection update task failed.";
                finalError = new Exception(errorMessage, _updateDetectError);
            }
            if (_messageCabError != null)
            {
                errorMessage += "Download message cab task failed.";
                finalError = new Exception(errorMessage, _messageCabError);
            }

            if (!string.IsNullOrEmpty(errorMessage) && DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Error]Error in full scan: " + errorMessage);
            }

            // The last step status reflects only the two detections; download errors show only
            // through finalError.
            ReportProgressChanged("[5] - [End of the process]", 100, _messageDetectError == null && _updateDetectError == null);

            // The full result list is returned even when finalError is set, so callers get partial
            // results together with the error.
            FireCompletedEvent(finalError, _result);
        }
        #endregion

        /// <summary>
        /// Cancel current operation.
        /// </summary>
        public void Cancel()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]Cancel full scan is called.");
            }
            // A second call does nothing, so every task is cancelled at most once.
            if (_isCancelled)
            {
                return;
            }

            // Set before the tasks are cancelled, so progress reports are suppressed from this
            // point and the completion arguments mark the run as cancelled.
            _isCancelled = true;

            // Every task is cancelled whatever stage is running; tasks that never started or have
            // already finished also receive Cancel.
            _detectUpdateTask.Cancel();
            _downloadUpdateTask.Cancel();
            _downloadMessageTask.Cancel();
            _downloadResourcesTask.Cancel();
            _detectMessageTask.Cancel();
            _downloadMessageCabTask.Cancel();
        }

        /// <summary>
        /// Fire scan completed event.
        /// </summary>
        /// <param name="finalError">The final error.</param>
        /// <param name="data">The response result.</param>
        private void FireCompletedEvent(Exception finalError, object data)
        {
            // Every completion waits 200 ms before raising the event, which adds to the measured
            // scan time.
            Thread.Sleep(200);
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("--------------------Scan for updates Finished--------------------");
            }

            // Scan time is stored as whole seconds with the fraction dropped; e.g. 12.9 seconds is
            // stored as "12".
            Session.Instance.ScanTime = ((int)(DateTime.Now - _startTime).TotalSeconds).ToString();

            var scanCompletedArg = new ScanCompletedEventArgs( finalError, _isCancelled,  data);

            // Raised with a null sender and on the thread that called this method, a worker or
            // task callback thread, so UI handlers must marshal to the UI thread themselves.
            ScanCompleted?.Invoke(null, scanCompletedArg);
        }

        /// <summary>
        /// Report progress changed.
        /// </summary>
        /// <param name="details">The details.</param>
        /// <param name="percentage">The percentage.</param>
        private void ReportProgressChanged(string details, int percentage, object lastStepStatus = null)
        {
            // After Cancel no progress is reported, but the completion event still fires.
            if (!_isCancelled)
            {
                // Every progress report blocks the reporting thread for 300 ms, including task
                // callbacks, which slows the stages that report often.
                Thread.Sleep(300);
                var progress = new ScanProgressChangedEventArgs(details, percentage, lastStepStatus);
                ScanProgressChanged?.Invoke(null, progress);
            }
        }
    }
}
