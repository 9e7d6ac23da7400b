/*
 * Runs an update scan on a background thread as two chained tasks: a download task, then a
 * detection task started from the download's completion handler. Progress from either task is
 * rescaled into one overall percentage through the _pos offset and the _weight factor, which are
 * reset before each task runs. The download's error is kept until detection completes; the two
 * errors are then folded into one exception and ScanCompleted is raised. Cancelling stops both
 * tasks and silences further progress, and the completion event reports the cancelled flag.
 */
using System;
using System.ComponentModel;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.Task;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SupportFramework.Common.Utilities;

namespace IXVEVO.SUDFClient.Engine
{
    internal class SUDFUpdateEngine : IEngine
    {
        private bool _isCancelled;
        /// <summary>
        /// Scale applied to task percentages; Scan overwrites this starting value before any task
        /// reports.
        /// </summary>
        private double _weight = 0.05;
        /// <summary>
        /// Kept between the two completion handlers so the detection handler can still report a
        /// failed download.
        /// </summary>
        private Exception _downloadError;

        //for two tasks of different weight
        private ITask _detectUpdateTask;
        private ITask _downloadUpdateTask;
        public event EventHandler<ScanProgressChangedEventArgs> ScanProgressChanged;
        public event EventHandler<ScanCompletedEventArgs> ScanCompleted;

        /// <summary>
        /// Overall percentage at which the running task's progress begins.
        /// </summary>
        private int _pos; 

        private DateTime _startTime;

        #region EngineManager Instance methods

        /// <summary>
        /// Handlers are wired once here, so each engine instance runs one scan chain; both tasks
        /// share one progress handler.
        /// </summary>
        public SUDFUpdateEngine()
        {
            this._detectUpdateTask = new DetectSUDFUpdateTask();
            this._downloadUpdateTask = new DownloadSUDFUpdateTask();
            this._downloadUpdateTask.RunCompleted += _downloadUpdateTask_RunCompleted;
            this._detectUpdateTask.RunCompleted += _detectUpdateTask_RunCompleted;
            this._downloadUpdateTask.RunProgressChanged += _task_RunProgressChanged;
            this._detectUpdateTask.RunProgressChanged += _task_RunProgressChanged; 
        }

        void _task_RunProgressChanged(object sender, ScanProgressChangedEventArgs e)
        {
            // Overall is _pos plus task percent times _weight, truncated: during download 5 + 50 ×
            // 0.10 = 10, and during detection 15 + 100 × 0.85 = 100.
            var currentPercentage = (int)(_pos + e.ProgressPercentage * _weight);
            this.ReportProgressChanged(e.ScanEventDetails, currentPercentage, e.UserState);
        }

        /// <summary>
        /// Clears the web proxy, runs Scan on a BackgroundWorker thread and returns at once; the
        /// result arrives only through ScanCompleted.
        /// </summary>
        public void StartAsync(IParams sudfParams)
        {
            WebUtil.ClearWebProxy();
            
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerAsync(sudfParams);
        }

        public void Cancel()
        {
            // Repeat calls do nothing; the first call sets the flag that suppresses progress
            // reports and marks the completion as cancelled.
            if (this._isCancelled)
            {
                return;
            }
            this._isCancelled = true;

            if (this._downloadUpdateTask != null)
            {
                this._downloadUpdateTask.Cancel();
            }

            if (this._detectUpdateTask != null)
            {
                this._detectUpdateTask.Cancel();
            }
        }
        #endregion

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            this.Scan(e.Argument as IParams);
        }

        #region Private methods
        /// <summary>
        /// Starts the update download; detection follows once the download has completed.
        /// </summary>
        /// <param name="sudfParams">The parameters passed to the download task.</param>
        private void Scan(IParams sudfParams)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(string.Empty);
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("--------------------Scan for updates is starting--------------------");
            }

            //Store the starting time 
            _startTime = DateTime.Now;

            this.ReportProgressChanged("[1] - [Active Check launch]", 0);

            // Set before the download starts so its progress maps into the 5 to 15 range.
            this._pos = 5;
            this._weight = 0.10;
            this.ReportProgressChanged("[2] - [Check for updates]", 10, true);
            _downloadUpdateTask.Run(sudfParams);

        }

        /// <summary>
        /// Starts the detection task after the download, or completes the scan when cancelled. 
        /// </summary>
        /// <param name="sender">The download task.</param>
        /// <param name="e">The arguments passed with the event.</param>
        void _downloadUpdateTask_RunCompleted(object sender, ScanCompletedEventArgs e)
        {
            // Switches the scale so that detection progress fills the range from 15 to 100.
            this._pos = 15; this._weight = 0.85;
            this._downloadError = e.Error;

            if (!this._isCancelled)
            {
                // The third argument tells listeners whether the previous step succeeded, here
                // whether the download ended without an error.
                ReportProgressChanged("[3] - [Collecting standard inventory]", 15, this._downloadError == null);
                ReportProgressChanged("[4] - [Detecting SysID objects]", 15, true);
                // Detection runs with fresh default parameters, not the ones passed to StartAsync.
                CustomScanParams scanParams = new CustomScanParams();
                _detectUpdateTask.Run(scanParams);
            }
            else
            {
                // When cancelled, detection is skipped and the scan completes with the download's
                // error.
                this.FireCompletedEvent(this._downloadError, e.UserState);
            }
        }



        /// <summary>
        /// Combines the errors of both tasks and completes the scan. 
        /// </summary>
        /// <param name="sender">The detection task.</param>
        /// <param name="e">The arguments passed with the event.</param>
        void _detectUpdateTask_RunCompleted(object sender, ScanCompletedEventArgs e)
        {
            Exception finalError = null;
            string errorMessage = string.Empty;

            // If both tasks fail, the message names both but the inner exception is the detection
            // error alone; with one failure the inner exception is that task's error.
            if (this._downloadError != null)
            {
                errorMessage = "Download tasks failed.";
                finalError = new Exception(errorMessage, this._downloadError);
            }

            if (e.Error != null)
            {
                errorMessage += "Detection tasks failed.";
                finalError = new Exception(errorMessage, e.Error); ;
            }
            ReportProgressChanged("[5] - [End of the process]", 100, e.Error == null);
            this.FireCompletedEvent(finalError, e.UserState);
        }

        private void FireCompletedEvent(Exception finalError, object data)
        {
            // Completion, like each progress report, pauses 200 ms before raising its event. Scan
            // time is whole seconds, truncated, and the event is raised with a null sender.
            System.Threading.Thread.Sleep(200);
            //Calculates total scanning time 
            Session.Instance.ScanTime = ((int)(DateTime.Now - this._startTime).TotalSeconds).ToString();
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("--------------------Scan for updates Finished--------------------");
            }
            //calls the ScanCompleted event and send the arguments
            ScanCompletedEventArgs arg = new ScanCompletedEventArgs(finalError, this._isCancelled, data);
            if (ScanCompleted != null)
            {
                ScanCompleted(null, arg);
            }
        }

        private void ReportProgressChanged(string details, int percentage, object lastStepStatus = null)
        {
            // No progress is raised once cancelled, so step 5 is dropped if detection completes
            // after Cancel.
            if (!this._isCancelled)
            {
                System.Threading.Thread.Sleep(200);
                ScanProgressChangedEventArgs progressArg = new ScanProgressChangedEventArgs(details, percentage, lastStepStatus);
                if (ScanProgressChanged != null)
                {
                    ScanProgressChanged(null, progressArg);
                }
            }
        }
      



        #endregion
    }
}
