/*
 * Checks for, downloads and installs an upgrade package, keeping its state in a local XML file
 * that localXmlDoc mirrors. The constructor loads that file and reads Auto and Version.
 * IsUpdateNeeded fetches the server config, compares its Version with SharedCommon.HPSAVersion,
 * may replace localXmlDoc with the server copy, and saves Status. Download reads UpgradePack from
 * localXmlDoc, so it relies on that check having run. Install unpacks and runs the package and
 * records Result, Status and FailCount. Close saves the XML and deletes the package. .NET
 * Framework 4.5 may be fetched or installed first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using VelriFen.Utilities;
using System.Web;
using System.Windows.Forms;
using System.Management;
using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen
{
    class UpgradeUpdater : UpdateBase
    {
        /// <summary>
        /// Static, so an Auto value read by one instance is seen by all. It starts true and changes
        /// only when an Auto node is found in the local file or the server config.
        /// </summary>
        internal static bool AutoUpgradeAllowed = true;

        /// <summary>
        /// Persisted upgrade state: the Version, Auto, LastCheck, Status, Attempts, Result and
        /// FailCount nodes are read and written here through localXmlDoc.
        /// </summary>
        private string localUpgradeFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"MellaDor\HP Support Framework\Resources\Updater8\DORDALIO_Upgrade.xml");
        internal Version serVer;
        private XmlDocument localXmlDoc;
        private string tempPath = PathUtil.GetUpdaterTempPath("");
        private string localSetupFile;
        /// <summary>
        /// Package file name without its last four characters. Install uses it to find the folder
        /// the package unpacks into.
        /// </summary>
        private string softpaqName;
        /// <summary>
        /// downloadNet45 moves package progress into the upper half of the bar. needToInstallNet45
        /// defers the framework install to Install. net45RequreReboot turns a successful setup into
        /// Reboot.
        /// </summary>
        private bool downloadNet45 = false;
        private bool needToInstallNet45 = false;
        private bool net45RequreReboot = false;
        private bool canceled = false;

        private bool _closed = false;

        internal UpgradeUpdater()
        {
            _serverConfigFile = "DORDALIO_Upgrade.xml";
            // Picks the server base URL from UpgradeUtils.IsHPSA7.
            if (UpgradeUtils.IsHPSA7)
            {
                ServerLocation = UpdaterConfig.UpdaterBaseURL_7;
            }
            else
            {
                ServerLocation = UpdaterConfig.UpdaterBaseURL;
            }
            localXmlDoc = new XmlDocument();
            try
            {
                // The folder is created up front so later saves of localUpgradeFile have a
                // directory to write into.
                if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MellaDor\\HP Support Framework\\Resources\\Updater8"))
                {
                    Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MellaDor\\HP Support Framework\\Resources\\Updater8");
                }
                if (File.Exists(localUpgradeFile))
                {
                    localXmlDoc.Load(localUpgradeFile);
                    if (localXmlDoc.DocumentElement != null)
                    {
                        XmlNode auto = localXmlDoc.DocumentElement.SelectSingleNode("Auto");
                        if (auto != null)
                        {
                            // The comparison ignores case, so "true" or "TRUE" allows auto upgrade
                            // and any other text disallows it.
                            AutoUpgradeAllowed = string.Compare(auto.InnerText, "True", true) == 0;
                        }
                    }
                }
                // Also covers a missing file: an empty DORDALIO_Upgrade root is added so that
                // later DocumentElement lookups and node updates have a target.
                if (localXmlDoc.DocumentElement == null)
                {
                    SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "DORDALIO_Upgrade", null, localXmlDoc);
                    serVer = new Version("0.0.0.0");
                }
                else
                {
                    XmlNode versionNode = localXmlDoc.DocumentElement.SelectSingleNode("Version");
                    if (versionNode == null)
                        serVer = new Version("0.0.0.0");
                    else
                        serVer = new Version(localXmlDoc.DocumentElement.SelectSingleNode("Version").InnerText);
                }
            }
            catch (Exception ex)
            {
                // A malformed file or Version text ends here. The message is kept and construction
                // still goes on to hook the cancel handler.
                SharedCommon.ErrorText = "<UpgradeUpdater>:" + ex.Message;
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Exception loading localXmlDoc: " + ex.Message, DebugLog.IndentType.None);
            }
            // Stores a user cancel as a Result code in the XML.
            CanceledEvent += new EventHandler(UpgradeUpdater_CanceledEvent);
        }

        /// <summary>
        /// Returns the stored FailCount. It returns 0 when the node is missing, the text is not a
        /// number, or the document has no root, because the exception is swallowed.
        /// </summary>
        internal int GetFailCount()
        {
            try
            {
                XmlNode failCount = localXmlDoc.DocumentElement.SelectSingleNode("FailCount");
                return failCount == null ? 0 : int.Parse(failCount.InnerText);
            }
            catch { }
            return 0;
        }

        void UpgradeUpdater_CanceledEvent(object sender, EventArgs e)
        {
            // The canceled flag makes only the first cancel write Result; repeated cancel events
            // leave it unchanged.
            if (!canceled)
            {
                // Result holds a status code as its integer text, here the UserCancelled value.
                SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "Result",
                    ((int)StatusCodeEnum.UserCancelled).ToString(), localXmlDoc.DocumentElement);
                canceled = true;
            }
        }

        internal override bool IsUpdateNeeded()
        {
            // Outside manual mode, three or more failed installs stop the check before the try. No
            // network call is made and LastCheck and Status are not written. A manual run still
            // checks.
            if (!SharedCommon.ManulMode && GetFailCount() >= 3)
            {
                return false;
            }
            try
            {
                 // Eight date digits, a colon, then six time digits.
                 string now = DateTime.Now.ToString("yyyyMMdd:HHmmss");
                 if (DebugLog.IsDebug) DebugLog.LogDebugMessage("DORDALIO upgrade check datetime: " + now, DebugLog.IndentType.None);
                 SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "LastCheck", now, localXmlDoc.DocumentElement);
                // Parsed inside the try, so a malformed installed version ends in the catch with
                // Status Unknown.
                Version locVer = new Version(SharedCommon.HPSAVersion);
                //download the DORDALIOUpgrade.xml from server if there is network
                if (SharedCommon.IsNetworkAvailable) { 
                    Stream configFileStream = LoadServerConfigFile();
                    // A missing server stream means no update. Like every early return in this
                    // try, it still passes through the finally block.
                    if (configFileStream == null) return false;
                    XmlDocument serXmlDoc = new XmlDocument();
                    serXmlDoc.Load(configFileStream);
                    // XMLUtil.ThrottleDwnload gets the server root and can veto the update; a
                    // false result ends the check.
                    if (!XMLUtil.ThrottleDwnload(serXmlDoc.DocumentElement))
                    {
                        return false;
                    }
                    //if onDemand is set to True, the update will not be detected
                    XmlNode xn = serXmlDoc.DocumentElement.SelectSingleNode("OnDemand");
                    if (xn != null && string.Compare(xn.InnerText, "True", true) == 0)
                    {
                        return false;
                    }
                    // The Depends node is passed even when absent, leaving it to DependsCheck to
                    // decide how a null node counts.
                    if (!DependsCheck(serXmlDoc.DocumentElement.SelectSingleNode("Depends")))
                    {
                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Upgrade depends check fail.", DebugLog.IndentType.None);
                        return false;
                    }
                    // A server config without a Version node throws here and is treated as a
                    // server failure.
                    serVer = new Version(serXmlDoc.DocumentElement.SelectSingleNode("Version").InnerText);
                    XmlNode node = localXmlDoc.DocumentElement.SelectSingleNode("Version");
                    Version localVer = node == null ?
                        new Version("0.0.0.0")
                        : new Version(localXmlDoc.DocumentElement.SelectSingleNode("Version").InnerText);

                    // The update decision compares against the installed version, while the
                    // replacement below compares against the stored Version. Example: server 2.1,
                    // installed 2.0, stored 2.1 gives an update but keeps the stored document.
                    _updateNeeded = serVer > locVer;
                    //save the server config file as local file if the server's version is newer then local one
                    if (localXmlDoc.DocumentElement == null || serVer > localVer)
                        localXmlDoc = (XmlDocument)serXmlDoc.Clone();
                    XmlNode auto = serXmlDoc.DocumentElement.SelectSingleNode("Auto");
                    if (auto != null)
                    {
                        AutoUpgradeAllowed = string.Compare(auto.InnerText, "True", true) == 0;
                    }
                }
                else if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Network isn't available", DebugLog.IndentType.None);
                return _updateNeeded;
            }
            catch (Exception ex)
            {
                // Once serverFail is set, the finally block writes Status Unknown instead of
                // Pending or UpToDate.
                serverFail = true;
                Report.ErrorLoadServerConfigXMLFile = true;
                SharedCommon.ErrorText = "<UpgradeUpdater_IsUpdateNeeded>:" + ex.Message;
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Is DORDALIO upgrade needed: exception: " + ex.Message, DebugLog.IndentType.None);
            }
            finally
            {
                //update the update time and update status to local file
                string updateStatus = _updateNeeded ? "Pending" : "UpToDate";
                // Status is Pending or UpToDate, or Unknown after an exception.
                if (serverFail) { updateStatus = "Unknown"; }
                SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "Status", updateStatus, localXmlDoc.DocumentElement);
                // File security is applied only when the file is first created; later saves
                // overwrite the existing file.
                if (!File.Exists(localUpgradeFile))
                {
                    localXmlDoc.Save(localUpgradeFile);
                    SharedCommon.AddFileSecurity(localUpgradeFile);
                }
                else
                {
                    localXmlDoc.Save(localUpgradeFile);
                }
            }
            // Reached only after the catch has run; every return inside the try leaves the method
            // earlier.
            return false;
        }

        internal override StatusCodeEnum Download()
        {
            // With no update pending there is nothing to fetch, and this is reported as Success.
            if (!_updateNeeded)
            {
                return StatusCodeEnum.Success;
            }

            downloadNet45 = false;
            needToInstallNet45 = false;
            net45RequreReboot = false;
            // IsHPSA7 without .NET 4.5 or higher: automatic runs download and install the
            // framework now. Manual runs only download it and set needToInstallNet45 so that
            // Install runs it. A reboot-needed result does not stop the package download.
            if (UpgradeUtils.IsHPSA7 && !NetVersion.Is45orHigherInstalled())
            {
                if (!SharedCommon.ManulMode)
                {
                    // Download & Install .Net Framwork 4.5:
                    StatusCodeEnum status = DownloadAndInstallNet45();
                    if (status == StatusCodeEnum.InstallNet45Failure || status == StatusCodeEnum.DownloadNet45Failure)
                    {
                        return status;
                    }
                }
                else //in manual mode, only download .net 4.5 here; it is installed later
                {
                    StatusCodeEnum status = DownloadAndInstallNet45(1);
                    if (status == StatusCodeEnum.DownloadNet45Failure)
                    {
                        return status;
                    }
                    needToInstallNet45 = true;
                }
            }

            //update the attempts
            XmlNode Attempts = localXmlDoc.DocumentElement.SelectSingleNode("Attempts");
            // Counts download starts: a missing node becomes 1, and a stored 2 becomes 3.
            int attempt = Attempts == null ? 1 : int.Parse(Attempts.InnerText) + 1;
            SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "Attempts", attempt.ToString(), localXmlDoc.DocumentElement);

            StatusCodeEnum resultCode = StatusCodeEnum.DownloadFailure;
            // Fallback name, replaced below once UpgradePack supplies the real package name.
            localSetupFile = Path.Combine(tempPath, "sphpsa.exe");
            

            try
            {
                string uri = localXmlDoc.DocumentElement.SelectSingleNode("UpgradePack").InnerText;
                // Takes the text after the last '/'. For example, .../sp12345.exe gives
                // sp12345.exe, and the next step cuts the last four characters to leave sp12345.
                softpaqName = uri.Substring(uri.LastIndexOf('/') + 1).TrimEnd();
                localSetupFile = Path.Combine(tempPath, softpaqName);
                softpaqName = softpaqName.Substring(0, softpaqName.Length - 4);

                string serviceUrlPrefix = string.Empty;
                if (SharedCommon.ManulMode)
                {
                    // In manual mode the service call can supply a download host prefix through
                    // serviceUrlPrefix; the call's return value is not used here.
                    string md5ServiceUrl =  localXmlDoc.DocumentElement.SelectSingleNode("Md5ServiceURL") == null ? string.Empty : localXmlDoc.DocumentElement.SelectSingleNode("Md5ServiceURL").InnerText;
                    MD5ServiceUtil tempMD5 = new MD5ServiceUtil();
                    tempMD5.GetCheckSum(md5ServiceUrl, "ob-146222-1", out serviceUrlPrefix);
                }

                string DownLoadSoftpaqURLPrefix = string.Empty;
                if (string.IsNullOrEmpty(serviceUrlPrefix) || serviceUrlPrefix.Contains("ftp.hp.com"))
                {
                    DownLoadSoftpaqURLPrefix = "http://" + SharedCommon.SoftPaqFtpAddress;
                }
                else
                {
                    DownLoadSoftpaqURLPrefix = serviceUrlPrefix;
                }
                if (DownLoadSoftpaqURLPrefix.EndsWith("/"))
                {
                    DownLoadSoftpaqURLPrefix = DownLoadSoftpaqURLPrefix.Remove(DownLoadSoftpaqURLPrefix.Length - 1);
                }

                // Only URLs that start with the fixed FTP host under ftp, http or https have that
                // part swapped for the prefix. Any other URL is used as given.
                if (uri.StartsWith("ftp://ftp.hp.com"))
                {
                    uri = uri.Replace("ftp://ftp.hp.com", DownLoadSoftpaqURLPrefix);
                }
                else if (uri.StartsWith("http://ftp.hp.com"))
                {
                    uri = uri.Replace("http://ftp.hp.com", DownLoadSoftpaqURLPrefix);
                }
                else if (uri.StartsWith("https://ftp.hp.com"))
                {
                    uri = uri.Replace("https://ftp.hp.com", DownLoadSoftpaqURLPrefix);
                }

                // Adds the tracking query, for example ?source=DORDALIO&auto=1 on an automatic
                // run.
                uri += GetTrackQueryString();

                bool flag = false;
                // Manual mode tries the progress-reporting downloader first.
                // DownloadFileFromServer runs only if that attempt fails or the run is automatic.
                if (SharedCommon.ManulMode)
                {
                    WebUtil.downloader = new WebDownloader(SharedCommon.ManulMode);
                    WebUtil.downloader.OnDownloadProgress += downloader_OnDownloadProgressDORDALIO;
                    WebUtil.downloader.FtpTrackingNeeded = true;
                    flag = WebUtil.DownloadFileFromServer2(uri, localSetupFile, true);
                }
                if (flag || WebUtil.DownloadFileFromServer(uri, localSetupFile, true))
                {
                    // A download reported as done but with no file on disk is stored as
                    // UpdaterSetupIsNull and falls through to return DownloadFailure.
                    if (!File.Exists(localSetupFile))
                    {
                        SharedCommon.AddOrUpdateXmlNode(
                            ref localXmlDoc, "Result",
                            ((int)StatusCodeEnum.UpdaterSetupIsNull).ToString(), localXmlDoc.DocumentElement);
                    }
                    else
                    {
                        // An unsigned package makes Download return FileNotSigned, sets
                        // SharedCommon.ErrorCode, and records DownloadFailureDueToInvalidCert as
                        // Result.
                        if (!IXVEVO.SupportFramework.Common.Security.WinTrust.VerifyHPSignature(localSetupFile))
                        {
                            SharedCommon.ErrorCode = StatusCodeEnum.FileNotSigned;
                            SharedCommon.AddOrUpdateXmlNode(
                                    ref localXmlDoc, "Result",
                                    ((int)StatusCodeEnum.DownloadFailureDueToInvalidCert).ToString(), localXmlDoc.DocumentElement);
                            return StatusCodeEnum.FileNotSigned;
                        }
                        else
                        {
                            return StatusCodeEnum.Success;
                        }
                    }
                }
                else
                {
                    SharedCommon.AddOrUpdateXmlNode(
                        ref localXmlDoc, "Result",
                        ((int)StatusCodeEnum.DownloadFailure).ToString(), localXmlDoc.DocumentElement);
                }
            }
            catch (Exception ex)
            {
                // Any exception here, such as one from a missing UpgradePack node, is returned as
                // UnKnownException.
                resultCode = StatusCodeEnum.UnKnownException;
                SharedCommon.ErrorText = "<UpgradeUpdater_Download>:" + ex.Message;
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("UpgradeUpdater_Download: exception: " + ex.Message, DebugLog.IndentType.None);
            }
            return resultCode;
        }

        //choice: 0: download and install  1: download only (manual mode)  2: install only
        internal StatusCodeEnum DownloadAndInstallNet45(int choice = 0)
        {
            // Net45Install is flagged as needed on every call. AppliedUpdates gets it only after
            // exit code 0 or RebootNeeded.
            StatusCodeEnum status = StatusCodeEnum.Success;
            SharedCommon.NeededUpdates |= UpdateType.Net45Install;
            string localPath = Path.Combine(tempPath, "NetFramework45.exe");

            bool downloaded = false;
            // Choice 1 counts only in manual mode and returns Success as soon as the file arrives.
            // A failed download, or choice 1 outside manual mode, ends as DownloadNet45Failure.
            if (choice == 1 && SharedCommon.ManulMode)
            {
                downloadNet45 = true;
                WebUtil.downloader = new WebDownloader(SharedCommon.ManulMode);
                WebUtil.downloader.OnDownloadProgress += downloader_OnDownloadProgressNet45;
                if (WebUtil.DownloadFileFromServer2("https://go.microsoft.com/fwlink/?LinkId=225702", localPath, false))
                {
                    downloaded = true;                  
                    return status;
                }
            }
            else if (choice == 0)
            {
                downloaded = WebUtil.DownloadFileFromServer("https://go.microsoft.com/fwlink/?LinkId=225702", localPath, false);
            }
          
            // Choice 2 runs the installer already at localPath, which is the file a prior choice-1
            // call saved in the temp folder.
            if (choice == 2 || downloaded == true)
            {
                // Runs the framework installer quietly without restarting. RebootNeeded maps to
                // Net45RequireReboot, and any other nonzero exit code maps to InstallNet45Failure.
                int exitCode = SharedCommon.RunProcess(localPath, true, "/q /norestart", 0, false, true, "");
                if (exitCode == (int)StatusCodeEnum.RebootNeeded)
                {
                    status = StatusCodeEnum.Net45RequireReboot;
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Requires reboot after install .Net Framework 4.5", DebugLog.IndentType.None);
                    SharedCommon.AppliedUpdates |= UpdateType.Net45Install;
                    net45RequreReboot = true;
                }
                else if (exitCode != 0)
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage(exitCode.ToString(), DebugLog.IndentType.None);
                    status = StatusCodeEnum.InstallNet45Failure;
                    Report.ExeReturnCodes = exitCode.ToString();
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Install .Net Framework 4.5 Failure", DebugLog.IndentType.None);
                }
                else
                {
                    status = StatusCodeEnum.Success;
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Install .Net Framework 4.5 successful", DebugLog.IndentType.None);
                    SharedCommon.AppliedUpdates |= UpdateType.Net45Install;
                }
            }
            else
            {
                status = StatusCodeEnum.DownloadNet45Failure;
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Download .Net Framework 4.5 Failure", DebugLog.IndentType.None);
            }
            return status;
        }

        private void downloader_OnDownloadProgressNet45(object sender, WebDownloader.DownloadProgress e)
        {
            // The framework download fills the first half of the bar, so 40% is reported as 20.
            this.RaiseOnDownloadProgressChanged(e.ProgressPercentage / 2);
        }

     private void downloader_OnDownloadProgressDORDALIO(object sender, WebDownloader.DownloadProgress e)
        {
            if (downloadNet45)
            {
                // After a framework download, the package fills the second half of the bar: 40% is
                // reported as (100+40)/2 = 70.
                this.RaiseOnDownloadProgressChanged((100 + e.ProgressPercentage) / 2);
            }
            else
            {
                this.RaiseOnDownloadProgressChanged(e.ProgressPercentage);
            }
        }

        internal override InstallStatus Install()
        {
            InstallStatus status = InstallStatus.NoInstall;
            // A framework install deferred from a manual Download runs first, and its failure ends
            // Install before the package runs. On a reboot need, the setup result still decides,
            // and net45RequreReboot turns a later Pass into Reboot.
            if (needToInstallNet45)
            {
                StatusCodeEnum installNet45Result = DownloadAndInstallNet45(2);
                if (installNet45Result == StatusCodeEnum.Net45RequireReboot)
                {
                    status = InstallStatus.Reboot;
                }
                else if (installNet45Result == StatusCodeEnum.InstallNet45Failure)
                {
                    status = InstallStatus.Fail;
                    return status;
                }
                else
                {
                    status = InstallStatus.Pass;
                }                
            }
            int setupResultCode = -1;
            int setupTimeout = (SharedCommon.ManulMode == true) ? 1800000 : 7200000;  //30 min for  manual mode; 2hour for other mode
            // First the package is unpacked. The three codes below mean extraction failed, and
            // then the setup is not started.
            setupResultCode = SharedCommon.RunProcess(localSetupFile, true, "-extract -s", 0, true, false, "");

            //when extract softpaq error, error code is -100 or 98902 or 98903
            if (setupResultCode == (int)StatusCodeEnum.WrongParameter
                || setupResultCode == (int)StatusCodeEnum.WrongTrustCerInSoftpaq
                || setupResultCode == (int)StatusCodeEnum.NotOPSUpdaterSoftpaq)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Extract softpaq error code: " + setupResultCode, DebugLog.IndentType.None);
                status = InstallStatus.Fail;
                Report.ExeReturnCodes = setupResultCode.ToString();
            }
            else
            {
                // Mono has no system directory: the softpaq unpacks under this host's root
                string systemRoot = Environment.SystemDirectory == "" ? "/" : Path.GetPathRoot(Environment.SystemDirectory);
                // For example, with system directory C:\Windows\system32 and softpaqName sp12345,
                // this is C:\SWSETUP\sp12345\Setup.exe. It runs with -s, and that folder is passed
                // as the last argument.
                string Setup = systemRoot + @"SWSETUP\" + softpaqName + @"\Setup.exe";
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Start setup: " + Setup, DebugLog.IndentType.None);
                setupResultCode = SharedCommon.RunProcess(
                    systemRoot + @"SWSETUP\" + softpaqName + @"\Setup.exe", true, "-s", setupTimeout,
                    true, false, systemRoot + @"SWSETUP\" + softpaqName);
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("End setup: " + setupResultCode, DebugLog.IndentType.None);
                // The raw setup exit code is stored as Result before it is mapped to an
                // InstallStatus.
                SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "Result", setupResultCode.ToString(), localXmlDoc.DocumentElement);
                if (setupResultCode == 0)
                {
                    status = InstallStatus.Pass;

                    if (net45RequreReboot) { status = InstallStatus.Reboot; }
                }
                else if (setupResultCode == (int)StatusCodeEnum.RebootNeeded)
                {
                    status = InstallStatus.Reboot;
                }
                else if (setupResultCode == (int)StatusCodeEnum.COMMAND_TIMEOUT)
                {
                    status = InstallStatus.Timeout;
                }
                else
                {
                    status = InstallStatus.Fail;
                    Report.ExeReturnCodes = setupResultCode.ToString();
                }
            }
            //update the update state in local DORDALIO_Upgrade.xml
            if (status == InstallStatus.Pass)
            {
                // Pass and Reboot are saved as Pass and PassReboot. Timeout and every other
                // outcome count as Fail and add one to FailCount.
                SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "Status", "Pass", localXmlDoc.DocumentElement);
            }
            else if (status == InstallStatus.Reboot)
            {
                SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "Status", "PassReboot", localXmlDoc.DocumentElement);
            }
            else
            {
                SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "Status", "Fail", localXmlDoc.DocumentElement);

                //add fail count to local file
                XmlNode failCount = localXmlDoc.DocumentElement.SelectSingleNode("FailCount");
                // For example, a stored 2 becomes 3, which makes IsUpdateNeeded refuse later
                // automatic checks.
                int fail = failCount == null ? 1 : int.Parse(failCount.InnerText) + 1;
                SharedCommon.AddOrUpdateXmlNode(ref localXmlDoc, "FailCount", fail.ToString(), localXmlDoc.DocumentElement);
            }
            return status;
        }

        internal override bool Close()
        {
            // Only the first call saves and deletes; later calls return true. Save errors are
            // ignored so the package is still deleted, and the result reflects only the delete.
            if (!_closed)
            {
                try
                {
                    localXmlDoc.Save(localUpgradeFile);
                }
                catch { }

                _closed = true;
                return SharedCommon.DeleteFile(localSetupFile, true);
            }
            return true;
        }
        private string GetTrackQueryString()
        {
            // Marks the request as automatic (1) unless the run is in manual mode (0).
            string auto = SharedCommon.ManulMode ? "0" : "1";
            return "?source=DORDALIO&auto=" + auto;
        }
    }
}
