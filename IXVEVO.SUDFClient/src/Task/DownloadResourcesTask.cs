/*
 * Brings the locally installed message resource packages in line with the message metadata file.
 * GetDownloadList compares MessagesMeta.json with the record of packages installed before, and Run
 * downloads each new or outdated .cab one at a time, extracts it into the SUDF directory and
 * rewrites DownloadedResource.json with what is now installed. Each download runs on its own task
 * while Run waits for it. The downloader in flight is kept in a list guarded by a static lock, so
 * Cancel and Dispose can stop it from another thread. Progress and completion go out through
 * RunProgressChanged and RunCompleted, and failures are recorded as codes in
 * Session.Instance.Error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SupportFramework.Common.Utilities;

namespace IXVEVO.SUDFClient.Task
{
    internal class DownloadResourcesTask : ITask, IDisposable
    {
        /// <summary>
        /// Set for the duration of Run, and cleared before the completion events are raised; Cancel
        /// does nothing unless it is true.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Set by Cancel; Run checks it before each download and, unless a common-resource failure
        /// also occurred, skips its own RunCompleted because Cancel already raised one.
        /// </summary>
        private bool _isCancelled;
        /// <summary>
        /// Set from the download task when a common resource fails; it makes Run raise RunCompleted
        /// with StopRunning set, even after a cancel.
        /// </summary>
        private bool _stopRunning;
        /// <summary>
        /// Downloaders currently in flight, so Cancel and Dispose can abort them; Run replaces it
        /// with a new list at each start and changes it only under _objLock.
        /// </summary>
        private List<WebDownloader> _currentDownloaderCache;

        /// <summary>
        /// Cancel the work thread
        /// </summary>
        public void Cancel()
        {
            // Only a running task can be cancelled; the second check below makes repeated calls
            // return after logging, without cancelling or raising RunCompleted again.
            if (_isRunning)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("[Message]Cancel SUDF message resource download task.");
                if (_isCancelled)
                    return;
                _isCancelled = true;
                // Locked against Run removing a downloader from the cache meanwhile.
                if (_currentDownloaderCache != null)
                    lock (_objLock)
                        foreach (var item in _currentDownloaderCache)
                        {
                            // Each cached downloader is cancelled and disposed here; Run later
                            // removes it from the cache under the same lock.
                            item.CancelDownload();
                            item.Dispose();
                        }
                // RunCompleted is raised with no error and the cancel flag set; Run then raises
                // its own completion only if _stopRunning is also set.
                ScanCompletedEventArgs args = new ScanCompletedEventArgs(null, _isCancelled);
                if (RunCompleted != null)
                    RunCompleted(this, args);
            }
        }

        /// <summary>
        /// Downloads and uncompresses the SUDF message resources
        /// </summary>
        /// <param name="param">Defined Parameter</param>
        public void Run(IParams param)
        {
            if(DebugLog.IsDebug)
                DebugLog.LogDebugMessage("**********Download SUDF resources task starts to run.**********");
            // A fresh cache for each run; Cancel only reads it while _isRunning is true.
            _currentDownloaderCache = new List<WebDownloader>();
            _isRunning = true;
            Exception error = null;
            ReportProgressChanged("Start download SUDF resources files.", 0);
            // Stays null until GetDownloadList returns; the catch block uses this to tell whether
            // a partial DownloadedResource.json can be written.
            List<SUDFMessageDownloadResource> noNeedDownloadList = null;
            // Filled by the download tasks, and only with packages whose extraction succeeded;
            // every access is locked on the list itself.
            List<SUDFMessageDownloadResource> downloadedList = new List<SUDFMessageDownloadResource>();
            try
            {
                
                FileLoadResult loadResult = FileLoadResult.Successful;
                // The same loadResult is passed by reference to both loads, but its value is not
                // checked afterwards.
                GetMessagesResponse messageData = FileHelper.LoadJsonFile<GetMessagesResponse>(Path.Combine(SharedCommon.ProgramDataDeviceDirectory, "MessagesMeta.json"), ref loadResult);
                object lastRunObject = RegistryHelper.GetLMSoftwareKeyValue("MellaDor\\HPActiveSupport\\HPHC", "LastRun");
                // A missing or empty LastRun registry value forces an empty previous list, so
                // GetDownloadList treats every message as new and all of them are downloaded,
                // whatever DownloadedResource.json holds.
                List<SUDFMessageDownloadResource> previousMessageData = lastRunObject == null || (lastRunObject != null && string.IsNullOrEmpty(lastRunObject.ToString())) ? new List<SUDFMessageDownloadResource>() : FileHelper.LoadJsonFile<List<SUDFMessageDownloadResource>>(Path.Combine(SharedCommon.ProgramDataDeviceDirectory, "DownloadedResource.json"), ref loadResult);
  
                //Check if any file need to be downloaded.
                List<SUDFMessageDownloadResource> downloadList = GetDownloadList(previousMessageData, messageData, out noNeedDownloadList);
                int downloadFileCount = downloadList.Count;
                // Starts at 1 so the report after the last item reaches 100: with 3 files the
                // reports are 1*100/3 = 33, then 66, then 100.
                int downloadIndex = 1;
                List<SUDFMessageDownloadResource> localData = new List<SUDFMessageDownloadResource>();
                if (downloadList != null && downloadFileCount > 0)
                {
                    // The SUDF directory is both the parent of the temporary download folder and
                    // the extraction target.
                    if (!Directory.Exists(SharedCommon.SUDFDirectory))
                        Directory.CreateDirectory(SharedCommon.SUDFDirectory);

                    // Each run downloads into a uniquely named subfolder that is deleted after the
                    // loop, so the .cab files do not stay beside the extracted content.
                    string tempDirectoryPath = Path.Combine(SharedCommon.SUDFDirectory, Guid.NewGuid().ToString());
                    if (!Directory.Exists(tempDirectoryPath))
                        Directory.CreateDirectory(tempDirectoryPath);
                    foreach (var downloadItem in downloadList)
                    {
                        // Checked only between items; a cancel during a download goes through the
                        // cached downloader instead.
                        if (_isCancelled)
                            break;
                        // Set by the task when a common resource fails, and read after the wait to
                        // stop the loop.
                        bool isCommonFailed = false;
                        string detectionUrl = string.Format("messages/{0}/Detections.cab", downloadItem.Guid);
                        if (detectionUrl.StartsWith("/"))
                            detectionUrl = detectionUrl.Substring(1);
                        // The relative path is appended to the string form of the base URI as it
                        // stands, with no separator added.
                        string downloadURL = new Uri(SharedCommon.ResourcesServerURL) + detectionUrl;
                        string localFilePath = Path.Combine(tempDirectoryPath, downloadItem.Guid+".cab");
                        localFilePath = FileHelper.GetDownloadFileName(localFilePath);

                        if(DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Message]Start download URL: " + downloadURL);

                        WebDownloader downloader = new WebDownloader(downloadURL, localFilePath, 10, 600);
                        // Added before the task starts so Cancel can reach the downloader while it
                        // runs.
                        lock (_objLock)
                            _currentDownloaderCache.Add(downloader);

                        // Download and extraction run on a separate long-running task that gets
                        // the downloader as its state, so the loop can bound the wait and cancel
                        // on timeout.
                        System.Threading.Tasks.Task task = System.Threading.Tasks.Task.Factory.StartNew(downloaderObj =>
                        {
                            WebDownloader download = downloaderObj as WebDownloader;
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("[Message]Start download message: " + downloadItem.Title);
                            bool decompressSucceed = false;
                            // Blocks this task until the download ends; the downloader is disposed
                            // right after, before extraction starts.
                            DownloadStatusType statusType = download.DownloadFileSync();
                            if (download != null)
                            {
                                download.Dispose();
                                download = null;
                            }
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("[Message]End download: " + statusType);


                            FileLoadResult loadFileResult = FileLoadResult.Successful;
                            // Only a completed download is extracted; a signature error is mapped
                            // to WrongSignature, so the code branches below handle download and
                            // extraction failures alike.
                            if (statusType == DownloadStatusType.Downloaded)
                            {
                                decompressSucceed = FileHelper.Uncompress(localFilePath, SharedCommon.SUDFDirectory, out loadFileResult);
                                // downloadedList is shared with the waiting thread, so it is locked; a
                                // package is only recorded as installed once extraction succeeded.
                                if (decompressSucceed)
                                    lock (downloadedList)
                                        downloadedList.Add(downloadItem);
                            }
                            else if (statusType == DownloadStatusType.SignatureError)
                            {
                                loadFileResult = FileLoadResult.WrongSignature;
                            }

                            if(DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("[Message]Download and uncompress result: " + decompressSucceed.ToString());

                            // Reached for any download status other than Downloaded, and for a
                            // download whose extraction failed.
                            if (!decompressSucceed)
                            {                             
                                //When common download failed stop all.
                                if (SharedCommon.IsCommonResource(downloadItem))
                                {
                                    if(DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("[Message]Common message download fail, stop download others. ");
                                    _stopRunning = true;    //if download stop by 3000 chanel, don't append error.

                                    // With no DownloadedResource.json yet, nothing has been
                                    // installed before, so the failure also becomes the error
                                    // passed to RunCompleted.
                                    if (!File.Exists(Path.Combine(SharedCommon.ProgramDataDeviceDirectory, "DownloadedResource.json")))
                                    {
                                        //The first time download failed.
                                        Session.Instance.Error.Add("M_15");
                                        error = new Exception("Download SUDF messages common resource failed.");
                                    }
                                    else if (statusType < DownloadStatusType.Failed)//_stopRunning, check reason
                                    {
                                        Session.Instance.Error.Add("M_3");//Download stop by Inactivety timeout
                                    }

                                    if (loadFileResult == FileLoadResult.WrongSignature)
                                        Session.Instance.Error.Add("M_5"); //Not Verify Signature success
                                    if (loadFileResult == FileLoadResult.ExtractFailed)
                                        Session.Instance.Error.Add("M_4");//UnCompress failed.

                                    // The return leaves only the task; this flag makes the loop
                                    // break once the wait is over.
                                    isCommonFailed = true;
                                    return;
                                }
                                else
                                {
                                    // A failed non-common message records its codes, but the loop
                                    // goes on with the next message.
                                    if (statusType < DownloadStatusType.Failed)
                                        Session.Instance.Error.Add("M_2");//Stop download by Inactivety timeout

                                    if (loadFileResult == FileLoadResult.WrongSignature)
                                        Session.Instance.Error.Add("M_7"); //Not Verify Signature success
                                    if (loadFileResult == FileLoadResult.ExtractFailed)
                                        Session.Instance.Error.Add("M_6");//UnCompress failed.            
                                }

                                if(DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("[Error]Download and uncompress error： " + downloadItem.Title);
                            }
                        }, downloader, TaskCreationOptions.LongRunning);

                        try
                        {

                            // Wait returns true when the task finishes within 60000 ms (60
                            // seconds), so _isTimeout is false only when the wait ran out.
                            bool _isTimeout = task.Wait(60000);
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("[Message]Download and decompress cab isTimeout= " + (!_isTimeout).ToString());

                            if (!_isTimeout)
                            {
                                // After a timeout the task is not waited on again, so it may still
                                // finish later and add to downloadedList; this is why that list is
                                // read under its lock.
                                downloader.CancelDownload();
                                downloader.Dispose();
                            }
                        }
                        catch (AggregateException aggregateEx)
                        {
                            // An exception thrown inside the task arrives wrapped here; every
                            // inner exception is marked handled, so the failure is only logged and
                            // the loop moves on.
                            aggregateEx.Handle(x =>
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("[Message]Exception when run download resource task: " + aggregateEx.Message);
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("[Message]" + aggregateEx.StackTrace);
                                return true;
                            });
                        }
                        // Removing under the lock keeps the list from changing while Cancel or
                        // Dispose enumerates it.
                        lock (_objLock)
                            _currentDownloaderCache.Remove(downloader);
                        // The break comes before the progress report, so no progress is sent for
                        // the failed common item; the final 100 is reported after the try block.
                        if (isCommonFailed)
                            break;

                        ReportProgressChanged("Download resource" + downloadItem.Title, downloadIndex * 100 / downloadFileCount);
                        downloadIndex++;
                    }
                    //Delete temp directory.
                    try
                    {
                        // Any failure deleting the folder is ignored, so the record below is still
                        // written.
                        Directory.Delete(tempDirectoryPath, true);
                    }
                    catch { };

                    // The record holds only newly extracted packages plus unchanged ones. Failed,
                    // skipped or cancelled packages are left out, so the next GetDownloadList does
                    // not find them and queues them again. Previous entries no longer in the
                    // metadata are dropped as well.
                    lock (downloadedList)
                        localData.AddRange(downloadedList);
                    localData.AddRange(noNeedDownloadList);
                }
                else
                {
                    //Nothing to download. save the same list into DownloadedResource
                    localData.AddRange(noNeedDownloadList);
                }

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("[Message]Save DownloadedResource： " + downloadedList.Count);

                // Overwrites the record; with no metadata messages it becomes an empty list.
                FileHelper.SaveFile(SerializeUtil.Serialize(localData), SharedCommon.ProgramDataDeviceDirectory, "DownloadedResource.json");
            }
            catch (Exception ex)
            {
                // The exception message is appended to the error code after a colon.
                Session.Instance.Error.Add(String.Format("M_17:{0}", ex.Message));
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Download SUDF messages resource failed: " + ex.ToString());
                error = new Exception("Download SUDF messages resource failed.", ex);
                // Non-null only if GetDownloadList returned, so a partial record can be built from
                // whatever was extracted before the exception.
                if (noNeedDownloadList != null)
                {
                    List<SUDFMessageDownloadResource> localData = new List<SUDFMessageDownloadResource>();
                    lock (downloadedList)
                        localData.AddRange(downloadedList);
                    localData.AddRange(noNeedDownloadList);
                    FileHelper.SaveFile(SerializeUtil.Serialize(localData), SharedCommon.ProgramDataDeviceDirectory, "DownloadedResource.json");
                }
            }
            // Reported even after a cancel or a failure.
            ReportProgressChanged("End download SUDF resources files.", 100);

            // Cleared before the completion events, so a Cancel made from a handler does nothing.
            _isRunning = false;

            // After a common-resource failure RunCompleted is always raised here with StopRunning
            // set, even if Cancel already raised it; otherwise it is raised only when the run was
            // not cancelled.
            if (_stopRunning)
            {
                ScanCompletedEventArgs args = new ScanCompletedEventArgs(error, _isCancelled);
                args.StopRunning = true;
                if (RunCompleted != null)
                    RunCompleted(this, args);
            }
            else
            {            
                if (!_isCancelled)
                {
                    ScanCompletedEventArgs args = new ScanCompletedEventArgs(error, _isCancelled);
                    if (RunCompleted != null)
                        RunCompleted(this, args);
                }
            }

        }

        /// <summary>
        /// check previous and latest messages to find messages that no need re-download.
        /// </summary>
        /// <param name="previousMessageData"></param>
        /// <param name="messageData"></param>
        /// <param name="noNeedDownloadList"></param>
        /// <returns></returns>
        private List<SUDFMessageDownloadResource> GetDownloadList(List<SUDFMessageDownloadResource> previousMessageData, GetMessagesResponse messageData, out List<SUDFMessageDownloadResource> noNeedDownloadList)
        {
            if(DebugLog.IsDebug)
                DebugLog.LogDebugMessage("[Message]Start create download list.");
            List<SUDFMessageDownloadResource> downloadMessageList = new List<SUDFMessageDownloadResource>();
            noNeedDownloadList = new List<SUDFMessageDownloadResource>();
            // With no metadata or no messages, both lists stay empty and nothing is downloaded.
            if (messageData != null && messageData.Messages != null && messageData.Messages.Count > 0)
            {
                List<SUDFMessage> list = messageData.Messages;
                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("[Message]Sort messages list. Move common message to the front.");
                // Sorts the metadata list in place so common resources come first. List.Sort is
                // unstable, so the order among the other messages may change. For example [A, C,
                // B] with only C common gives C first, then A and B in either order.
                list.Sort((x, y) => 
                {
                    var isSub1 = SharedCommon.IsCommonResource(x);
                    var isSub2 = SharedCommon.IsCommonResource(y);
                    if (isSub1 && !isSub2)
                    {
                        return -1;
                    }
                    else if ((isSub1 && isSub2) || (!isSub1 && !isSub2))
                    {
                        return 0;
                    }
                    else {
                        return 1;
                    }
                });

                //First time run or Remove on registy
                if (previousMessageData == null || previousMessageData.Count == 0)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("[Message]There is no content in DownloadedResource, download all in MessagesMeta.");
                    // With no usable record of earlier downloads, every message is queued.
                    downloadMessageList = list.ConvertAll(o => new SUDFMessageDownloadResource(o));
                }
                else
                {
                    // A copy is searched and shrunk, leaving previousMessageData untouched; each
                    // previous entry can match only one current message, so a Guid repeated in the
                    // metadata is queued the second time.
                    List<SUDFMessageDownloadResource> temp = previousMessageData.ToList();
                    if(DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("[Message]Start compare version.");
                    foreach (var currentMessage in list)
                    {
                        if(DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Message]Compare messge: " + currentMessage.Title);
                        SUDFMessageDownloadResource currentDownloadResource = new SUDFMessageDownloadResource(currentMessage);
                        // Guids are matched ignoring case.
                        SUDFMessageDownloadResource foundPreviousResource = temp.Find(o => o.Guid.Equals(currentMessage.Guid,StringComparison.InvariantCultureIgnoreCase));
                        if (foundPreviousResource != null)
                        {
                            // The previous status is carried over, then reset below if the message
                            // must be fetched again.
                            currentDownloadResource.MessageFileStatus = foundPreviousResource.MessageFileStatus;
                            if(DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("[Message]Found the message in DownloadedResource");
                            string detectionExePath = Path.Combine(SharedCommon.SUDFDirectory, currentMessage.DetectExe);

                            // A message is fetched again when the metadata version is higher or,
                            // for non-common messages only, when the detection executable fails
                            // signature verification. For example, a previous version of 3 and a
                            // current version of 4 downloads; equal versions with a valid
                            // signature keep the message.
                            if ((currentMessage.Version > foundPreviousResource.Version) || (!SharedCommon.IsCommonResource(currentMessage) && !FileHelper.VerifySignature(detectionExePath)))
                            {
                                if(DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("[Message]MessageMeta version=" + currentMessage.Version);
                                if(DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("[Message]DownloadedResource version=" + foundPreviousResource.Version);
                                if(DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("[Message]Version in messagsMeta is higher or detection exe doesn't exist, add to download list.");
                                //When verify failed then we need download again, set Required again.
                                if (currentDownloadResource.MessageFileStatus == MessageFileStatusType.Downloaded)
                                    currentDownloadResource.MessageFileStatus = MessageFileStatusType.Required;
                                downloadMessageList.Add(currentDownloadResource);
                            }
                            else
                            {
                                if(DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("[Message]Add to no need download list.");
                                noNeedDownloadList.Add(currentDownloadResource);
                            }
                            // Removing the match keeps it from being matched again by a later
                            // message with the same Guid.
                            temp.Remove(foundPreviousResource);
                        }
                        else
                        {
                            if(DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("[Message]Can't found the message in DownloadedResource, add to download list.");
                            // A message absent from the previous record is new and is always
                            // downloaded.
                            downloadMessageList.Add(currentDownloadResource);
                        }

                    }
                }
            }

            // Keeps the sorted order, so common resources are still at the front of the returned
            // list.
            return downloadMessageList;
        }

        /// <summary>
        /// Use for update progress bar
        /// </summary>
        /// <param name="details"></param>
        /// <param name="progressPercentage"></param>
        private void ReportProgressChanged(String details, int progressPercentage)
        {
            // Raised on the calling thread, which is always Run's thread; with no subscribers
            // nothing happens.
            ScanProgressChangedEventArgs args = new ScanProgressChangedEventArgs(details, progressPercentage);
            if (RunProgressChanged != null)
                RunProgressChanged(this, args);
        }

        /// <summary>
        /// Cancels and disposes any downloader still cached; the list itself and the run flags are
        /// left unchanged.
        /// </summary>
        public void Dispose()
        {
            if (_currentDownloaderCache != null)
                lock (_objLock)
                    foreach (var item in _currentDownloaderCache)
                    {
                        item.CancelDownload();
                        item.Dispose();
                    }
        }

        public event EventHandler<ScanCompletedEventArgs> RunCompleted;
        public event EventHandler<ScanProgressChangedEventArgs> RunProgressChanged;
        /// <summary>
        /// Static, so one lock is shared by every instance of this task.
        /// </summary>
        private static object _objLock = new object();
 
    }
}
