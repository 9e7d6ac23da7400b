/*
 * Downloads message cab archives for a set of message GUIDs and unpacks them into the solution
 * folder, keeping a JSON record of which messages are already downloaded. Run loads that record
 * and has GetDownloadList pick the entries that still need a cab, with common resources first. It
 * then downloads each one on a long-running sub-task with a 60-second wait, and finally writes the
 * updated statuses back. The list of active downloaders is shared with Cancel and Dispose under
 * one static lock, so either can stop downloads in flight. Progress and completion go out through
 * the two events, and a cancelled run reports completion from Cancel rather than from Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SupportFramework.Common.Utilities;

namespace IXVEVO.SUDFClient.Task
{
    internal class DownloadSUDFMessageCabTask : ITask, IDisposable
    {
        /// <summary>
        /// Guards _currentDownloaderCache between Run and Cancel or Dispose.
        /// </summary>
        static object _objLock = new object();
        /// <summary>
        /// Set only by Cancel; Run reads it before each item, so cancelling stops the loop between
        /// downloads, while a download already in flight is stopped through the downloader cache.
        /// </summary>
        private bool _isCancelled = false;
        /// <summary>
        /// Downloaders currently in flight. Run adds each one before starting it and removes it
        /// after the wait, so Cancel and Dispose only touch live downloads. Every change to it
        /// happens inside the lock.
        /// </summary>
        private List<WebDownloader> _currentDownloaderCache;
        private bool _isRunning = false;

        #region ITask interface methods
        /// <summary>
        /// Cancel message cab download task
        /// </summary>
        public void Cancel()
        {
            // Cancel does nothing unless Run is in progress, and a repeated call returns early, so
            // RunCompleted is raised only once from here.
            if (_isRunning)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Message]Cancel SUDF message cab download task.");
                }

                if (_isCancelled)
                {
                    return;
                }

                _isCancelled = true;

                // Each cached downloader is cancelled and disposed under the lock, so Run cannot
                // add or remove entries while this loop iterates.
                if (_currentDownloaderCache!=null)
                {
                    lock (_objLock)
                    {
                        foreach (WebDownloader downloader in _currentDownloaderCache)
                        {
                            downloader.CancelDownload();
                            downloader.Dispose();
                        }
                    }
                }

                // Completion is raised here with no error and cancelled set to true; Run then sees
                // _isCancelled and skips raising its own RunCompleted.
                ScanCompletedEventArgs Event = new ScanCompletedEventArgs(null, _isCancelled);
                if (this.RunCompleted != null)
                {
                    this.RunCompleted(this, Event);
                }
            }
        }

        /// <summary>
        /// Run message cab download task
        /// </summary>
        /// <param name="scanParams">Scan params</param>
        public void Run(IParams scanParams)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("**********Download SUDF message cab task starts to run.**********");
            }

            // A fresh cache is created for each run, and it is assigned before _isRunning, so a
            // Cancel that sees the task running finds a non-null list.
            _currentDownloaderCache = new List<WebDownloader>();
            _isRunning = true;
            Exception error = null;

            ReportProgressChanged("Start download SUDF message cab files.", 0);

            // Any other params type leaves this null, so the body is skipped and the run completes
            // with no error after reporting 0 and 100 percent.
            DownloadMessageCabParams currentScanParams = scanParams as DownloadMessageCabParams;

            try
            {
                if (currentScanParams != null)
                {
                    List<string> messageGUIDs = currentScanParams.GUIDList;
                    FileLoadResult result = FileLoadResult.Successful;
                    // The saved record feeds both the download list and the final save.
                    // GetDownloadList adds these same objects, so status changes made during the
                    // downloads show up in this list.
                    List<SUDFMessageDownloadResource> previousMessageData = FileHelper.LoadJsonFile<List<SUDFMessageDownloadResource>>(Path.Combine(SharedCommon.ProgramDataDeviceDirectory , "DownloadedResource.json"), ref result);

                    List<SUDFMessageDownloadResource> downloadList = GetDownloadList(messageGUIDs, previousMessageData);

                    #region Bug 64195 - [SUDF][Win8.1][CDR]Scan and download Message will get no update even HPSA have SUDF updates/message available.
                    int messageCount = downloadList.Count;
                    int currentMessageIndex = 1;
                    string tempMessageZipFilePath = SharedCommon.SUDFDirectory; //Bug 68991- [SUDF][3.2][CDR]One core file path been changed
                    // Each run downloads into its own GUID-named folder under the SUDF directory,
                    // so runs do not share temp files; the folder is deleted after the loop.
                    string tempMessageZipFolder = Path.Combine(tempMessageZipFilePath, Guid.NewGuid().ToString()); //BUg 71209 - [NA][SUDF][SW51316][Security]Multi-conflict in temp folder for SUDF client.

                    if (!Directory.Exists(tempMessageZipFolder))
                    {
                        Directory.CreateDirectory(tempMessageZipFolder);
                    }
                    #endregion

                    foreach (SUDFMessageDownloadResource downloadItem in downloadList)
                    {
                        // Cancellation is checked only between items.
                        if (_isCancelled)
                        {
                            break;
                        }

                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Message]Start download message cab: " + downloadItem.Title);
                        }

                        // The cab URL is built from the message GUID; for example, GUID abc gives
                        // messages/abc/Message.cab, appended to the text of the resources server
                        // URI.
                        string messageRelativePath = string.Format("messages/{0}/Message.cab", downloadItem.Guid);

                        // Stripping a leading slash keeps the relative path from doubling the
                        // separator after the base URI text.
                        if (messageRelativePath.StartsWith("/"))
                        {
                            messageRelativePath = messageRelativePath.Substring(1);
                        }

                        string messageDownloadPath = new Uri(SharedCommon.ResourcesServerURL) + messageRelativePath;
                        string tempMessageZipFile = Path.Combine(tempMessageZipFolder, downloadItem.Guid + ".cab");

                        tempMessageZipFile = FileHelper.GetDownloadFileName(tempMessageZipFile); //Bug 70578 - [SUDF][SW49648][Workaround]Duplicate file name in SUDF client download message

                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Message]Start download URL: " + messageDownloadPath);
                        }

                        // The downloader is registered in the cache before the sub-task starts, so
                        // Cancel or Dispose can reach it while it runs.
                        WebDownloader downloader = new WebDownloader(messageDownloadPath, tempMessageZipFile, 10, 600);
                        lock (_objLock)
                        {
                            _currentDownloaderCache.Add(downloader);
                        }
                        // The download and the uncompress run on a long-running sub-task that gets
                        // the downloader as its state. The closure writes error and
                        // downloadItem.MessageFileStatus, which Run reads after the wait.
                        System.Threading.Tasks.Task subTask = System.Threading.Tasks.Task.Factory.StartNew((downloaderObj) =>
                        {
                            WebDownloader currentDownloader = downloaderObj as WebDownloader;
                            bool isSuccess = false;
                            DownloadStatusType status = currentDownloader.DownloadFileSync();

                            if (currentDownloader != null)
                            {
                                currentDownloader.Dispose();
                                currentDownloader = null;
                            }

                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Message]End download: " + status.ToString());
                            }

                            #region re-create slot
                            FileLoadResult uncompressResult = FileLoadResult.Successful;

                            // Only a Downloaded status leads to uncompressing into the solution
                            // folder, and only a successful uncompress marks the item Downloaded.
                            // A signature error is recorded as WrongSignature so the counters
                            // below can tell it apart.
                            if (status == DownloadStatusType.Downloaded)
                            {
                                isSuccess = FileHelper.Uncompress(tempMessageZipFile, SharedCommon.HPSASolutionFolder, out uncompressResult);

                                if (isSuccess)
                                {
                                    downloadItem.MessageFileStatus = MessageFileStatusType.Downloaded;
                                }
                            }
                            else if (status == DownloadStatusType.SignatureError)
                            {
                                uncompressResult = FileLoadResult.WrongSignature;
                            }
                            #endregion

                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Message]Download and uncompress result: " + isSuccess.ToString());
                            }

                            if (!isSuccess)
                            {
                                #region counter analytics
                                // Analytics codes: M_11 is added when the status's enum value is
                                // below InProgress, and M_13 or M_12 is added according to the
                                // uncompress result.
                                if (status < DownloadStatusType.InProgress)
                                {
                                    Session.Instance.Error.Add("M_11");
                                }

                                if (uncompressResult == FileLoadResult.WrongSignature)
                                {
                                    Session.Instance.Error.Add("M_13");
                                }

                                if (uncompressResult == FileLoadResult.ExtractFailed)
                                {
                                    Session.Instance.Error.Add("M_12");
                                }
                                #endregion

                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("[Error]Download and uncompress error： " + downloadItem.Title);
                                }

                                // A failed item sets the run's error and a later success does not
                                // clear it, so a completion raised by Run carries an error if any
                                // cab failed.
                                error = new Exception("[Message]Download and uncompress error");

                            }

                        }, downloader, TaskCreationOptions.LongRunning);

                        try
                        {
                            // Wait returns true when the sub-task finished within 60000 ms. On
                            // false the download is cancelled and disposed, and the loop moves on
                            // without waiting further.
                            bool timeOut = subTask.Wait(60000);

                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Message]Download and decompress cab timeout= " + (!timeOut).ToString());
                            }

                            if (!timeOut)
                            {
                                downloader.CancelDownload();
                                downloader.Dispose();
                            }
                        }
                        catch (AggregateException ae)
                        {
                            // Handle returns true for every inner exception, so all of them count
                            // as handled: a failing sub-task is only logged and the loop continues
                            // with the next item.
                            ae.Handle(x =>
                                {
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("[Message]Exception when run download message cab task: " + ae.Message);
                                    }

                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("[Message]" + ae.StackTrace);
                                    }

                                    return true;
                                });
                        }

                        // Removing the downloader after the wait keeps the cache limited to the
                        // item in flight.
                        lock (_objLock)
                        {
                            _currentDownloaderCache.Remove(downloader);
                        }

                        // The percentage uses integer arithmetic over the list size; with 3 items
                        // it reports 33, 66 and 100. An empty list never enters the loop, so
                        // messageCount is never zero here.
                        ReportProgressChanged("Download message cab " + downloadItem.Title, currentMessageIndex * 100 / messageCount);

                        currentMessageIndex++;
                        #region Bug 66304 - [SUDF][Private Repo][3.2.6] opt-ipid create error resources in client
                        // Common resources are sorted to the front, so a common item that is still
                        // NotSet after its attempt stops the loop before the remaining items.
                        if (SharedCommon.IsCommonResource(downloadItem) && downloadItem.MessageFileStatus == MessageFileStatusType.NotSet)
                        {
                            break;
                        }
                        #endregion
                    }

                    // A failure to delete the temp folder is ignored, so it cannot turn a finished
                    // run into an error.
                    try
                    {
                        Directory.Delete(tempMessageZipFolder, true);
                    }
                    catch { }

                    // Copies the Downloaded status back by GUID before saving the whole record;
                    // items that were not downloaded keep their previous status.
                    foreach (SUDFMessageDownloadResource previousItem in previousMessageData)
                    {
                        foreach (var downloadItem in downloadList)
                        {
                            if (downloadItem.Guid == previousItem.Guid && downloadItem.MessageFileStatus == MessageFileStatusType.Downloaded)
                            {
                                previousItem.MessageFileStatus = MessageFileStatusType.Downloaded;
                            }
                        }
                    }

                    // Overwrites DownloadedResource.json with the full record, so the next run's
                    // GetDownloadList skips messages now marked Downloaded.
                    FileHelper.SaveFile(SerializeUtil.Serialize(previousMessageData), SharedCommon.ProgramDataDeviceDirectory, "DownloadedResource.json");
                }
            }
            catch (Exception ex)
            {
                // Any exception outside the per-item handling is added as an M_17 code with its
                // message and becomes the run's error, replacing one set by a failed item.
                Report.Session.Instance.Error.Add(string.Format("M_17:{0}",ex.Message));

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Exception]Download SUDF messages cab failed: " + ex.ToString());
                }

                error = new Exception("Download SUDF messages cab failed.", ex);
            }

            // 100 percent is reported even after a cancel or a failure.
            ReportProgressChanged("End download SUDF message cab files.", 100);

            _isRunning = false;

            // When cancelled, Cancel has already raised RunCompleted, so it is not raised a second
            // time.
            if (!_isCancelled)
            {
                ScanCompletedEventArgs Event = new ScanCompletedEventArgs(error, _isCancelled);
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
        /// Filter message download list by GUID list, common resources or forced download (common resource items are moved to the front).
        /// </summary>
        /// <param name="messageGUIDs">Message GUID list</param>
        /// <param name="previousMessageData">Previously saved message data</param>
        /// <returns>Download list</returns>
        private List<SUDFMessageDownloadResource> GetDownloadList(List<string> messageGUIDs, List<SUDFMessageDownloadResource> previousMessageData)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Message]Get download list");
            }

            List<SUDFMessageDownloadResource> downloadList = new List<SUDFMessageDownloadResource>();

            foreach (SUDFMessageDownloadResource previousMessageItem in previousMessageData)
            {
                // An entry qualifies when it is requested by GUID, is a common resource or
                // downloads are forced, and also its status is Required or NotSet. For example, a
                // requested entry that is already Downloaded is left out even when forced.
                if ((messageGUIDs.Contains(previousMessageItem.Guid) || SharedCommon.IsCommonResource(previousMessageItem) || SharedCommon.ForceDownloadMessageCab) && (previousMessageItem.MessageFileStatus == MessageFileStatusType.Required || previousMessageItem.MessageFileStatus == MessageFileStatusType.NotSet))
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Message]Add to download list: " + previousMessageItem.Guid + " " + previousMessageItem.Title);
                    }

                    downloadList.Add(previousMessageItem);
                }
            }

            #region Move common message cab to front
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Message]Sort messages list. Move common message cab to the front.");
            }

            // The comparison puts common resources before the rest and treats two of the same kind
            // as equal. List.Sort is not stable, so order within each group may change.
            downloadList.Sort((SUDFMessageDownloadResource x, SUDFMessageDownloadResource y) => {
                bool isCommonX = SharedCommon.IsCommonResource(x);
                bool isCommonY = SharedCommon.IsCommonResource(y);

                if (isCommonX && !isCommonY)
                {
                    return -1;
                }
                else if ((isCommonX && isCommonY) || (!isCommonX && !isCommonY))
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            });
            #endregion

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Message]Download list count is " + downloadList.Count);
            }

            return downloadList;
        }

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

        /// <summary>
        /// Dispose multi-downloaders and task objects
        /// </summary>
        public void Dispose()
        {
            // Cancels and disposes any downloaders still registered; it neither sets _isCancelled
            // nor raises events.
            if (_currentDownloaderCache != null)
            {
                lock (_objLock)
                {
                    foreach (WebDownloader downloader in _currentDownloaderCache)
                    {
                        downloader.CancelDownload();
                        downloader.Dispose();
                    }
                }
            }
        }
    }
}
