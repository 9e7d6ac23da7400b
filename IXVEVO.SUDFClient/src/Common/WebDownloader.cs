/*
 * Downloads one remote file to a local path, first through a Windows BITS background copy job and,
 * when the job cannot be created, started or finishes in error, through WebClient instead. A start
 * resets the state and either creates or reopens a job and starts a 500 ms timer whose ticks poll
 * the job state, or starts an asynchronous WebClient download whose callbacks report progress and
 * completion. The paths normally end in RaiseCompletionEvent, which releases the job and timer,
 * checks the file's signature, deletes a cancelled or failed file, raises the cancel, complete or
 * error event and then clears _isDownloading. DownloadFileSync polls that flag, and the static
 * copy manager is shared by all instances until it is released.
 */
#region Using directives

using System;
using System.Net;
using System.Timers;
using System.ComponentModel;
using System.IO;
using IXVEVO.SupportFramework.Win32Interop;
using System.Runtime.InteropServices;
using IXVEVO.SUDFClient.Report;

using IO = System.IO;
using IXVEVO.SupportFramework.Common.Utilities;

#endregion

namespace IXVEVO.SUDFClient.Common
{
    /// <summary>
    /// Each instance is bound to one URL and one local path given at construction; status, size and
    /// error code are reset on every start.
    /// </summary>
    internal class WebDownloader : IDisposable
    {

        #region Events & Private Members

        /// <summary>
        /// Raised with the bytes transferred and a whole percentage, which is 0 while the total
        /// size is unknown.
        /// </summary>
        internal event EventHandler<DownloadProgress> OnDownloadProgress;
        /// <summary>
        /// Raised once per start, the first time a usable total size is seen.
        /// </summary>
        internal event EventHandler OnDownloadSizeRetrieved;
        internal event EventHandler OnDownloadCancel;
        internal event EventHandler OnDownloadError;
        /// <summary>
        /// Also raised for SignatureError, so this event alone does not show that the file passed
        /// its check.
        /// </summary>
        internal event EventHandler OnDownloadComplete;

        /// <summary>
        /// Given to the job as its minimum retry delay, and below as its no-progress timeout, only
        /// when above zero; the WebClient path does not use either.
        /// </summary>
        private uint _retryDelay;
        private uint _noProgressTimeout;
        private DownloadStatusType _downloadStatus;
        private string _remoteFileUrl;
        private string _localfilePath;
        /// <summary>
        /// Total size in bytes, 0 until known; the first usable value is kept for the rest of the
        /// transfer.
        /// </summary>
        private ulong _downloadSize;
        private DateTime _downloadStart;
        /// <summary>
        /// 0 selects the copy job path and 1 the WebClient path; failures on the job path set 1,
        /// and nothing shown sets it back to 0.
        /// </summary>
        private short _transferType;
        private WebClient _webclient = null;
        /// <summary>
        /// Holds "0" while running, "-2" after a cancel, an HTTP status or HRESULT as text on
        /// failure, and is emptied before a WebClient fallback.
        /// </summary>
        private string _errorCode = string.Empty;
        private object _objLock = new object();
        /// <summary>
        /// Static, so one copy manager serves every instance; DownloadByWebClient and CloseBITS
        /// release it, and the next start creates it again.
        /// </summary>
        private static IBackgroundCopyManagerSUDF _bcm = null;
        private IBackgroundCopyJob _downloadJob = null;
        private System.Timers.Timer _jobTimer = null;
        /// <summary>
        /// Counts timer ticks spent queued; at 500 ms per tick, 120 ticks is one minute.
        /// </summary>
        private int _BITSQueueCount = 0;
        /// <summary>
        /// Shared by both error checks in jobTimer_Elapsed, so GetState failures also count toward
        /// the limit of 300 in the outer handler.
        /// </summary>
        private int _errorCount = 0;
        /// <summary>
        /// Tick counter used only to log the job state on every 60th tick, about every 30 seconds.
        /// </summary>
        private int _eventCount = 0;
        /// <summary>
        /// Set when a job is created and emptied on completion or fallback; a non-empty id makes
        /// the next start reopen that job with GetJob.
        /// </summary>
        private Guid DownloadJobId = Guid.Empty;
        /// <summary>
        /// Set when a start begins and cleared by RaiseCompletionEvent or by YieldedDelay on
        /// cancel; DownloadFileSync waits on it.
        /// </summary>
        private bool _isDownloading = false;
        private bool _timerSync = false;

        #endregion

        #region Internal Functions

        /// <summary>
        /// Reentrancy guard for the timer handler: a tick that finds it true returns at once. Code
        /// that stops the timer sets it first, so a tick already queued does nothing.
        /// </summary>
        private bool TimerSync
        {
            get
            {
                lock (_objLock)
                {
                    return _timerSync;
                }
            }
            set
            {
                lock (_objLock)
                {
                    _timerSync = value;
                }
            }
        }

        /// <summary>
        /// Only stores the arguments; nothing is fetched or created until a start method runs.
        /// </summary>
        internal WebDownloader(string remotePath, string localPath, uint retryDelay, uint noProgressTimeout)
        {
            _retryDelay = retryDelay;
            _noProgressTimeout = noProgressTimeout;
            _remoteFileUrl = remotePath;
            _localfilePath = localPath;
          
        }

        /// <summary>
        /// Returns once the transfer has been started; the outcome arrives through the events.
        /// </summary>
        internal void DownloadFileAsync()
        {
            this.InitializeAndStartDownloadAsync();
        }

        /// <summary>
        /// Blocks the calling thread, checking every 100 ms until _isDownloading is cleared. A
        /// cancel ends the wait early through YieldedDelay, and the status returned is whatever was
        /// set at that moment.
        /// </summary>
        internal DownloadStatusType DownloadFileSync()
        {
            this.DownloadFileAsync();

            // Wait for the download to complete
            while (_isDownloading)
            {
                Boolean delayStatus = this.YieldedDelay(100);
                if (delayStatus == false)
                {
                    break;
                }
            }

            return _downloadStatus;
        }

        /// <summary>
        /// Sets Cancelled before anything else so YieldedDelay loops and the timer handler see it.
        /// The job is cancelled and released, and a failure there finishes at once through
        /// RaiseCompletionEvent. For WebClient, CancelAsync leads to OnFileDownloadComplete with
        /// the cancelled flag. A 5 ms interval makes the next tick find no job and report the
        /// cancelled state soon.
        /// </summary>
        internal void CancelDownload()
        {
            _downloadStatus = DownloadStatusType.Cancelled;
            _BITSQueueCount = 0;
            if (_downloadJob != null)
            {
                try
                {
                    _downloadJob.Cancel();
                    Marshal.ReleaseComObject(_downloadJob);
                    _downloadJob = null;
                }
                catch
                {
                    this.RaiseCompletionEvent();
                }
            }

            if (_webclient != null)
            {
                _errorCode = "-2";
                _webclient.CancelAsync();
            }

            if (_jobTimer != null)
            {
                _jobTimer.Interval = 5;
            }
        }

        /// <summary>
        /// WebClient completion callback. Success marks Downloaded only when the file exists and
        /// passes its signature check; otherwise the status stays Downloading and
        /// RaiseCompletionEvent decides. A bad file is deleted by this first check, so the second
        /// check there finds no file and sets SignatureError. On error the HTTP status number is
        /// kept, for example "404".
        /// </summary>
        private void OnFileDownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                if (isValidLocalFile())
                {
                    this._downloadStatus = DownloadStatusType.Downloaded;
                }
            }
            else
            {
                WebException webEx = e.Error as WebException;
                if (null != webEx)
                {
                    HttpWebResponse webResponse = (HttpWebResponse)webEx.Response;
                    if (webResponse != null)
                    {
                        _errorCode = ((int)webResponse.StatusCode).ToString();
                        webResponse.Close();
                    }
                }
                this._downloadStatus = DownloadStatusType.Failed;
                // A cancelled operation overrides Failed, so a user cancel is reported through
                // OnDownloadCancel rather than OnDownloadError.
                if (e.Cancelled)
                {
                    this._downloadStatus = DownloadStatusType.Cancelled;
                    _errorCode = "-2";
                }
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Info]OnFileDownloadComplete: " + e.Error.Message, DebugLog.IndentType.None);
                }
            }
            this.RaiseCompletionEvent();
        }

        /// <summary>
        /// Common end of a download. The job and timer are released first, with TimerSync set so a
        /// pending tick returns, and any failure there is swallowed so the events still fire.
        /// </summary>
        private void RaiseCompletionEvent()
        {
            try
            {
                _BITSQueueCount = 0;
                if (_downloadJob != null)
                {
                    Marshal.ReleaseComObject(_downloadJob);
                    _downloadJob = null;
                }
                
                DownloadJobId = Guid.Empty;

                if (_jobTimer != null)
                {
                    this.TimerSync = true;
                    _jobTimer.Stop();
                    _jobTimer.Dispose();
                }

                _jobTimer = null;
            }
            catch
            {
            }

            // Milliseconds since _downloadStart, used only for the log line.
            ulong diff = (ulong)((DateTime.Now - _downloadStart).TotalMilliseconds);

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]Total time taken for " + _remoteFileUrl + " is: " + diff.ToString(), DebugLog.IndentType.None);
            }
            // Checked again here because the job-based path never runs the check before this
            // point. A file with a bad signature is deleted inside isValidLocalFile. A cancelled or
            // failed download keeps its status.
            if (this._downloadStatus != DownloadStatusType.Cancelled && this._downloadStatus != DownloadStatusType.Failed && !isValidLocalFile())
            {
                this._downloadStatus = DownloadStatusType.SignatureError;
            }

            // Cancelled deletes the partial file, Downloaded and SignatureError both raise
            // OnDownloadComplete, and any other status, such as Downloading, deletes the file and
            // becomes Failed with OnDownloadError.
            switch (this._downloadStatus)
            {
                case DownloadStatusType.Cancelled:
                    // Under Cancelled, YieldedDelay returns false on its first step, so
                    // GetFileInfo and AttemptToDeleteFile each make a single attempt without
                    // waiting.
                    this.AttemptToDeleteFile(this.GetFileInfo());


                    if (this.OnDownloadCancel != null)
                    {
                        this.OnDownloadCancel.Invoke(this, null);
                    }
                    break;
                case DownloadStatusType.Downloaded:
                    if (this.OnDownloadComplete != null)
                    {
                        this.OnDownloadComplete.Invoke(this, null);
                    }
                    break;
                case DownloadStatusType.SignatureError:
                    if (this.OnDownloadComplete != null)
                    {
                        this.OnDownloadComplete.Invoke(this, null);
                    }
                    break;
                default:
                    this.AttemptToDeleteFile(this.GetFileInfo());
                    this._downloadStatus = DownloadStatusType.Failed;
                    if (this.OnDownloadError != null)
                    {
                        this.OnDownloadError.Invoke(this, null);
                    }
                    break;
            }

            // Cleared after the handlers have run, so DownloadFileSync normally returns only after
            // them.
            this._isDownloading = false;
        }

        /// <summary>
        /// Ignored once the status has left Downloading, for example after a cancel, so no progress
        /// events follow the end.
        /// </summary>
        private void OnFileDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (this._downloadStatus == DownloadStatusType.Downloading)
            {
                try
                {
                    this.SetDownloadProgress((ulong)e.TotalBytesToReceive, (ulong)e.BytesReceived, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Records the size once and reports progress. Example: size 2,000,000 and transferred
        /// 500,000 give a percentage of 25. A size of 0 does nothing at all, and transferred 0
        /// records the size but raises no progress event.
        /// </summary>
        private void SetDownloadProgress(ulong size, ulong transferred, bool updateProgress)
        {
            try
            {
                if (size > 0)
                {
                    int defaultValue = -1;
                    // A total of -1 cast to ulong becomes ulong.MaxValue; comparing against the
                    // same cast keeps that unknown-size marker out of _downloadSize.
                    if ((this._downloadSize == 0) && (size != (ulong)defaultValue))
                    {
                        this._downloadSize = size;

                        if (this.OnDownloadSizeRetrieved != null)
                        {
                            this.OnDownloadSizeRetrieved.Invoke(this, null);
                        }
                    }

                    if (updateProgress && (transferred > 0))
                    {
                        int percentage = 0;

                        // An unknown size leaves the percentage at 0.
                        if (this._downloadSize > 0)
                        {
                            percentage = (int)((transferred * 100) / this._downloadSize);
                        }

                        if (this.OnDownloadProgress != null)
                        {
                            this.OnDownloadProgress.Invoke(this, new DownloadProgress(transferred, percentage));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are added to the session error list and swallowed, so a progress error
                // does not stop the transfer.
                Session.Instance.Error.Add(string.Format("M_17:{0}",ex.Message));
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("[Exception]Exception in SetDownloadProgress(size=" + size.ToString() + ", trans=" + transferred.ToString() + ", updateProgress=" + updateProgress.ToString() + "): " + ex.Message, DebugLog.IndentType.None);
            }
        }

        /// <summary>
        /// Uses the recorded size, or asks the server when none is recorded yet, and passes it to
        /// WebUtil.HasMoreDiskSpace; hasSSLError is set only by the server query and stays false
        /// otherwise.
        /// </summary>
        private bool CheckDiskSpace(out ulong size, out bool hasSSLError)
        {
            size = 0;
            hasSSLError = false;

            if (this._downloadSize != 0)
            {
                size = this._downloadSize;
            }
            else
            {
                size = WebUtil.GetFileSizeFromServer(this._remoteFileUrl, out hasSSLError, true);
            }

            return WebUtil.HasMoreDiskSpace(size);
        }
        #endregion

        #region Private Functions

        /// <summary>
        /// Creates the shared copy manager on first use. If that throws, the manager stays null and
        /// _transferType 1 sends this start and later starts of this instance to WebClient.
        /// </summary>
        private void InitializeAndStartDownloadAsync()
        {
            try
            {
                if (_bcm == null)
                {
                    _bcm = new BackgroundCopyManagerSUDF();
                }
            }
            catch (Exception ex)
            {
                _bcm = null;
                _transferType = 1;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Exception]BackgroundCopyManager instantiation exception: " + ex.Message, DebugLog.IndentType.None);
                }
                Session.Instance.Error.Add(string.Format("M_17:{0}", ex.Message));
            }

            this.DownloadFileStarterThread();
        }

        /// <summary>
        /// Resets state for a new attempt, then tries the job path while _transferType is 0.
        /// Failures on that path set _transferType to 1, and the check at the end falls back to
        /// WebClient in the same call.
        /// </summary>
        private void DownloadFileStarterThread()
        {
            this._isDownloading = true;
            _errorCode = "0";
            this._downloadStatus = DownloadStatusType.Downloading;
            this._downloadSize = 0;
            
            // The current user's proxy, if any, is applied to the job here and again to WebClient
            // in DownloadByWebClient.
            string proxy = WebUtil.GetIEProxyForCurrentUser();

            if (_transferType == 0)
            {
                if (DownloadJobId == Guid.Empty)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Info]CreateJob", DebugLog.IndentType.None);
                    }
                    // The start time is taken only when creating a job; a reopened job keeps the
                    // earlier time.
                    this._downloadStart = DateTime.Now;
                    try
                    {
                        // If this throws and no job object comes back, the branch below switches
                        // to WebClient.
                        _bcm.CreateJob("Application Update", BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out DownloadJobId, out _downloadJob);
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Info]Finish CreateJob", DebugLog.IndentType.None);
                        }
                    }
                    catch (Exception ex)
                    {
                        Session.Instance.Error.Add(string.Format("M_17:{0}", ex.Message));
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Exception]BackgroundCopyManager CreateJob exception: " + ex.Message, DebugLog.IndentType.None);
                        }
                    }

                    if (_downloadJob != null)
                    {
                        try
                        {
                            if (!String.IsNullOrEmpty(proxy))
                            {
                                // Override makes the job use this proxy instead of its own proxy
                                // lookup.
                                _downloadJob.SetProxySettings(BG_JOB_PROXY_USAGE.BG_JOB_PROXY_USAGE_OVERRIDE, proxy, null);
                            }
                            _downloadJob.AddFile(_remoteFileUrl, _localfilePath);
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Info]Finish AddFile", DebugLog.IndentType.None);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Exception]BackgroundCopyManager AddFile exception: " + ex.Message, DebugLog.IndentType.None);
                            }
                            _transferType = 1;
                        }
                    }
                    else
                    {
                        _transferType = 1;
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Info]Exist job= " + DownloadJobId, DebugLog.IndentType.None);
                    }
                    try
                    {
                        // Reopens the job whose id an earlier start on this instance left set.
                        _bcm.GetJob(ref DownloadJobId, out _downloadJob);
                    }
                    catch (Exception ex)
                    {
                        Session.Instance.Error.Add(string.Format("M_17:{0}", ex.Message));
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Exception]BackgroundCopyManager GetJob exception: " + ex.Message, DebugLog.IndentType.None);
                        }
                        _transferType = 1;
                    }
                }

                // Settings are applied before Resume, since a new copy job stays suspended until
                // resumed.
                if (_downloadJob != null)
                {
                    try
                    {
                        _downloadJob.SetPriority(BG_JOB_PRIORITY.BG_JOB_PRIORITY_FOREGROUND);
                        // Zero keeps the job's own default for this setting and the timeout below.
                        if (_retryDelay > 0)
                            _downloadJob.SetMinimumRetryDelay(_retryDelay);
                        if (_noProgressTimeout > 0)
                            _downloadJob.SetNoProgressTimeout(_noProgressTimeout);
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Info]Resume job", DebugLog.IndentType.None);
                        }
                        _downloadJob.Resume();
                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Exception]Exception resuming download job: " + ex.Message, DebugLog.IndentType.None);
                        }
                        _transferType = 1;
                    }

                    // System.Timers.Timer raises Elapsed on thread-pool threads, so ticks can
                    // overlap; TimerSync keeps only one tick working at a time.
                    _jobTimer = new System.Timers.Timer(500);
                    _jobTimer.Elapsed += new System.Timers.ElapsedEventHandler(jobTimer_Elapsed);
                    _jobTimer.Start();
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Info]TransferType = " + _transferType.ToString(), DebugLog.IndentType.None);
                }
            }

            // Reached either because the job path failed above or because _transferType was
            // already 1.
            if (_transferType == 1)
            {
                DownloadByWebClient();
            }

        }

        /// <summary>
        /// Releases any job and the shared copy manager, so the next start on any instance creates
        /// a new manager. The download runs asynchronously, and its progress and completion come
        /// back through the two handlers registered here.
        /// </summary>
        private void DownloadByWebClient()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]TransferType = " + _transferType.ToString(), DebugLog.IndentType.None);
            }

            if (_transferType == 1)
            {
                try
                {
                    this._downloadStatus = DownloadStatusType.Downloading;

                    _downloadStart = DateTime.Now;

                    if (_downloadJob != null)
                    {
                        Marshal.ReleaseComObject(_downloadJob);
                        _downloadJob = null;
                    }
                    
                    DownloadJobId = Guid.Empty;

                    if (_bcm != null)
                    {
                        Marshal.ReleaseComObject(_bcm);
                        _bcm = null;
                    }

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Info]Webclient Download URL = " + this._remoteFileUrl, DebugLog.IndentType.None);
                    }

                    // An invalid URL throws here and is handled by the general catch as a failed
                    // start.
                    Uri address = new Uri(this._remoteFileUrl);

                    this._webclient = new WebClient();

                    string proxy = WebUtil.GetIEProxyForCurrentUser();

                    if (!String.IsNullOrEmpty(proxy))
                    {
                        // The second argument bypasses the proxy for local addresses.
                        this._webclient.Proxy = new WebProxy(proxy, true);
                    }

                    this._webclient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(OnFileDownloadProgressChanged);
                    this._webclient.DownloadFileCompleted += new AsyncCompletedEventHandler(OnFileDownloadComplete);


                    this._webclient.DownloadFileAsync(address, this._localfilePath);

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Info]Start Webclient Download", DebugLog.IndentType.None);
                    }
                }
                catch (WebException webex)
                {
                    HttpWebResponse webResponse = (HttpWebResponse)webex.Response;
                    if (webResponse != null)
                    {
                        // Here the stored code is the status name, such as NotFound, while
                        // OnFileDownloadComplete stores the number.
                        _errorCode = webResponse.StatusCode.ToString();
                        webResponse.Close();
                    }
                    this._downloadStatus = DownloadStatusType.Failed;
                    this.RaiseCompletionEvent();
                }
                catch (Exception ex)
                {
                    Session.Instance.Error.Add(string.Format("M_17:{0}", ex.Message));
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Exception]Exception initiating download: " + ex.Message, DebugLog.IndentType.None);
                    }
                    // A start failure ends the download as Failed through RaiseCompletionEvent, which
                    // raises OnDownloadError and clears _isDownloading.
                    this._downloadStatus = DownloadStatusType.Failed;
                    this.RaiseCompletionEvent();
                }
            }
        }

        /// <summary>
        /// Polls the job state on each tick. Cancelled and transferred jobs end through
        /// RaiseCompletionEvent; an error state, a stop forced by the queue limit or a Failed
        /// status instead stop this timer and restart the download with WebClient. Exceptions are
        /// counted, and TimerSync is released in the finally.
        /// </summary>
        private void jobTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Checked before the try, so a tick that returns here does not clear the guard that the
            // running tick holds.
            if (this.TimerSync)
            {
                return;
            }

            this.TimerSync = true;

            try
            {
                if (_transferType == 0)
                {
                    // Starting from QUEUED means a failed GetState counts as still queued until
                    // the error count passes 60.
                    BG_JOB_STATE downloadState = BG_JOB_STATE.BG_JOB_STATE_QUEUED;

                    _BG_JOB_PROGRESS progress;
                    progress = new _BG_JOB_PROGRESS();

                    try
                    {
                        if (_downloadJob != null)
                        {
                            _downloadJob.GetState(out downloadState);
                        }
                        else
                        {
                            // CancelDownload releases the job, so no job after a cancel is the
                            // cancelled state, not an error to retry with WebClient.
                            downloadState = _downloadStatus == DownloadStatusType.Cancelled ? BG_JOB_STATE.BG_JOB_STATE_CANCELLED : BG_JOB_STATE.BG_JOB_STATE_ERROR;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Exception]Exception in OnTimerCheck for GetState: " + ex.Message + ex.StackTrace, DebugLog.IndentType.None);
                        }
                        _errorCount++;
                        // More than 60 failures, at least half a minute of ticks, are treated as a
                        // job error.
                        if (_errorCount > 60)
                        {
                            downloadState = BG_JOB_STATE.BG_JOB_STATE_ERROR;
                        }
                    }
                    bool jobStopped = false;
                    _eventCount++;
                    if (DebugLog.IsDebug && _eventCount % 60 == 0)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("downloadState= " + downloadState.ToString(), DebugLog.IndentType.None);
                        }
                    }
                    // Checked before the null-job test, so a cancel that already released the job
                    // still ends as Cancelled.
                    if (downloadState == BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
                    {
                        _errorCode = "-2";
                        _downloadStatus = DownloadStatusType.Cancelled;
                        this.RaiseCompletionEvent();
                    }
                    else if (_downloadJob != null)
                    {   
                        switch (downloadState)
                        {
                            // Complete makes the transferred file available at its local path;
                            // RaiseCompletionEvent runs in the finally whether Complete worked or
                            // not and does the signature check.
                            case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED:
                                try
                                {
                                    SetDownloadProgress(progress.BytesTotal, progress.BytesTotal, true);
                                    _downloadJob.Complete();
                                    _downloadStatus = DownloadStatusType.Downloaded;

                                }
                                catch (Exception ex)
                                {
                                    _downloadStatus = DownloadStatusType.Failed;
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("[Exception]Exception completing download job: " + ex.Message, DebugLog.IndentType.None);
                                    }
                                }
                                finally
                                {
                                    this.RaiseCompletionEvent();
                                }
                                break;
                            // The job is cancelled and its HRESULT is logged as the error code;
                            // the block after the switch then falls back to WebClient and empties
                            // that code.
                            case BG_JOB_STATE.BG_JOB_STATE_ERROR:
                                try
                                {
                                    _downloadJob.Cancel();
                                    this.GetErrorCode();
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("[Info]Download job error, error code=" + _errorCode, DebugLog.IndentType.None);
                                    }
                                }
                                catch
                                {
                                }
                                break;
                            case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING:
                                // Progress is read only while the status is still Downloading, so
                                // a cancel set between ticks stops the reports.
                                if (_downloadStatus == DownloadStatusType.Downloading)
                                {
                                    _downloadJob.GetProgress(out progress);
                                    this.SetDownloadProgress(progress.BytesTotal, progress.BytesTransferred, true);
                                }
                                break;
                            case BG_JOB_STATE.BG_JOB_STATE_QUEUED:
                                _BITSQueueCount++;
                                // More than 120 queued ticks is over a minute; the job is given up
                                // only when SharedCommon.ScanMode is Manual, otherwise it may stay
                                // queued.
                                if (_BITSQueueCount > 120 && SharedCommon.ScanMode == ScanModeEnum.Manual)
                                {
                                    _downloadJob.Cancel();
                                    jobStopped = true;
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("[Info]Download job is canceled due to it is in BG_JOB_STATE_QUEUED status for a minute", DebugLog.IndentType.None);
                                    }
                                }
                                break;
                        }
                    }
                    if (downloadState == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED ||
                        downloadState == BG_JOB_STATE.BG_JOB_STATE_ERROR ||
                        downloadState == BG_JOB_STATE.BG_JOB_STATE_CANCELLED ||
                        jobStopped == true)
                    {
                        // Logs the job's last error HRESULT in debug mode; the null test covers a
                        // job already released by RaiseCompletionEvent or CancelDownload.
                        if (_downloadJob != null && DebugLog.IsDebug)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Info]Download job finished, downloadState=" + downloadState.ToString(), DebugLog.IndentType.None);
                            }
                            try
                            {
                                UInt32 bitsErrorCount;
                                _downloadJob.GetErrorCount(out bitsErrorCount);
                                if (bitsErrorCount > 0)
                                {
                                    IBackgroundCopyError downloadError;
                                    _downloadJob.GetError(out downloadError);
                                    BG_ERROR_CONTEXT context;
                                    int hresult;
                                    downloadError.GetError(out context, out hresult);
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("[Info]Download job finished, BITSErrorCount=" + hresult.ToString(), DebugLog.IndentType.None);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        // Failed here includes a Complete that threw. The timer is stopped with
                        // TimerSync set first, and _transferType 1 keeps later starts of this
                        // instance on WebClient.
                        if ((downloadState == BG_JOB_STATE.BG_JOB_STATE_ERROR || _downloadStatus == DownloadStatusType.Failed) ||
                            jobStopped == true)
                        {
                            if (_jobTimer != null)
                            {
                                this.TimerSync = true;
                                _jobTimer.Stop();
                                _jobTimer.Dispose();
                                _jobTimer = null;
                            }

                            _errorCode = "";
                            // failed with BITS, switch to Webclient
                            _transferType = 1;
                            DownloadByWebClient();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Session.Instance.Error.Add(string.Format("M_17:{0}", ex.Message));
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Exception]Exception in OnTimerCheck: " + ex.Message, DebugLog.IndentType.None);
                }
                _errorCount++;
                // Past 300 counted failures, shared with the GetState counter, the download ends
                // as Failed.
                if (_errorCount > 300)
                {
                    _downloadStatus = DownloadStatusType.Failed;
                    this.RaiseCompletionEvent();
                }
            }
            finally
            {
                this.TimerSync = false;
            }
        }

        /// <summary>
        /// Reads the job's HRESULT into _errorCode as a decimal string unless the status is already
        /// Failed; it needs a non-null job.
        /// </summary>
        private void GetErrorCode()
        {
            if (_downloadStatus != DownloadStatusType.Failed)
            {
                IBackgroundCopyError downloadError;
                _downloadJob.GetError(out downloadError);
                BG_ERROR_CONTEXT context;
                int hresult;
                downloadError.GetError(out context, out hresult);   // below gets real error instead of copy job error like error 403
                _errorCode = hresult.ToString();
            }
        }

      
        /// <summary>
        /// Waits up to about 30 seconds, 300 steps of 100 ms, for the file to be openable for
        /// writing, then creates a FileInfo with up to 301 tries. A cancel cuts both waits short,
        /// and null comes back if no FileInfo could be created.
        /// </summary>
        private FileInfo GetFileInfo()
        {
            // Wait for the file to be unlocked
            int attempts = 0;
            while (!this.isFileWriteable(this._localfilePath))
            {
                Boolean delayStatus = this.YieldedDelay(100);
                if (delayStatus == false)
                {
                    break;
                }

                attempts++;

                if (attempts > 300)
                {
                    break;
                }
            }

            attempts = 0;

            FileInfo fInfo = null;
            do
            {
                try
                {
                    fInfo = new FileInfo(_localfilePath);
                    break;
                }
                catch
                {

                }

                Boolean delayStatus = this.YieldedDelay(100);
                if (delayStatus == false)
                {
                    break;
                }

                attempts++;
            }
            while (attempts <= 300);
            return fInfo;
        }

        private bool isFileWriteable(string filePath)
        {
            try
            {
                // Opening in append mode creates the file when it is missing, so an absent file
                // counts as writeable.
                StreamWriter sw = new StreamWriter(filePath, true);
                sw.Close();
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A missing file is invalid but nothing is deleted; a present file failing
        /// FileHelper.VerifySignature is deleted before returning false, so a later call finds no
        /// file.
        /// </summary>
        private bool isValidLocalFile()
        {
            bool isValid = false;

            //Verify that the file exists, and match the signature.
            if (File.Exists(this._localfilePath))
            {
                if (FileHelper.VerifySignature(this._localfilePath))
                {
                    isValid = true;
                }
                else
                {
                    FileInfo fInfo = this.GetFileInfo();

                    this.AttemptToDeleteFile(fInfo);
                }
            }

            return isValid;
        }

        /// <summary>
        /// Up to 30 attempts 100 ms apart. Clearing the attributes first lets a read-only file be
        /// deleted, and after Delete it waits until the path is gone, ending early only on cancel.
        /// A null FileInfo throws on every attempt and gives up after about three seconds.
        /// </summary>
        private void AttemptToDeleteFile(FileInfo fileInfoObj)
        {
            int iterations = 0;
            do
            {
                try
                {
                    fileInfoObj.Attributes = System.IO.FileAttributes.Normal;
                    fileInfoObj.Delete();

                    while (File.Exists(this._localfilePath))
                    {
                        Boolean delayStatus = this.YieldedDelay(100);
                        if (delayStatus == false)
                        {
                            break;
                        }
                    }
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Info]File deleted: " + fileInfoObj.Name, DebugLog.IndentType.None);
                    }
                    break;
                }
                catch
                {

                }

                Boolean delayStatus1 = this.YieldedDelay(100);
                if (delayStatus1 == false)
                {
                    break;
                }

                iterations++;
            }
            while (iterations < 30);
        }

        /// <summary>
        /// Sleeps in 10 ms steps so a cancel is seen within one step: 100 gives ten steps, and
        /// values below 10 give none. On cancel it clears _isDownloading and returns false, which
        /// each caller treats as a signal to stop waiting.
        /// </summary>
        private bool YieldedDelay(int milliSecondsTimeout)
        {
            for (var i = 1; i <= milliSecondsTimeout / 10; i++)
            {
                System.Threading.Thread.Sleep(10);

                if (this._downloadStatus == DownloadStatusType.Cancelled)
                {
                    this._isDownloading = false;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Stops only the timer and the WebClient; the job and the shared copy manager are not
        /// released here.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Start dispose", DebugLog.IndentType.None);
            }
            if (_jobTimer != null)
            {
                this.TimerSync = true;
                _jobTimer.Stop();
                _jobTimer.Dispose();
                _jobTimer = null;
            }

            if (_webclient != null)
            {
                _webclient.Dispose();
                _webclient = null;
            }
        }

        /// <summary>
        /// Releases the copy manager shared by all instances; a later start creates a new one.
        /// </summary>
        public static void CloseBITS()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Start CloseBITS", DebugLog.IndentType.None);
            }
            if (_bcm != null)
            {
                try
                {
                    Marshal.ReleaseComObject(_bcm);
                }
                catch
                {
                }
                _bcm = null;
            }
        }
        #endregion
    }
}
