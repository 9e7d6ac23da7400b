/*
 * Decides whether the SSF component cabs listed in the server's SELRERIX_Modules.xml must be
 * fetched, then downloads, extracts and post-processes them, and records the installed versions in
 * a local copy of that XML. The expected order is IsUpdateNeeded, Download, Install, then Close.
 * IsUpdateNeeded loads the server XML and runs Download in check-only mode. Download fills
 * postTasks with each fetched cab, and Install drains postTasks through InstallAll. serverXmlDoc,
 * localXmlDoc and postTasks are the state these steps hand to each other; localXmlDoc changes in
 * memory during Download but reaches disk only through a successful Install. An instance works
 * either in self-update mode, touching only the updater's own resources, or in normal mode,
 * touching all the others.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace VelriFen
{
    /// <summary>
    /// SSF and SSF Updater specific logic.
    /// </summary>
    class SSFUpdater : UpdateBase
    {
        /// <summary>
        /// Filled by Download(false) with one entry per fetched cab and consumed in order by
        /// InstallAll; every Download pass clears it first, including a check-only pass, so Install
        /// must follow the real download.
        /// </summary>
        List<PostDownloadItem> postTasks = new List<PostDownloadItem>();
        /// <summary>
        /// Parsed server resource list, set by IsUpdateNeeded and reset to null when that fails, in
        /// which case Download returns ConfigFileError.
        /// </summary>
        XmlDocument serverXmlDoc;
        /// <summary>
        /// Fixed in the constructor; selects which of the two disjoint resource sets Download
        /// considers.
        /// </summary>
        bool selfUpdate;
        /// <summary>
        /// In-memory local resource list; Download replaces its Resource entries with the server's
        /// entries as cabs are fetched, and Install writes it back to SELRERIX_Modules.xml.
        /// </summary>
        XmlDocument localXmlDoc;

        /// <summary>
        /// serVersion represents the ssf component's version on the server.
        /// </summary>
        internal string serVersion;

        /// <summary>
        /// Static, so it is shared by every instance. Download resets it to false, then sets it
        /// when a normal-mode resource is wanted but its Depends check fails, marking that resource
        /// for another look on a later pass.
        /// </summary>
        static internal bool RecheckSSF { get; set; }

        /// <summary>
        /// Sets the server config name and base URL, then loads the local resource list that
        /// Download compares versions against.
        /// </summary>
        internal SSFUpdater(bool isSelfUpdate)
        {
            selfUpdate = isSelfUpdate;
            _serverConfigFile = "SELRERIX_Modules.xml";

            // IsHPSA7 picks the base URL that every cab download URL is built on.
            if (UpgradeUtils.IsHPSA7)
            {
                ServerLocation = UpdaterConfig.UpdaterBaseURL_7;
            }
            else
            {
                ServerLocation = UpdaterConfig.UpdaterBaseURL;
            }

            _rootFolder = SharedCommon.UpdaterPath;

            // normal understanding of localXmlDoc is that it represents the local components
            string localXmlFile = _rootFolder + "SELRERIX_Modules.xml";
            localXmlDoc = new XmlDocument();
            // A null resolver stops the loader from fetching external entities or DTDs referenced
            // in the file.
            localXmlDoc.XmlResolver = null;
            if (File.Exists(localXmlFile))
            {
                // A load failure is only recorded in ErrorText and the debug log; the constructor
                // still completes.
                try { localXmlDoc.Load(localXmlFile); }
                catch (Exception e)
                {
                    SharedCommon.ErrorText = "<SSFUpdater>:" + e.Message;
                    if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                    {
                        IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Exception loading localXmlDoc: " + e.Message);
                    }
                }
            }

            // When the file is missing or did not parse, AddOrUpdateXmlNode is called with the
            // root name SELRERIX_Modules, since Download and Install later work through
            // DocumentElement of this document.
            if (localXmlDoc.DocumentElement == null) // means there is no local xml doc
            {
                SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "SELRERIX_Modules", null, localXmlDoc);
            }
        }

        /// <summary>
        /// Returns true when at least one resource for this mode needs downloading. The check
        /// itself is Download(true), which stops at the first such resource and sets _updateNeeded.
        /// </summary>
        internal override bool IsUpdateNeeded()
        {
            try
            {
                Stream serverStream = LoadServerConfigFile();
                // A null stream yields false without setting serverFail, unlike the exception path
                // below.
                if (serverStream == null)
                {
                    return false;
                }

                // We got a good xml on the server, so load it
                serverXmlDoc = new XmlDocument();
                serverXmlDoc.XmlResolver = null;
                serverXmlDoc.Load(serverStream);

                // for ssf, IsUpdateNeeded is implemented within Download
                Download(true);
                // The mode decides which bit is added to NeededUpdates: SelfUpdate for the updater
                // itself, SSFComponent otherwise.
                if (_updateNeeded)
                {
                    if (selfUpdate)
                    {
                        SharedCommon.NeededUpdates |= UpdateType.SelfUpdate;
                    }
                    else
                    {
                        SharedCommon.NeededUpdates |= UpdateType.SSFComponent;
                    }
                }
                return _updateNeeded;
            }
            catch (Exception e)
            {
                // UpdateJobs reads serverFail to report an unreachable server. Clearing
                // serverXmlDoc makes any later Download return ConfigFileError.
                serverFail = true;
                serverXmlDoc = null;
                Report.ErrorLoadServerConfigXMLFile = true;
                SharedCommon.ErrorText = "<SSFUpdater_IsUpdateNeeded>:" + e.Message;
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("isSSFUpdateNeeded: exception: " + e.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Entry point for a real download; it does nothing unless an earlier check set
        /// _updateNeeded.
        /// </summary>
        internal override StatusCodeEnum Download()
        {
            return Download(false);
        }

        /// <summary>
        /// With CheckOnly true nothing is fetched, and the loop returns at the first resource
        /// needing a download after setting _updateNeeded. With CheckOnly false each needed cab is
        /// fetched, queued in postTasks and mirrored into localXmlDoc. A failed download does not
        /// stop the loop, and the result is the last failure seen, or Success.
        /// </summary>
        internal StatusCodeEnum Download(bool CheckOnly = false)
        {
            // Runs for a check pass, or for a real pass only after the check found work; otherwise
            // Success is returned with nothing done.
            if (!(CheckOnly || _updateNeeded))
            {
                return StatusCodeEnum.Success;
            }

            if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
            {
                IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Download SSFs Begin" + IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.Indent);
            }

            if (serverXmlDoc == null)
            {
                return StatusCodeEnum.ConfigFileError;
            }

            StatusCodeEnum ret = StatusCodeEnum.Success;
            postTasks.Clear();

            // any SharedCommon.AddOrUpdateXmlNode in here needs to be rechecked on the next pass
            RecheckSSF = false;

            try
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("downloadSSFs: looping through server SSFs");
                }

                // Whether the file exists, not the in-memory document, decides if local entries
                // are looked up; when it is absent every resource counts as not yet installed.
                bool hasLocalXml = File.Exists(_rootFolder + "SELRERIX_Modules.xml");
                foreach (XmlNode serverNode in serverXmlDoc.DocumentElement.SelectNodes("Resource"))
                {
                    // Resources that ThrottleDwnload rejects are skipped for this run as if they
                    // were not listed.
                    if (!XMLUtil.ThrottleDwnload(serverNode))
                    {
                        continue;
                    }

                    string curSSFName = serverNode["Name"].InnerText;
                    // Names are compared ignoring case. VelriFen and HPSFUpdater belong to
                    // self-update mode and every other name to normal mode, so the two modes never
                    // handle the same resource.
                    bool isUpdateSelf = string.Compare(curSSFName, "VelriFen", true) == 0 ||
                        string.Compare(curSSFName, "HPSFUpdater", true) == 0;

                    if (selfUpdate && !isUpdateSelf)
                    {
                        continue;
                    }

                    if (!selfUpdate && isUpdateSelf)
                    {
                        continue;
                    }

                    // HPSFReport is also left out when SharedCommon.NotSelfUpdate is set.
                    if (SharedCommon.NotSelfUpdate && string.Compare(curSSFName, "HPSFReport", true) == 0)
                    {
                        continue;
                    }

                    // Check whether OnDemand is true, skip if so
                    XmlNode onDemandNode = serverNode.SelectSingleNode("OnDemand");
                    // OnDemand counts only when the element exists and its text equals True in any
                    // case; any other text is treated as false.
                    bool isOnDemand = (onDemandNode != null) && (string.Compare(onDemandNode.InnerText, "True", true) == 0);

                    bool needDownload = false;
                    // Holds the version of the resource being examined, so after the loop it has
                    // the last one seen.
                    serVersion = serverNode["Version"].InnerText;
                    XmlNode serVerifyCheck = serverNode.SelectSingleNode("VersionCheck");
                    // The name goes into the XPath predicate as-is and matches a local Resource
                    // whose Name child equals it exactly.
                    XmlNode localNode = hasLocalXml ? localXmlDoc.DocumentElement.SelectSingleNode("Resource[Name='" + curSSFName + "']") : null;

                    // Without a VersionCheck element the local XML decides: a missing entry means
                    // install, and an existing entry is updated only when the server version is
                    // higher.
                    if (serVerifyCheck == null)
                    {
                        // A resource never recorded locally is downloaded whenever its Depends
                        // check passes, OnDemand or not.
                        if (!hasLocalXml || localNode == null)
                        {
                            needDownload = DependsCheck(serverNode.SelectSingleNode("Depends"));

                            if (!needDownload && !selfUpdate)
                            {
                                RecheckSSF = true;
                            }
                        }
                        else
                        {
                            // An on-demand resource that is already recorded locally is not
                            // updated here.
                            if (isOnDemand)
                            {
                                continue;
                            }

                            // System.Version compares component by component, so server 2.10.0
                            // beats local 2.9.3 because 10 > 9, although a text compare would rank
                            // it lower. A malformed version throws, and the catch below ends the
                            // whole loop with UnKnownException.
                            if (new Version(serVersion) > new Version(localNode.SelectSingleNode("Version").InnerText))
                            {
                                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                                {
                                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Download Resources: " + curSSFName + " has higher version on server");
                                }
                                needDownload = DependsCheck(serverNode.SelectSingleNode("Depends"));

                                if (!needDownload && !selfUpdate)
                                {
                                    RecheckSSF = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // With VersionCheck present, an on-demand resource is skipped only when
                        // IsFileExist succeeds for that node. Otherwise VersionCheck compares
                        // against serVersion, and Depends is checked last.
                        if (isOnDemand && IsFileExist(serVerifyCheck))
                        {
                            continue;
                        }

                        needDownload = VersionCheck(serVerifyCheck, serVersion);

                        if (needDownload)
                        {
                            needDownload = DependsCheck(serverNode.SelectSingleNode("Depends"));

                            if (!needDownload && !selfUpdate)
                            {
                                RecheckSSF = true;
                            }
                        }
                    }

                    // A check pass stops at the first resource needing a download and skips the
                    // rest without fetching anything.
                    if (CheckOnly)
                    {
                        if (needDownload)
                        {
                            _updateNeeded = needDownload;
                            return ret;
                        }
                        continue;
                    }

                    // If this file is needed then download it into the right destination folder
                    if (needDownload)
                    {
                        if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                        {
                            IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("downloadSSFs: " + curSSFName + " need to be downloaded");
                        }

                        // Each cab is saved in the root folder under its resource name: resource
                        // Tools is fetched from ServerLocation/Tools.cab into _rootFolder +
                        // Tools.cab.
                        string localCabFile = _rootFolder + curSSFName + ".cab";

                        // The third argument is passed as true. A false return is told apart below
                        // through SharedCommon.ErrorCode.
                        if (WebUtil.DownloadFileFromServer(ServerLocation + "/" + curSSFName + ".cab", localCabFile, true))
                        {
                            XmlNode postNode = serverNode.SelectSingleNode("Post");
                            // The Post node is null when the server entry has none; InstallAll
                            // then uses the root folder as the extract target.
                            postTasks.Add(new PostDownloadItem(postNode, localCabFile));

                            // Update the version, guid in the local xml doc. Remove the existing node
                            if (localNode != null)
                            {
                                // The server entry replaces the local one whole, so the local file
                                // takes the server's Version and every other child. ImportNode is
                                // required because the node belongs to serverXmlDoc and cannot be
                                // appended to another document directly.
                                localXmlDoc.DocumentElement.RemoveChild(localNode);
                            }
                            // Insert the node with new data. In place insert not working, in problem so we will have to remove and insert new node
                            localNode = localXmlDoc.ImportNode(serverNode, true);
                            localXmlDoc.DocumentElement.AppendChild(localNode);

                        }
                        else
                        {
                            // An unsigned file is reported as FileNotSigned and any other failure
                            // as DownloadFailure. The loop goes on either way, and a later failure
                            // overwrites the earlier code.
                            if (SharedCommon.ErrorCode == StatusCodeEnum.FileNotSigned)
                            {
                                ret = StatusCodeEnum.FileNotSigned;
                            }
                            else
                            {
                                ret = StatusCodeEnum.DownloadFailure;
                                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                                {
                                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("downloadSSFs: fail to download " + curSSFName);
                                }
                            }
                        }
                    }

                    // If self update mode - no of component downloaded could be only one. Exit 
                    if (selfUpdate)
                    {
                        // The loop ends after the first resource that gets this far, whether or
                        // not it was downloaded; resources skipped by continue above do not count.
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the loop, including one from a missing Name or Version child;
                // cabs already fetched stay queued in postTasks.
                ret = StatusCodeEnum.UnKnownException;
                SharedCommon.ErrorText = "<SSFUpdater_Download>:" + e.Message;
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("downloadSSFs: exception: " + e.Message);
                }
            }

            if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
            {
                IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("downloadSSFs: Exiting with allSSFsSuccessful=" + ret.ToString(), IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.Outdent);
            }
            return ret;
        }

        /// <summary>
        /// Folds InstallAll's per-cab results into one status with GetInstallStatus. Only Pass or
        /// Reboot mark SSFComponent as applied and save localXmlDoc; after any other outcome the
        /// file on disk keeps its earlier entries.
        /// </summary>
        internal override InstallStatus Install()
        {
            InstallStatus ret = GetInstallStatus(InstallAll());
            if (ret == InstallStatus.NoInstall)
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Install SSFs: no need to install");
                }
            }
            else if (ret == InstallStatus.ExtractFailuare)
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Install SSFs: extract failuare");
                }
            }
            else if (ret == InstallStatus.Fail)
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Install SSFs: fail");
                }
            }
            else if ((ret == InstallStatus.Pass) || (ret == InstallStatus.Reboot))
            {
                SharedCommon.AppliedUpdates |= UpdateType.SSFComponent;
                // Save the updated version in the local resource
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Install SSFs: success");
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Install SSFs: saving local xml file: SELRERIX_Modules.xml");
                }
                localXmlDoc.Save(_rootFolder + "SELRERIX_Modules.xml");
            }
            return ret;
        }

        /// <summary>
        /// Processes postTasks in order and produces one status per cab. For each cab it picks an
        /// extract folder, runs the Post step in pre-extract mode, unpacks the cab, then runs the
        /// Post step again and maps its return code.
        /// </summary>
        internal List<InstallStatus> InstallAll()
        {
            List<InstallStatus> result = new List<InstallStatus>();

            try
            {
                foreach (PostDownloadItem item in postTasks)
                {
                    XmlNode postNode = item.PostNode;
                    string localCabFile = item.CabFile;

                    // the folder the resource is unzipped into and checked against the PostNode filepath
                    string unzipDest = postNode != null && postNode.Attributes["Type"] != null && string.Compare(postNode.Attributes["Type"].Value, "Install", true) == 0 ? PathUtil.GetUpdaterTempPath(_rootFolder) : _rootFolder;

                    // A Post node whose Type attribute is Install, in any case, sends the cab to
                    // the updater temp path; a missing Post node or any other Type uses the root
                    // folder.
                    bool IsUnzipEXE = false;

                    // Self-update mode overrides that choice with the VelriFen subfolder of the
                    // root, creating it if needed.
                    if (selfUpdate)
                    {
                        unzipDest = _rootFolder + "VelriFen";
                        
                        //Check if the directory to extract VelriFen exists
                        if (!Directory.Exists(unzipDest))
                        {
                            Directory.CreateDirectory(unzipDest);
                        }
                    }
                    else if (localCabFile.ToLowerInvariant().Contains("unzip.cab"))
                    {
                        // In normal mode only, a cab path containing unzip.cab in any case marks
                        // the package that carries unzip.exe.
                        IsUnzipEXE = true;
                    }


                    // This first ProcessPost call, with true, runs before extraction and its
                    // return value is unused; the second call, after extraction, decides the
                    // status.
                    ProcessPost(postNode, unzipDest, true);


                    // A failed extract records ExtractFailuare and skips the unzip.exe move and
                    // the second Post step for this cab.
                    if (!WebUtil.UnzipFile(localCabFile, unzipDest))
                    {
                        result.Add(InstallStatus.ExtractFailuare);
                        if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                        {
                            IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("SSFUpdater: fail to unzip file " + localCabFile);
                        }
                    }
                    else
                    {
                        if (IsUnzipEXE)
                        {
                            if (!SharedCommon.MoveFile(unzipDest + @"unzip\unzip.exe", _rootFolder + @"unzip.exe"))
                            {
                                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                                {
                                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("SSFUpdater: fail to move unzip.exe file");
                                }
                                result.Add(InstallStatus.Fail);
                                SharedCommon.DeleteFolder(unzipDest + @"unzip");
                                // On a failed move the extracted unzip folder is still removed,
                                // and the cab counts as Fail without its Post step.
                                continue;
                            }
                            SharedCommon.DeleteFolder(unzipDest + @"unzip");
                        }


                        // 0 maps to Pass, RebootNeeded to Reboot and COMMAND_TIMEOUT to Timeout.
                        // Any other value is Fail and is stored in Report.ExeReturnCodes,
                        // overwriting a code saved for an earlier cab.
                        int ret = ProcessPost(postNode, unzipDest, false);
                        if (ret == 0)
                        {
                            result.Add(InstallStatus.Pass);
                        }
                        else if (ret == (int)StatusCodeEnum.RebootNeeded)
                        {
                            result.Add(InstallStatus.Reboot);
                        }
                        else if (ret == (int)StatusCodeEnum.COMMAND_TIMEOUT)
                        {
                            result.Add(InstallStatus.Timeout);
                        }
                        else
                        {
                            result.Add(InstallStatus.Fail);
                            Report.ExeReturnCodes = ret.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SharedCommon.ErrorText = "<SSFUpdater_InstallAll>:" + e.Message;
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                {
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Install Patch: exception: " + e.Message);
                }
                // The cab that threw, and those after it, count as a failed install.
                result.Add(InstallStatus.Fail);
            }
            return result;
        }

        /// <summary>
        /// _closed makes cleanup run once per instance; later calls return true without touching
        /// files.
        /// </summary>
        bool _closed = false;
        internal override bool Close()
        {
            bool ret = true;
            if (!_closed)
            {
                // setupFiles comes from the base class. If an entry's folder text appears inside
                // _rootFolder, only that file is deleted, so the root survives; folder C:\U
                // matches root C:\U\, for example. For any other folder the whole folder is
                // removed. A failure on one entry sets the result to false, and the loop moves on.
                foreach (string file in setupFiles)
                {
                    try
                    {
                        string fileFolder = Path.GetDirectoryName(file);
                        if (_rootFolder.Contains(fileFolder))
                        {
                            SharedCommon.DeleteFile(file, true);
                        }
                        else
                        {
                            SharedCommon.DeleteFolder(fileFolder);
                        }
                    }
                    catch
                    {
                        ret = false;
                    }
                }
                _closed = true;
            }
            return ret;
        }
    }
}
