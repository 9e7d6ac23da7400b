/*
 * Runs a message scan as a chain of four tasks on a background thread: download message info,
 * download resources, detect messages, then download message cabs. Each task's completion handler
 * starts the next one, so the order is fixed by the event wiring and not by a single method.
 * Before each stage starts, _pos and _weight are set so that one shared progress handler can map a
 * task's own percentage into the overall bar. If a stage is cancelled or sets StopRunning, the
 * chain ends there and ScanCompleted fires with that stage's error and UserState. The last handler
 * merges every stored error into one exception and passes the detected results on.
 */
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
using System.Threading;

namespace IXVEVO.SUDFClient.Engine
{
    /// <summary>
    /// SUDF message Engine class
    /// </summary>
    internal class SUDFMessageEngine : IEngine
    {
        /// <summary>
        /// Flag to indicate whether the scan command has been cancelled.
        /// </summary>
        private bool _isCancelled;

        /// <summary>
        /// Scan command result.
        /// </summary>
        private List<IScanResult> _result = new List<IScanResult>();

        /// <summary>
        /// Download messgae info error
        /// </summary>
        private Exception _downloadError;

        /// <summary>
        /// Download resource error
        /// </summary>
        private Exception _downloadResourceError;

        /// <summary>
        /// Detection error
        /// </summary>
        private Exception _detectionError;

        /// <summary>
        /// Downlaod message task
        /// </summary>
        private ITask _downloadMessageTask;
        /// <summary>
        /// Detect message task
        /// </summary>
        private ITask _detectMessageTask;
        /// <summary>
        /// Download resources task
        /// </summary>
        private ITask _downloadResourcesTask;
        /// <summary>
        /// Download message cab task
        /// </summary>
        private ITask _downloadMessageCabTask;

        /// <summary>
        /// Position
        /// </summary>
        private int _pos;

        /// <summary>
        /// Weight
        /// </summary>
        private double _weight = 0.05;

        /// <summary>
        /// Start time
        /// </summary>
        private DateTime _startTime;
             
        /// <summary>
        /// Progress change event.
        /// </summary>
        public event EventHandler<ScanProgressChangedEventArgs> ScanProgressChanged;

        /// <summary>
        /// Scan completed event.
        /// </summary>
        public event EventHandler<ScanCompletedEventArgs> ScanCompleted;

        /// <summary>
        /// Initializes a new instance of the <see cref="SUDFMessageEngine" /> class.
        /// </summary>
        public SUDFMessageEngine() 
        {
            // Create task object
            _downloadMessageTask = new DownloadSUDFMessageTask();
            _detectMessageTask = new DetectSUDFMessageTask();
            _downloadResourcesTask = new DownloadResourcesTask();
            _downloadMessageCabTask = new DownloadSUDFMessageCabTask();

            // Each completion handler starts the next stage, so these four subscriptions form the
            // whole control path of the scan.
            _downloadMessageTask.RunCompleted += new EventHandler<ScanCompletedEventArgs>(_downloadMessageTask_RunCompleted);
            _detectMessageTask.RunCompleted += new EventHandler<ScanCompletedEventArgs>(_detectMessageTask_RunCompleted);
            _downloadResourcesTask.RunCompleted += new EventHandler<ScanCompletedEventArgs>(_downloadResourcesTask_RunCompleted);
            _downloadMessageCabTask.RunCompleted += new EventHandler<ScanCompletedEventArgs>(_downloadMessageCabTask_RunCompleted);

            // All four tasks share one progress handler, so _pos and _weight must be updated
            // before a task runs, or its progress lands in the previous stage's range.
            _downloadMessageTask.RunProgressChanged += new EventHandler<ScanProgressChangedEventArgs>(_task_RunProgressChanged);
            _downloadResourcesTask.RunProgressChanged += new EventHandler<ScanProgressChangedEventArgs>(_task_RunProgressChanged);
            _detectMessageTask.RunProgressChanged += new EventHandler<ScanProgressChangedEventArgs>(_task_RunProgressChanged);
            _downloadMessageCabTask.RunProgressChanged += new EventHandler<ScanProgressChangedEventArgs>(_task_RunProgressChanged);
        }

        public void Cancel()
        {
            // Repeated calls return early, so each task's Cancel is called at most once per
            // engine.
            if (_isCancelled)
            {
                return;
            }

            // The flag is set before the tasks are cancelled, so ReportProgressChanged stops
            // reporting at once and the later ScanCompleted reports Cancelled as true.
            _isCancelled = true;

            if (_downloadMessageTask != null)
            {
                _downloadMessageTask.Cancel();
            }
            if (_downloadResourcesTask != null)
            {
                _downloadResourcesTask.Cancel();
            }
            if (_detectMessageTask != null)
            {
                _detectMessageTask.Cancel();
            }
            if (_downloadMessageCabTask != null)
            {
                _downloadMessageCabTask.Cancel();
            }
        }

        /// <summary>
        /// Start Scan asynchronously 
        /// </summary>
        public void StartAsync(IParams sudfParams)
        {
            // This runs on the caller's thread before the worker is created, so it happens before
            // any task makes a request.
            WebUtil.ClearWebProxy();

            var detectWorker = new BackgroundWorker();
            detectWorker.DoWork += new DoWorkEventHandler(Worker_DoWork);
            // The params travel as the worker argument rather than through a field; only the first
            // task receives them.
            detectWorker.RunWorkerAsync(sudfParams);
        }

        /// <summary>
        /// Worker do work function
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // If the argument is not an IParams, the cast yields null, and Scan passes that null
            // on unchanged.
            var sudfParams = e.Argument as IParams;
            Scan(sudfParams);
        }

        /// <summary>
        /// Scan for SUDF messages.
        /// </summary>
        private void Scan(IParams sudfParams)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(" ");
                DebugLog.LogDebugMessage("--------------------Scan for message is starting--------------------");
            }
            // The start time is set here on the worker thread; FireCompletedEvent measures the
            // scan time from it.
            _startTime = DateTime.Now;
            // Active Check launch step
            ReportProgressChanged("[1] - [Active Check launch]", 0);
           
            // With pos 5 and weight 0.05, the message download spans 5 to 10 percent: a task
            // report of 100 gives 5 + 100 * 0.05 = 10.
            _pos = 5;
            _weight = 0.05;
            // Check for updates step
            ReportProgressChanged("[2] - [Check for updates]", 5, true);
            _downloadMessageTask.Run(sudfParams);
        }

        /// <summary>
        /// Handles the RunProgressChanged event of the _task control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="IXVEVO.SUDFClient.Model.ScanProgressChangedEventArgs"/> instance containing the event data.</param>
        private void _task_RunProgressChanged(object sender, ScanProgressChangedEventArgs e)
        {
            // The task's percentage is scaled into the current stage; for example, in the
            // resources stage a report of 50 gives (int)(10 + 50 * 0.3) = 25.
            int progress = (int)(_pos + e.ProgressPercentage * _weight);
            ReportProgressChanged(e.ScanEventDetails, progress, e.UserState);
        }        
        
        /// <summary>
        /// Handles the RunCompleted event of the _downloadMessageTask control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="IXVEVO.SUDFClient.Model.ScanCompletedEventArgs"/> instance containing the event data.</param>
        private void _downloadMessageTask_RunCompleted(object sender, ScanCompletedEventArgs e)
        {
            _downloadError = e.Error;

            // Both cancellation and StopRunning end the chain here, and no later task starts.
            if (!e.Cancelled && e.StopRunning == false)
            {
                // The resources stage spans 10 to 40 percent (10 + 100 * 0.3), which ends where
                // step 3 is reported.
                _pos = 10;
                _weight = 0.3;
                // Download resource file
                ScanParams.CustomScanParams param = new CustomScanParams();
                // Later stages run with a fresh CustomScanParams instead of the caller's params.
                _downloadResourcesTask.Run(param);
            }
            else
            {
                FireCompletedEvent(_downloadError, e.UserState);
            }           
        }

        private void _downloadResourcesTask_RunCompleted(object sender, ScanCompletedEventArgs e)
        {
            _downloadResourceError = e.Error;

            // The lastStepStatus passed with step 3 is true only when both downloads so far had no
            // error. A failed download does not stop the chain; its error is kept for the final
            // report.
            if (!e.Cancelled && e.StopRunning == false)
            {
                // Collect standard inventory step
                ReportProgressChanged("[3] - [Collecting standard inventory]", 40, _downloadError == null && _downloadResourceError == null);

                // Detection spans 40 to 80 percent: 40 + 100 * 0.4 = 80, the position set for the
                // cab stage.
                _pos = 40;
                _weight = 0.4;
                // Detection
                CustomScanParams param = new CustomScanParams();
                _detectMessageTask.Run(param);
            }
            else
            {
                FireCompletedEvent(_downloadResourceError, e.UserState);
            }
        }

        private void _detectMessageTask_RunCompleted(object sender, ScanCompletedEventArgs e)
        {            
            _detectionError = e.Error;

            if (!e.Cancelled && e.StopRunning == false)
            {             
                // The cab download spans the last 80 to 100 percent: 80 + 100 * 0.2 = 100.
                _pos = 80;
                _weight = 0.2;
                // Download cab file
                DownloadMessageCabParams param = new DownloadMessageCabParams();
                List<string> guidList = new List<string>();

                var detectedResult = e.UserState as List<IScanResult>;

                if (detectedResult != null)
                {
                    // The detection list replaces _result instead of being added to it. If
                    // UserState is not a list, _result keeps its earlier value, the GUID list
                    // stays empty, and the cab task still runs.
                    _result = detectedResult;
                    foreach (var result in _result)
                    {
                        // Only SUDFMessageResult entries add their GUID, so other result types go
                        // into the final result but not into the cab download.
                        if (result is SUDFMessageResult)
                        {
                            guidList.Add(result.GUID);
                        }
                    }
                }

                param.GUIDList = guidList;
                _downloadMessageCabTask.Run(param);
            }
            else
            {
                FireCompletedEvent(_detectionError, e.UserState);
            }
        }

        private void _downloadMessageCabTask_RunCompleted(object sender, ScanCompletedEventArgs e)
        {
            // Final Step
            Exception finalError = null;
            string errorMessage = string.Empty;

            // The messages build up in stage order, but each matching branch replaces finalError.
            // The inner exception is therefore the last failing stage: if the download and the
            // detection both failed, the message names both, and only the detection error is
            // inner.
            if (_downloadError != null)
            {
                errorMessage = "Download tasks failed. ";
                finalError = new Exception(errorMessage, _downloadError);
            }
            if (_downloadResourceError != null)
            {
                errorMessage += "Download resources tasks failed. ";
                finalError = new Exception(errorMessage, _downloadResourceError);
            }
            if (_detectionError != null)
            {
                errorMessage += "Detection tasks failed. ";
                finalError = new Exception(errorMessage, _detectionError);
            }
            // The cab error comes straight from this event, since no field stores it.
            if (e.Error != null)
            {
                errorMessage += "Download messaeg cab tasks failed. ";
                finalError = new Exception(errorMessage, e.Error);
            }

            // Step 4 is reported at 100 with a status that is true only when no stage failed. Step
            // 5 follows after a one-second pause and always reports true.
            ReportProgressChanged("[4] - [Detecting SysID objects]", 100, finalError == null);
            Thread.Sleep(1000);
            ReportProgressChanged("[5] - [End of the process]", 100, true);

            // The results go out even when finalError is set, so a partial scan still delivers
            // what was detected.
            FireCompletedEvent(finalError, _result);
        }

        /// <summary>
        /// Fire scan completed event.
        /// </summary>
        /// <param name="finalError">The final error.</param>
        /// <param name="data">The response result.</param>
        private void FireCompletedEvent(Exception finalError, object data)
        {
            // The completed event is delayed by 200 ms on the calling thread, and that pause is
            // included in the measured scan time.
            Thread.Sleep(200);
            // The time is cut to whole seconds, so 12.7 seconds is stored as "12".
            Session.Instance.ScanTime = ((int)(DateTime.Now - _startTime).TotalSeconds).ToString();

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("--------------------Scan for message Finished--------------------");
            }
            // Copying the delegate to a local means an unsubscribe between the null check and the
            // call cannot leave a null delegate to invoke.
            var handler = this.ScanCompleted;
            if (handler != null)
            {
                // Cancelled is taken from the engine flag and not from the task's event, so it
                // reflects whether Cancel was called.
                var scanCompletedArg = new ScanCompletedEventArgs(finalError, _isCancelled, data);
                handler(null, scanCompletedArg);
            }
        }

        /// <summary>
        /// Report progress changed.
        /// </summary>
        /// <param name="details">The details.</param>
        /// <param name="percentage">The percentage.</param>
        private void ReportProgressChanged(string details, int percentage, object lastStepStatus = null)
        {
            // After cancellation no progress is raised at all, including the final steps in the
            // cab handler.
            if (!_isCancelled)
            {
                // Each report blocks the reporting thread for 200 ms, so the steps in the last
                // handler add at least 1.4 seconds before completion.
                Thread.Sleep(200);
                var handler = this.ScanProgressChanged;
                if (handler != null)
                {
                    var progress = new ScanProgressChangedEventArgs(details, percentage, lastStepStatus);
                    handler(null, progress);
                }
            }
        }       
    }
}
