/*
 * Runs an update-detection scan on a background thread by driving one detection task and relaying
 * its events. The constructor creates that task and subscribes to it once. StartAsync resets the
 * cancel flag and hands the parameters to a new BackgroundWorker, whose Scan step posts four
 * start-up lines and calls the task's Run. Task progress is scaled through pos and weight before
 * being re-raised, and task completion becomes a final 100 percent step followed by ScanCompleted,
 * both with a null sender.
 */
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.ScanResult;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SUDFClient.Task;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SupportFramework.Common.Utilities;
using System;
using System.ComponentModel;

namespace IXVEVO.SUDFClient.Engine
{
    class SUDFCustomEngine:IEngine
    {

        public event EventHandler<ScanProgressChangedEventArgs> ScanProgressChanged;

        public event EventHandler<ScanCompletedEventArgs> ScanCompleted;



        private bool _isCancelled;

        private ITask _detectUpdateTask;

        public SUDFCustomEngine()
        {
            _detectUpdateTask = new DetectSUDFUpdateTask();
            _detectUpdateTask.RunCompleted += new EventHandler<ScanCompletedEventArgs>(_detectUpdateTask_RunCompleted);
            _detectUpdateTask.RunProgressChanged += new EventHandler<ScanProgressChangedEventArgs>(_detectUpdateTask_RunProgressChanged);
        }

        /// <summary>
        /// Offset and scale applied to the task's percentage; at 0 and 1 the task's value passes
        /// through unchanged.
        /// </summary>
        int pos = 0;

        double weight = 1;
        private void _detectUpdateTask_RunProgressChanged(object sender, ScanProgressChangedEventArgs e)
        {
            // The cast truncates: with pos 50 and weight 0.5, a task report of 33 gives 66.5,
            // reported as 66.
            int percent = (int)(pos + e.ProgressPercentage * weight);
            ReportProgressChanged(e.ScanEventDetails, percent, e.UserState);
        }


        /// <summary>
        /// Repeat calls do nothing until the next StartAsync. Cancellation is passed on to the task,
        /// and the completion event reports it through Cancelled.
        /// </summary>
        public void Cancel()
        {
            if (this._isCancelled)
            {
                return;
            }

            this._isCancelled = true;

            if (_detectUpdateTask != null)
            {
                _detectUpdateTask.Cancel();
            }
        }
        public void StartAsync(IParams sudfParams)
        {
            WebUtil.ClearWebProxy();
            // Cleared before the worker starts, so a Cancel from an earlier run neither marks this
            // run cancelled nor blocks a new Cancel.
            this._isCancelled = false;
            // A new worker on each call; only DoWork is wired, so completion reaches subscribers
            // through the task's RunCompleted event.
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(Worker_DoWork);
            worker.RunWorkerAsync(sudfParams);
    }

        private void Worker_DoWork(object sender,DoWorkEventArgs e)
        {
            // The as cast yields null when the argument is not an IParams, and that null goes on
            // to the task.
            Scan(e.Argument as IParams);
        }

        private void Scan(IParams sudfParams)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("");
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("--------------------Custom scan for updates is starting--------------------");
            }
            // Step 1 carries a null status and steps 2 to 4 carry true, all at 0 percent, before
            // the task has run.
            this.ReportProgressChanged("[1] - [Active Check launch]", 0, null);

            ReportProgressChanged("[2] - [Check for updates]", 0, true);
            ReportProgressChanged("[3] - [Collecting standard inventory]", 0, true);
            ReportProgressChanged("[4] - [Detecting SysID objects]", 0, true);
            _detectUpdateTask.Run(sudfParams);
        }

        private void _detectUpdateTask_RunCompleted(object sender, ScanCompletedEventArgs e)
        {
            Exception error = null;
            if (e.Error != null)
            {
                // The task's exception goes into the new message through its string form, not as
                // an inner exception.
                error = new Exception("Detection task failed." + e.Error);
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("--------------------Scan for updates Finished--------------------");
            }
            // The step status is true only when the task reported no error.
            ReportProgressChanged("[5] - [End of the process]",100, error == null);
            // Cancelled comes from this engine's flag, not from e.Cancelled; the task's user state
            // passes through so ScanResult can read it.
            ScanCompletedEventArgs args = new ScanCompletedEventArgs(error, _isCancelled, e.UserState);
           

            if (ScanCompleted != null)
            {
                ScanCompleted(null, args);
            }
        }

        /// <summary>
        /// The third argument becomes the event's UserState, used here as the status of the step
        /// just reported.
        /// </summary>
        private void ReportProgressChanged(string details, int progressPercentage, object lastStepStatus)
        {

            ScanProgressChangedEventArgs args = new ScanProgressChangedEventArgs(details, progressPercentage, lastStepStatus);

            if (this.ScanProgressChanged != null)
            {
                this.ScanProgressChanged(null, args);
            }
        }
    }
}
