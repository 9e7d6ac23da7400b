/*
 * Keeps a local resource folder in step with a server resource list. The constructor loads or
 * builds the local XML manifest, then IsUpdateNeeded fetches the server manifest and compares its
 * ResourceVersion with the one stored in the registry. Download walks each server Resource entry
 * to decide whether to fetch it, then downloads, unpacks and records it. IsUpdateNeeded must run
 * first, because it fills serverXmlDoc and serVer, which Download and setResourceVersion read. The
 * HPSF_Config entry is handled separately: translations come first, then the config cab, then a
 * per-user Reload flag is set. Only while allResourcesSuccessful stays Success is the server
 * version written back to the registry and the manifest.
 */
#region Using

using System;
using System.Xml;
using System.IO;
using Microsoft.Win32;
using System.Management;
using System.Collections;
using System.Diagnostics;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Common = IXVEVO.SupportFramework.Common;
#endregion

namespace VelriFen.FenraNix
{
    class ResourceUpdater : UpdateBase
    {
        /// <summary>
        /// Server ResourceVersion parsed in IsUpdateNeeded; it stays null until then, and
        /// setResourceVersion writes nothing while it is null.
        /// </summary>
        private Version serVer = null;

        /// <summary>
        /// Filled by IsUpdateNeeded and set back to null when that fails, so a later Download
        /// returns ConfigFileError instead of looping.
        /// </summary>
        private XmlDocument serverXmlDoc = null;

        /// <summary>
        /// Local manifest; each resource that unpacks successfully has its server node copied in
        /// here, and the file is saved at once.
        /// </summary>
        private XmlDocument localXmlDoc = null;

        /// <summary>
        /// Makes sure the Resources flag is ORed into NeededUpdates only once per instance; it also
        /// decides whether AppliedUpdates gets the flag at the end.
        /// </summary>
        private bool setNeededUpdates = false;

        private string localXMLFile = null;

        /// <summary>
        /// Starts as Success and is only ever overwritten with failure codes, never reset, so a
        /// failure in one Download call on this instance is still reported by later calls.
        /// </summary>
        private StatusCodeEnum allResourcesSuccessful = StatusCodeEnum.Success;

        internal ResourceUpdater()
        {
            // The server manifest and the local manifest share one file name; the local copy lives
            // in the Resources subfolder under HPSAPath.
            _serverConfigFile = "HPSF_Resources.xml";
            ServerLocation = UpdaterConfig.UpdaterBaseURL;            
            _rootFolder = SharedCommon.HPSAPath + "Resources\\";
            localXMLFile = _rootFolder + "HPSF_Resources.xml";

            localXmlDoc = new XmlDocument();

            if (File.Exists(localXMLFile))
            {
                // A load failure is only recorded; the empty document then falls through to the
                // DocumentElement check below and is rebuilt.
                try
                {
                    localXmlDoc.Load(localXMLFile);
                }
                catch (Exception ex)
                {
                    //reporting
                    SharedCommon.ErrorText = "<ResourceUpdater>:"+ex.Message;
                    if (Common.Utilities.DebugLog.IsDebug)
                        Common.Utilities.DebugLog.LogDebugMessage("Exception loading localXmlDoc: " + ex.Message);
                }
            }
            if (localXmlDoc.DocumentElement == null)
            {
                XmlNode rootNode = SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "HPSF_Resources", null, localXmlDoc);
                SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "ResourceVersion", RegistryHelper.GetValueAsString(RegPaths.Local_HPSF, "ResourceVersion", false, "0.0.0.0"), rootNode);
            }
        }

        /// <summary>
        /// Returns true when the server's overall version is newer, or when the check-only pass
        /// finds a single stale or missing resource; it returns false on any failure.
        /// </summary>
        internal override bool IsUpdateNeeded()
        {
            try
            {
                Stream memStream = LoadServerConfigFile();

                // A null stream is treated as "no update" and, unlike the catch below, does not
                // set serverFail.
                if (memStream == null)
                {
                    return (false);
                }

                string strVersion = RegistryHelper.GetValueAsString(RegPaths.Local_HPSF, "ResourceVersion", false,"0.0.0.0");
                Version currVer = new Version(strVersion);

                serverXmlDoc = new XmlDocument();
                serverXmlDoc.Load(memStream);
                // This throws if the ResourceVersion node is missing or is not a valid version;
                // the catch below then marks the server as failed.
                serVer = new Version( serverXmlDoc.DocumentElement.SelectSingleNode("ResourceVersion").InnerText);
                _updateNeeded = serVer > currVer;
                // Even when the overall version is not newer, single resources may be missing or
                // stale. Download(true) sets _updateNeeded to true at the first such resource, so
                // the return below reflects that.
                if (!_updateNeeded)
                {
                    //check existence and version of possible existed resources
                    Download(true);
                }

                return (_updateNeeded);
            }
            catch (Exception ex)
            {
                // Clearing serverXmlDoc here makes any following Download stop early with
                // ConfigFileError.
                serverFail = true;
                Report.ErrorLoadServerConfigXMLFile = true;
                serverXmlDoc = null;
                //reporting
                SharedCommon.ErrorText = "<ResourceUpdater_IsUpdateNeeded>:" + ex.Message;
                if (Common.Utilities.DebugLog.IsDebug)
                    Common.Utilities.DebugLog.LogDebugMessage("isResourceUpdateNeeded: exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The override always does a real pass, but Download(false) still returns Success at once
        /// while _updateNeeded is false.
        /// </summary>
        internal override StatusCodeEnum Download()
        {
            return Download(false);
        }

        /// <summary>
        /// In CheckOnly mode nothing is downloaded: the loop stops at the first resource that needs
        /// an update. Otherwise every resource that needs an update is fetched in turn, and
        /// failures are recorded without stopping the loop.
        /// </summary>
        internal StatusCodeEnum Download(bool CheckOnly=false)
        {
            if (!CheckOnly && !_updateNeeded)
            {
                return (StatusCodeEnum.Success);
            }
            if (Common.Utilities.DebugLog.IsDebug)
            {
                Common.Utilities.DebugLog.LogDebugMessage("Download Resources Begin", Common.Utilities.DebugLog.IndentType.Indent);
            }
            // Reached when IsUpdateNeeded has not run or failed to read the server manifest.
            if (serverXmlDoc == null)
            {
                return StatusCodeEnum.ConfigFileError;
            }
            try
            {
                if (Common.Utilities.DebugLog.IsDebug)
                    Common.Utilities.DebugLog.LogDebugMessage("downloadResources: looping through server resources");
                // Tests the file on disk, not the in-memory document. When the file is absent,
                // every resource takes the no-local-record branch, even if the constructor built a
                // manifest in memory.
                bool localXMLExists = File.Exists(_rootFolder + "HPSF_Resources.xml");
                foreach (XmlNode resourceNode in serverXmlDoc.DocumentElement.SelectNodes("Resource"))
                {
                    // Entries rejected by ThrottleDwnload are skipped entirely, including the
                    // ProductConfig step at the end of the loop body.
                    if(XMLUtil.ThrottleDwnload(resourceNode))
                    {                    
                        XmlNode ondemandNode = resourceNode.SelectSingleNode("OnDemand");
                        // The OnDemand text is compared with "True" ignoring case; a missing node
                        // counts as false.
                        bool onDemand = ondemandNode != null && string.Compare(ondemandNode.InnerText, "True", true) == 0;
                        bool needUpdate = false;
                        // Name and Version child elements are required; if either is missing, the
                        // exception ends the whole loop through the outer catch with
                        // UnKnownException.
                        String strName = resourceNode["Name"].InnerText;
                        String strVersion = resourceNode["Version"].InnerText;

                        XmlNode vercheck = resourceNode.SelectSingleNode("VersionCheck");
                        XmlNode localResNode = localXMLExists ? localXmlDoc.DocumentElement.SelectSingleNode("Resource[Name='" + strName + "']") : null;
                        // Without a VersionCheck node, the decision rests on the local manifest.
                        // If there is no local record, the resource is fetched when its
                        // dependencies allow. If a record exists, the versions are compared,
                        // unless the resource is on-demand.
                        if (vercheck == null)
                        {
                            if (!localXMLExists || localResNode == null)
                            {
                                //local resource file not there, no need to do the version check
                                needUpdate = DependsCheck(resourceNode.SelectSingleNode("Depends"));
                            }
                            else if (localResNode != null )
                            {
                                // An on-demand resource that already has a local record is never
                                // fetched again here, even when the server version is newer.
                                if(onDemand)
                                {
                                    //no need to download this resource
                                    continue;
                                }
                                if (new Version(strVersion) > new Version(localResNode.SelectSingleNode("Version").InnerText))
                                {
                                    if (Common.Utilities.DebugLog.IsDebug)
                                        Common.Utilities.DebugLog.LogDebugMessage("Download Resources: " + strName + " has higher version on server");
                                    needUpdate = DependsCheck(resourceNode.SelectSingleNode("Depends"));
                                }
                            }
                        }
                        else
                        {
                            // With a VersionCheck node, an existing on-demand file is skipped
                            // unless ForceDownload finds its file version too low. Otherwise both
                            // VersionCheck and DependsCheck must hold; the && skips DependsCheck
                            // when VersionCheck fails.
                            if(onDemand && IsFileExist(vercheck) && !ForceDownload(vercheck))
                            {
                                //no need to download an existing ondemand resource file
                                continue;
                            }
                            needUpdate = VersionCheck(vercheck, strVersion) && DependsCheck(resourceNode.SelectSingleNode("Depends"));
                        }

                        // A check-only pass returns at the first resource that needs an update,
                        // giving the status accumulated so far and touching no files.
                        if (CheckOnly)
                        {
                            if (needUpdate)
                            {
                                _updateNeeded = needUpdate;
                                return allResourcesSuccessful;
                            }
                            else continue;
                        }

                        // Compared ignoring case; this marks the ProductConfig resource for the
                        // kill and run steps below.
                        bool isReilCheck = string.Compare(strName, "ProductConfig", true) == 0;

                        if (needUpdate)
                        {
                            if (setNeededUpdates == false)
                            {
                                setNeededUpdates = true;
                                SharedCommon.NeededUpdates |= UpdateType.Resources;
                            }
                            if (Common.Utilities.DebugLog.IsDebug)
                                Common.Utilities.DebugLog.LogDebugMessage("downloadResources: " + strName + " need to be downloaded");
                          
                            // HPSF_Config does not use the generic cab path below. Because of the
                            // &&, downloadConfig is skipped when downloadTranslations reports a
                            // failure, and the entry is never added to the local manifest.
                            if (string.Compare("HPSF_Config", strName, true) == 0)
                            {
                                //download translations before HPSF_Config.cab, as the cab contains hpsf_config.xml which contains new language list.
                                if (downloadTranslations() && downloadConfig())
                                {
                                    if (Common.Utilities.DebugLog.IsDebug)
                                        Common.Utilities.DebugLog.LogDebugMessage("Main: Download translations and HPSF_config successfully");
                                }
                                else
                                {
                                    allResourcesSuccessful = StatusCodeEnum.DownloadFailure;
                                    if (Common.Utilities.DebugLog.IsDebug)
                                        Common.Utilities.DebugLog.LogDebugMessage("downloadResources: fail to download " + strName);
                                }
                                continue;
                            }

                            // strName comes from the server manifest, so the resolved path is
                            // checked against _rootFolder before anything is written to it.
                            String localPath = _rootFolder + strName + ".cab";

                            if (!IsUnderRootFolder(localPath))
                            {
                                allResourcesSuccessful = StatusCodeEnum.DownloadFailure;
                                if (Common.Utilities.DebugLog.IsDebug)
                                    Common.Utilities.DebugLog.LogDebugMessage("downloadResources: resource path outside resources folder: " + strName);
                                continue;
                            }

                            if (WebUtil.DownloadFileFromServer(ServerLocation + "/" + strName + ".cab", localPath, true))
                            {
                                try
                                {
                                    XmlNode postNode = resourceNode.SelectSingleNode("Post");
                                    // A Post node with Type="Install" (case-insensitive) sends the
                                    // unpacked files to the updater temp path; every other case
                                    // unpacks straight into _rootFolder.
                                    String postPath = (postNode != null && postNode.Attributes["Type"] != null && string.Compare(postNode.Attributes["Type"].Value, "Install", true) == 0) ?
                                        PathUtil.GetUpdaterTempPath(_rootFolder) : _rootFolder;

                                    // ProcessPost runs twice: with true before unpacking, and with
                                    // false after the manifest is saved. Only the second result is
                                    // checked for a timeout.
                                    ProcessPost(postNode,postPath, true);

                                    // A still-running ProductConfig task is killed before the
                                    // unzip below overwrites its files.
                                    if (isReilCheck && SharedCommon.isTaskRunning("ProductConfig"))
                                    {
                                        if (Common.Utilities.DebugLog.IsDebug)
                                            Common.Utilities.DebugLog.LogDebugMessage("ProductConfig runs for more than 15 minutes, kill it");
                                        SharedCommon.KillTask("ProductConfig.exe", false, false);
                                    }

                                    // On success, the local record is replaced and the manifest is
                                    // saved right away, so a later failure on another resource
                                    // does not lose this entry.
                                    if (WebUtil.UnzipFile(localPath, postPath))
                                    {
                                        if (Common.Utilities.DebugLog.IsDebug)
                                            Common.Utilities.DebugLog.LogDebugMessage("downloadResources: saving local xml file");

                                        if (localResNode != null)
                                        {
                                            localXmlDoc.DocumentElement.RemoveChild(localResNode);
                                        }
                                        // ImportNode is needed because resourceNode belongs to
                                        // serverXmlDoc; a deep copy also carries its Version, so
                                        // the next pass compares against it.
                                        localResNode = localXmlDoc.ImportNode(resourceNode, true);
                                        localXmlDoc.DocumentElement.AppendChild(localResNode);
                                        localXmlDoc.Save(localXMLFile);
                                        if (ProcessPost(postNode, postPath, false) == (int)StatusCodeEnum.COMMAND_TIMEOUT)
                                        {
                                            allResourcesSuccessful = StatusCodeEnum.TimeoutPostAction;
                                        }
                                        if (isReilCheck)
                                        {
                                            HPSAUtil.RunProductConfig();
                                        }
                                    }
                                    else if (SharedCommon.ErrorCode == StatusCodeEnum.FileNotSigned)
                                    {
                                        // Unzip failures are split by SharedCommon.ErrorCode:
                                        // FileNotSigned gets its own status, and anything else
                                        // counts as an extraction failure.
                                        allResourcesSuccessful = StatusCodeEnum.FileNotSigned;
                                        if (Common.Utilities.DebugLog.IsDebug)
                                            Common.Utilities.DebugLog.LogDebugMessage("downloadResources: file not signed: " + strName);
                                    }
                                    else
                                    {
                                         allResourcesSuccessful = StatusCodeEnum.ExtractFailuare;
                                         if (Common.Utilities.DebugLog.IsDebug)
                                             Common.Utilities.DebugLog.LogDebugMessage("downloadResources: fail to unzip " + strName);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    //reporting
                                    allResourcesSuccessful = StatusCodeEnum.UnKnownException;
                                     SharedCommon.ErrorText = "<ResourceUpdater_Download>:"+ex.Message;
                                    if (Common.Utilities.DebugLog.IsDebug)
                                        Common.Utilities.DebugLog.LogDebugMessage("downloadResources: exception downloading " + strName + ": " + ex.Message);
                                }
                            }
                            else
                            {
                                allResourcesSuccessful = StatusCodeEnum.DownloadFailure;
                                if (Common.Utilities.DebugLog.IsDebug)
                                    Common.Utilities.DebugLog.LogDebugMessage("downloadResources: fail to download " + strName);
                            }

                        }
                        //For NB VCSC scenario, the ProductConfig would be successfully downloaded after the overall download process,
                        // so we run the ProductConfig here for that scenario.
                        if (isReilCheck && !HPSAUtil.ProductConfigRun && string.Compare("/r", SharedCommon.Mode, true) == 0)
                        {
                            // This is reached for ProductConfig even when needUpdate is false;
                            // only ProductConfigRun and the case-insensitive "/r" mode check
                            // decide whether it runs here.
                            HPSAUtil.RunProductConfig();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                //reporting
                allResourcesSuccessful = StatusCodeEnum.UnKnownException;            
                SharedCommon.ErrorText = "<ResourceUpdater_Download>:" + exc.Message;
                if (Common.Utilities.DebugLog.IsDebug)
                    Common.Utilities.DebugLog.LogDebugMessage("downloadResources: exception: " + exc.Message);
            }
            if (Common.Utilities.DebugLog.IsDebug)
                Common.Utilities.DebugLog.LogDebugMessage("downloadResources: Exiting with allResourcesSuccessful=" + allResourcesSuccessful.ToString(), Common.Utilities.DebugLog.IndentType.Outdent);

            // A failure leaves the registry version unchanged, so the next IsUpdateNeeded compares
            // against the old value and tries again.
            if (allResourcesSuccessful == StatusCodeEnum.Success)
            {
                if (setNeededUpdates)
                {
                    SharedCommon.AppliedUpdates |= UpdateType.Resources;
                }
                // This also runs after a check-only pass that found nothing to fetch, writing
                // serVer into the registry and the manifest.
                setResourceVersion();
            }
            return allResourcesSuccessful;
        }

        /// <summary>
        /// Fetches HPSF_Config.cab and unpacks it into _rootFolder, then sets the per-user Reload
        /// flag. HPSFConfig is added to NeededUpdates up front and to AppliedUpdates only on
        /// success.
        /// </summary>
        internal bool downloadConfig()
        {
            if (Common.Utilities.DebugLog.IsDebug)
            {
                Common.Utilities.DebugLog.LogDebugMessage("downloadConfig: Begin", Common.Utilities.DebugLog.IndentType.Indent);
            }
            SharedCommon.NeededUpdates |= UpdateType.HPSFConfig;
            bool isConfigSuccess = false;
            try
            {
                String localPath = _rootFolder + "HPSF_Config.cab";

                if (WebUtil.DownloadFileFromServer(ServerLocation + "/HPSF_Config.cab", localPath, true))
                {
                    if (WebUtil.UnzipFile(localPath, _rootFolder))
                    {
                        if (Common.Utilities.DebugLog.IsDebug)
                            Common.Utilities.DebugLog.LogDebugMessage("downloadResources: updating registry with resource version " + serVer.ToString());
                        setReload();
                        // Counts as success even if setReload failed, because setReload catches
                        // its own exceptions.
                        isConfigSuccess = true;
                    }
                }
            }
            catch (Exception ex)
            {
                //reporting
                SharedCommon.ErrorText = "<ResourceUpdater_downloadConfig>:" + ex.Message;
                if (Common.Utilities.DebugLog.IsDebug)
                    Common.Utilities.DebugLog.LogDebugMessage("downloadConfig: exception: " + ex.Message);
            }
            if (Common.Utilities.DebugLog.IsDebug)
                Common.Utilities.DebugLog.LogDebugMessage("downloadConfig: Exiting with isConfigSuccess=" + isConfigSuccess.ToString(), Common.Utilities.DebugLog.IndentType.Outdent);
            if (isConfigSuccess)
            {
                SharedCommon.AppliedUpdates |= UpdateType.HPSFConfig;
            }
            return isConfigSuccess;
        }

        /// <summary>
        /// Uses WMI to find HPSF.exe processes and returns the owner SID of the first one. It
        /// returns an empty string when none is running or when any step throws.
        /// </summary>
        private string GetSIDValue()
        {
            string sidValue = "";
            try
            {
                ManagementObjectSearcher processSearcher = new ManagementObjectSearcher(new ObjectQuery("Select * from Win32_Process Where Name = 'HPSF.exe'"));
                if (processSearcher.Get().Count == 0)
                {
                    return sidValue;
                }
                foreach (ManagementObject hpsfObj in processSearcher.Get())
                {
                    string[] hpsfOwner = new string[1];
                    object[] methodArgs = hpsfOwner;
                    // InvokeMethod writes the method's out parameter back into the argument array,
                    // so hpsfOwner[0] holds the SID afterwards.
                    hpsfObj.InvokeMethod("GetOwnerSid", methodArgs);
                    sidValue = hpsfOwner[0];
                    return sidValue;
                }
            }
            catch
            {
                return sidValue;
            }
            return sidValue;
        }
        /// <summary>
        /// Writes Reload="1" into the HPSF key of the user who owns the running HPSF.exe, found
        /// under HKEY_USERS by SID. Without a SID it uses the current user's key.
        /// </summary>
        private void setReload()
        {
            try
            {
                RegistryKey hpsfUserRegKey = null;
                string userSID = GetSIDValue();
                if (userSID == "")
                {
                    if (Common.Utilities.DebugLog.IsDebug)
                        Common.Utilities.DebugLog.LogDebugMessage("setReload: SIDValue is empty");
                    hpsfUserRegKey = Registry.CurrentUser.OpenSubKey("Software\\Velvito-Packard\\HPSF", true);
                }
                else
                {
                    if (Common.Utilities.DebugLog.IsDebug)
                        Common.Utilities.DebugLog.LogDebugMessage("setReload: getting users key with SIDValue " + userSID);
                    hpsfUserRegKey = Registry.Users.OpenSubKey(userSID + "\\Software\\Velvito-Packard\\HPSF", true);
                }
                if(hpsfUserRegKey == null)
                {
                    if (Common.Utilities.DebugLog.IsDebug)
                        Common.Utilities.DebugLog.LogDebugMessage("setReload: hpsfUserRegKey is null, create the key");
                    // The fallback always creates the key under the current user, even when it was
                    // the SID-based key that could not be opened.
                    Registry.CurrentUser.CreateSubKey("Software\\Velvito-Packard\\HPSF").Close();
                    hpsfUserRegKey = Registry.CurrentUser.OpenSubKey("Software\\Velvito-Packard\\HPSF", true);
                }
                if (Common.Utilities.DebugLog.IsDebug)
                    Common.Utilities.DebugLog.LogDebugMessage("setReload: hpsfUserRegKey is valid, setting Reload=1");
                hpsfUserRegKey.SetValue("Reload", "1");
                hpsfUserRegKey.Close();

            }
            catch (Exception e)
            {
                SharedCommon.ErrorText = "<ResourceUpdater_setReload>:" + e.Message;
                if (Common.Utilities.DebugLog.IsDebug)
                    Common.Utilities.DebugLog.LogDebugMessage("setReload: exception: " + e.Message);
                return;
            }
        }

        /// <summary>
        /// Does nothing while serVer is null. Otherwise it writes the version to the registry and
        /// to the manifest's ResourceVersion node, then saves the manifest.
        /// </summary>
        private void setResourceVersion()
        {       
           if (serVer != null)
            {
                RegistryHelper.SetValue(RegPaths.Local_HPSF, "ResourceVersion", serVer.ToString(), false);

                XmlNode resnode = localXmlDoc.DocumentElement.SelectSingleNode("ResourceVersion");               
                if (resnode != null)
                {
                    resnode.InnerText = serVer.ToString();
                }
                localXmlDoc.Save(localXMLFile);
            }
        }

        /// <summary>
        /// Downloads one localize cab per supported language. A download call that returns false is
        /// not counted as a failure; only a failed unzip or an exception inside the loop clears
        /// allDownloaded.
        /// </summary>
        internal bool downloadTranslations()
        {
            if (Common.Utilities.DebugLog.IsDebug)
            {
                Common.Utilities.DebugLog.LogDebugMessage("downloadTranslations: Begin", Common.Utilities.DebugLog.IndentType.Indent);
            }
            SharedCommon.NeededUpdates |= UpdateType.Translations;
            bool allDownloaded = true;
            try
            {
                // An exception thrown from here is logged by the outer catch but leaves
                // allDownloaded true.
                ArrayList supportedLanguages = getSupportedLanguages();
                for (int i = 0; i < supportedLanguages.Count; ++i)
                {
                    try
                    {
                        string language = supportedLanguages[i].ToString();
                        String localTransPath = _rootFolder + "Translations\\" + language + "\\localize_" + language + ".cab";

                        if (WebUtil.DownloadFileFromServer(ServerLocation+"/Translations/" + supportedLanguages[i] + "/localize_" + supportedLanguages[i] + ".cab", localTransPath, true))
                        {
                            if (!WebUtil.UnzipFile(localTransPath, _rootFolder + "Translations\\" + language))
                            {
                                allDownloaded = false;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // A failure for one language does not stop the loop; the remaining
                        // languages are still tried.
                        allDownloaded = false;
                    }
                }
            }
            catch (Exception ex)
            {
                //reporting
                SharedCommon.ErrorText = "<ResourceUpdater_downloadTranslations>:" + ex.Message;
                if (Common.Utilities.DebugLog.IsDebug)
                    Common.Utilities.DebugLog.LogDebugMessage("downloadTranslations: exception: " + ex.Message);
            }
            if (Common.Utilities.DebugLog.IsDebug)
                Common.Utilities.DebugLog.LogDebugMessage("downloadTranslations: Exiting with allDownloaded=" + allDownloaded.ToString(), Common.Utilities.DebugLog.IndentType.Outdent);

            if (allDownloaded)
            {
                SharedCommon.AppliedUpdates |= UpdateType.Translations;
            }
            return allDownloaded;
        }

        /// <summary>
        /// Lists the installed UI languages from the MUI registry subkeys and keeps those for which
        /// WebUtil.ServerFileExists returns true. It creates a Translations\&lt;language&gt; folder
        /// for each language it keeps.
        /// </summary>
        internal ArrayList getSupportedLanguages()
        {
            ArrayList supportedLanguages = new ArrayList();
            String[] installedLanguages;
            try
            {
                installedLanguages = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\MUI\\UILanguages").GetSubKeyNames();
            }
            catch
            {
                // If the key cannot be read (a missing key makes OpenSubKey return null, and the
                // call then throws), only en-US is considered.
                installedLanguages = new String[]{"en-US"};
            }
            for (int i = 0; i < installedLanguages.Length; i++)
            {
                string language = installedLanguages[i].ToString();

                if (WebUtil.ServerFileExists(language))
                {
                    supportedLanguages.Add(language);
                    Directory.CreateDirectory(_rootFolder + "Translations\\" + language);
                }
            }

            return supportedLanguages;
        }

        /// <summary>
        /// Resolves both paths to full form and checks the prefix ignoring case. The separator
        /// appended to root stops a sibling folder such as "Resources2" from matching "Resources".
        /// For example, a name of "..\x" resolves beside the Resources folder and fails. Any
        /// exception, such as invalid path characters, gives false.
        /// </summary>
        private bool IsUnderRootFolder(string path)
        {
            try
            {
                string root = Path.GetFullPath(_rootFolder.Replace('\\', Path.DirectorySeparatorChar));
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    root += Path.DirectorySeparatorChar;
                return Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar)).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only for the one executable name tested below, when its file version under
        /// _rootFolder (plus the optional Path attribute) is below a fixed threshold. The Name
        /// attribute is required; a missing one throws to the caller.
        /// </summary>
        private bool ForceDownload(XmlNode node)
        {
            if (node == null)
                return false;

            String path = node.Attributes["Path"] == null? string.Empty: node.Attributes["Path"].Value;
            String name = node.Attributes["Name"].Value;
            if (string.Compare(name, "HPWarrantyChecker.exe", true) == 0)
            {
                try
                {
                    string filepath = null;
                    if (string.IsNullOrEmpty(path))
                    {
                        filepath = _rootFolder + name;
                    }
                    else if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        filepath = _rootFolder + path + Path.DirectorySeparatorChar.ToString() + name;
                    }
                    else
                    {
                        filepath = _rootFolder + path + name;
                    }
                    if (new Version(FileVersionInfo.GetVersionInfo(filepath).FileVersion) < new Version("5.13.1.1"))
                    {
                        return true;
                    }
                }
                catch
                {
                    //if can't get version, we should not download
                }
            }

            return false;
        }
    }
}
