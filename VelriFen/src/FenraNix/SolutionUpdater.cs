/*
 * Works out which solution resources listed in a server XML file need updating, then downloads and
 * extracts each of them. IsUpdateNeeded loads the server list into serverXmlDoc and runs Download
 * in check-only mode, which sets _updateNeeded at the first resource that needs an update. The
 * real Download pass returns at once unless that flag is set, and it needs the loaded document, so
 * IsUpdateNeeded must run first. For each resource that needs an update, it fetches a cab file,
 * runs the Post action before and after extraction, and records a failure status. It sets the
 * NeededUpdates and AppliedUpdates flags in SharedCommon.
 */
using System;
using System.Xml;
using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen.FenraNix {
    internal class SolutionUpdater : UpdateBase {
        /// <summary>
        /// Resource list loaded by IsUpdateNeeded. It is set to null when loading throws, which
        /// makes Download return ConfigFileError.
        /// </summary>
        private XmlDocument serverXmlDoc;
        /// <summary>
        /// Version text of the resource being examined, overwritten on every loop pass.
        /// </summary>
        private string      serVersion;
        /// <summary>
        /// Makes sure NeededUpdates is flagged only once per instance. It is also the condition for
        /// marking Solutions as applied at the end.
        /// </summary>
        private bool        setNeededUpdates = false;

        /// <summary>
        /// Fixes the config file name, the server base location and the local Solutions folder
        /// under the base path; later download and extraction paths are built from these.
        /// </summary>
        internal SolutionUpdater() {
            _serverConfigFile = "HPSF_Solutions.xml";
            ServerLocation = UpdaterConfig.UpdaterBaseURL;
            _rootFolder = SharedCommon.HPSAPath + @"Solutions\";
        }

        /// <summary>
        /// Returns false when there is no config stream or when anything throws. On a throw it
        /// flags a server failure and clears serverXmlDoc, so a later Download returns
        /// ConfigFileError.
        /// </summary>
        internal override bool IsUpdateNeeded() {
            try {
                var stream = LoadServerConfigFile();
                if(stream == null) return false;
                serverXmlDoc = new XmlDocument();
                serverXmlDoc.Load(stream);

                // call Download in checkonly mode to set value of _updateNeeded						
                Download(true);

                // The check-only pass only ever sets this flag to true and never resets it, so it
                // keeps its earlier value when no resource needs an update.
                return _updateNeeded;
            }
            catch(Exception e) {
                // so if we can't load the xml file, there is nothing we can do.
                serverFail = true;
                Report.ErrorLoadServerConfigXMLFile = true;
                serverXmlDoc = null;
                SharedCommon.ErrorText = "<SolutionUpdater_IsUpdateNeeded>:" + e.Message;

                if(DebugLog.IsDebug) DebugLog.LogDebugMessage("IsSolutionUpdateNeeded: exception: " + e.Message);
            }

            return false;
        }

        internal override StatusCodeEnum Download() {
            return Download(false);
        }

        /// <summary>
        /// With CheckOnly false, nothing is done unless an earlier check-only pass set
        /// _updateNeeded.
        /// </summary>
        internal StatusCodeEnum Download(bool CheckOnly = false) {
            if(!CheckOnly && !_updateNeeded) {
                return StatusCodeEnum.Success;
            }

            if(DebugLog.IsDebug) DebugLog.LogDebugMessage("Download Solutions Begin", DebugLog.IndentType.Indent);

            if(serverXmlDoc == null) return StatusCodeEnum.ConfigFileError;

            // Later successes do not restore Success, so the result is the last failure recorded.
            // For example, if A fails to download and B then succeeds, the result is
            // DownloadFailure.
            var retStatus = StatusCodeEnum.Success;

            try {
                if(DebugLog.IsDebug) DebugLog.LogDebugMessage("downloadSolutions: looping through server resources");

                // Resources rejected by the throttling check are skipped in both modes.
                foreach(XmlNode serverSingleResourceXmlNode in
                    serverXmlDoc.DocumentElement.SelectNodes("Resource")) {
                    // Create DateTime from Throttling fields and check if it's expired and assume/set UpdateNeeded or not
                    if(!XMLUtil.ThrottleDwnload(serverSingleResourceXmlNode)) {
                        continue;
                    }

                    var onDemandNode     = serverSingleResourceXmlNode.SelectSingleNode("OnDemand");
                    // Counts as on-demand only when the text is "True", compared
                    // case-insensitively.
                    var isOnDemand       = onDemandNode != null && (string.Compare(onDemandNode.InnerText, "True", true) == 0);
                    var updateNeeded     = false;
                    // Name and Version are required. If either is missing, InnerText on null
                    // throws, and the outer catch ends the whole loop with UnKnownException.
                    var resourcename     = serverSingleResourceXmlNode["Name"].InnerText;
                    serVersion           = serverSingleResourceXmlNode["Version"].InnerText;
                    var serversVersionNode = serverSingleResourceXmlNode.SelectSingleNode("VersionCheck");
                    // Without a VersionCheck node, the need for an update depends only on the
                    // Depends check.
                    if(serversVersionNode == null) {
                        updateNeeded = DependsCheck(serverSingleResourceXmlNode.SelectSingleNode("Depends"));
                    }
                    else {
                        // On-demand resources are skipped when IsFileExist reports true for their
                        // VersionCheck node. Otherwise they need both the version and the
                        // dependency checks to pass.
                        if(isOnDemand && IsFileExist(serversVersionNode)) {
                            continue;
                        }

                        updateNeeded = VersionCheck(serversVersionNode, serVersion)
                                       && DependsCheck(serverSingleResourceXmlNode.SelectSingleNode("Depends"));
                    }

                    // In check-only mode nothing is downloaded, and the method returns Success at
                    // the first resource that needs an update. With A not needed and B needed, A
                    // is skipped and B sets the flag and returns.
                    if(CheckOnly) {
                        if(!updateNeeded)
                            continue;

                        _updateNeeded = updateNeeded;
                        
                        return retStatus;
                    }

                    if(updateNeeded) {
                        if(!setNeededUpdates) {
                            setNeededUpdates = true;
                            SharedCommon.NeededUpdates |= UpdateType.Solutions;
                        }

                        if(DebugLog.IsDebug) DebugLog.LogDebugMessage("downloadSolutions: " + resourcename + " need to be downloaded");

                        // download to hpsa\solutions\Solution_xyz.cab and unzip it
                        var localTempFile = _rootFolder + resourcename + ".cab";
                        // The source is ServerLocation/Name.cab and the target is the root folder
                        // plus Name.cab; for a resource named Foo, that is Solutions\Foo.cab.
                        if(WebUtil.DownloadFileFromServer(ServerLocation + @"/" + resourcename + ".cab", localTempFile, true)) {
                            try {
                                var postNode = serverSingleResourceXmlNode.SelectSingleNode("Post");
                                // A Post node whose Type is "Install" (any case) sends extraction
                                // to the updater temp path under the root. Otherwise files go
                                // straight into the root folder.
                                var unzipDir = postNode != null && postNode.Attributes["Type"] != null && string.Compare(postNode.Attributes["Type"].Value, "Install", true) == 0
                                                ? PathUtil.GetUpdaterTempPath(_rootFolder) : _rootFolder;

                                // Pre-extraction call; its result is ignored.
                                ProcessPost(postNode, unzipDir, true); // pre

                                if(WebUtil.UnzipFile(localTempFile, unzipDir)) {
                                    // Only a timeout from the post action changes the status;
                                    // other results are ignored.
                                    var postResult = ProcessPost(postNode, unzipDir, false);
                                    if(postResult == (int)StatusCodeEnum.COMMAND_TIMEOUT) retStatus = StatusCodeEnum.TimeoutPostAction;
                                }
                                else {
                                    // Reads the shared error code to tell an unsigned file apart
                                    // from other extraction failures.
                                    if(SharedCommon.ErrorCode == StatusCodeEnum.FileNotSigned) {
                                        retStatus = StatusCodeEnum.FileNotSigned;
                                        if(DebugLog.IsDebug) DebugLog.LogDebugMessage("downloadSolutions: file not signed: " + resourcename);
                                    }
                                    else {
                                        retStatus = StatusCodeEnum.ExtractFailuare;
                                        if(DebugLog.IsDebug) DebugLog.LogDebugMessage("downloadSolutions: fail to unzip " + resourcename);
                                    }
                                }
                            }
                            catch(Exception e) {
                                // Catching here lets the loop go on to the next resource.
                                retStatus = StatusCodeEnum.UnKnownException;
                                SharedCommon.ErrorText = "<SolutionUpdater_Download>:" + e.Message;
                                if(DebugLog.IsDebug) DebugLog.LogDebugMessage("downloadSolutions: exception downloading " + resourcename + ": " + e.Message);
                            }
                        }
                        else {
                            retStatus = StatusCodeEnum.DownloadFailure;
                            if(DebugLog.IsDebug) DebugLog.LogDebugMessage("downloadSolutions: fail to download " + resourcename);
                        }
                    }
                } // 4 servers list done
            }
            catch(Exception e) {
                // An exception outside a single download, such as a missing Name element, ends the
                // loop for all remaining resources.
                retStatus = StatusCodeEnum.UnKnownException;
                SharedCommon.ErrorText = "<SolutionUpdater_Download>:" + e.Message;
                if(DebugLog.IsDebug) DebugLog.LogDebugMessage("downloadSolutions: exception: " + e.Message);
            }

            if(DebugLog.IsDebug) DebugLog.LogDebugMessage("downloadSolutions: Exiting with allResourcesSuccessful=" + retStatus.ToString(), DebugLog.IndentType.Outdent);

            // if successful, mark the Solutions update as applied
            if(setNeededUpdates && retStatus == StatusCodeEnum.Success) {
                // The Solutions flag is added only when this instance found a needed resource and
                // no failure status was recorded.
                if(setNeededUpdates)
                    SharedCommon.AppliedUpdates |= UpdateType.Solutions;
            }

            return retStatus;
        }
    }
}
