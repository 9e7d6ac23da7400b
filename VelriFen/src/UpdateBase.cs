/*
 * Downloads a configuration cabinet from the server, unpacks it, checks the signature of the
 * configuration DLL inside, renames it with a fresh numeric suffix and loads it once into a static
 * field. LoadServerConfigFile then copies one named resource out of that assembly into a
 * MemoryStream for derived updaters. Derived classes override IsUpdateNeeded, Download, Install
 * and Close, and use the base helpers to evaluate XML dependency checks (file version, file or
 * folder, registry value or version, machine type) and to run or kill processes listed in post
 * nodes. ServerLocation must be set before the manifest is downloaded, because its setter builds
 * the cabinet URL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Security.Permissions;
using System.Threading;
using System.Xml;
using IXVEVO.SupportFramework.Common.Security;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.ServiceManager.Utilities;

namespace VelriFen
{
    public abstract class UpdateBase
    {
        /// <summary>
        /// Its file name without extension, appended to a fixed prefix, becomes the resource name
        /// that LoadServerConfigFile looks up.
        /// </summary>
        protected string _serverConfigFile;
        private string _serverLocation;
        /// <summary>
        /// Joined to relative paths by plain concatenation, so without a trailing separator the
        /// folder and file names run together.
        /// </summary>
        protected string _rootFolder;
        protected string _selrerixConfig;
        internal bool _updateNeeded;
        /// <summary>
        /// Set true when the cabinet download throws a WebException, and reset to false when the
        /// requested resource is absent.
        /// </summary>
        internal bool serverFail;
        /// <summary>
        /// Static and shared by all instances, so every constructor overwrites it with the same
        /// updater temp subfolder.
        /// </summary>
        protected static string configLocation;
        /// <summary>
        /// Cached for the whole process; once set, DownloadAndVerifyManifest returns true at once
        /// and no further download or rename happens.
        /// </summary>
        private static Assembly _ssfConfigAssembly;
        /// <summary>
        /// Makes the cleanup in OnUpdateCanceled run only on the first cancel.
        /// </summary>
        private bool canceled;

        internal event EventHandler CanceledEvent;

        public event WebDownloadEventHandler OnDownloadProgressChanged;

        /// <summary>
        /// Run targets that ProcessPost launched from a folder other than _rootFolder; Close
        /// deletes them.
        /// </summary>
        protected List<string> setupFiles = new List<string>();

        protected string ServerLocation
        {
            get
            {
                return this._serverLocation;
            }
            set
            {
                this._serverLocation = value;
                // Derives the cabinet URL from the server location, e.g. "srv/upd" gives
                // "srv/upd/SELRERIXConfig.cab".
                this._selrerixConfig = this._serverLocation + "/" + "SELRERIXConfig.cab";
            }
        }

        public UpdateBase()
        {
            UpdateBase.configLocation = Path.Combine(PathUtil.GetUpdaterTempPath(""), "VelriFen");
        }

        /// <summary>
        /// Returns true only when the configuration assembly is loaded, either from the cache or
        /// after download, unzip, signature check, rename and load succeed in that order; any
        /// failed step returns false.
        /// </summary>
        protected bool DownloadAndVerifyManifest()
        {
            try
            {
                if (UpdateBase._ssfConfigAssembly != null)
                    return true;
                if (!Directory.Exists(UpdateBase.configLocation))
                    Directory.CreateDirectory(UpdateBase.configLocation);
                string cabPath = Path.Combine(UpdateBase.configLocation, "SELRERIXConfig.cab");
                using (new ServerCertificateValidationScope(null))
                {
                    using (WebClient webClient = new WebClient())
                        webClient.DownloadFile(this._selrerixConfig, cabPath);
                }
                // An unzip failure returns false without setting an error code or error text.
                if (!WebUtil.UnzipFile(cabPath, UpdateBase.configLocation))
                    return false;
                string configPath = Path.Combine(UpdateBase.configLocation, "HP.SSF.Config.dll");
                // An unsigned DLL sets FileNotSigned and is not loaded; the cache stays null, so
                // the next call tries the whole download again.
                if (!WinTrust.VerifyHPSignature(configPath))
                {
                    SharedCommon.ErrorCode = StatusCodeEnum.FileNotSigned;
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("File not signed: " + configPath, DebugLog.IndentType.None);
                    return false;
                }
                // GetLoadedAssemblies first deletes every other file in the folder and returns
                // those it could not delete; GetMaxVersion picks one past their highest suffix, so
                // locked copies suffixed 1 and 3 give the new name suffix 4.
                string number = GetMaxVersion(GetLoadedAssemblies());
                string destFileName = Path.Combine(UpdateBase.configLocation, "HP.SSF.Config" + number + ".dll");
                // The fresh name avoids colliding with copies that could not be deleted; if the
                // name exists anyway, Move throws and the general catch returns false.
                File.Move(configPath, destFileName);
                // Assembly.LoadFile needs an absolute path, so the name is converted to the
                // platform separator and made full before loading.
                UpdateBase._ssfConfigAssembly = Assembly.LoadFile(Path.GetFullPath(destFileName.Replace('\\', Path.DirectorySeparatorChar)));
                return true;
            }
            catch (WebException ex)
            {
                // A message mentioning SSL is reported as a certificate error; any other web
                // failure is flagged as a config load error. Both cases mark serverFail.
                if (ex.Message.Contains("SSL"))
                    SharedCommon.ErrorCode = StatusCodeEnum.SSLCertificateError;
                else
                    Report.ErrorLoadServerConfigXMLFile = true;
                this.serverFail = true;
                SharedCommon.ErrorText = "<DownloadAndVerifyManifest>:" + ex.Message;
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("DownloadAndVerifyManifest: exception: " + ex.Message, DebugLog.IndentType.None);
                return false;
            }
            catch (Exception ex)
            {
                SharedCommon.ErrorText = "<DownloadAndVerifyManifest>:" + ex.Message;
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in DownloadAndVerifyManifest: " + ex.Message, DebugLog.IndentType.None);
                return false;
            }
        }

        /// <summary>
        /// Returns the resource bytes as a new MemoryStream, or null on download failure, missing
        /// resource or read error; a missing resource also clears _updateNeeded and serverFail.
        /// </summary>
        protected Stream LoadServerConfigFile()
        {
            // Only before anything is cached, tries to remove an unrenamed DLL left in the folder;
            // a failed delete is only logged.
            if (UpdateBase._ssfConfigAssembly == null && !SharedCommon.DeleteFile(Path.Combine(UpdateBase.configLocation, "HP.SSF.Config.dll"), false) && DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Fail to delete file: " + Path.Combine(UpdateBase.configLocation, "HP.SSF.Config.dll"), DebugLog.IndentType.None);
            if (!this.DownloadAndVerifyManifest())
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Download and verify manifest fail", DebugLog.IndentType.None);
                return null;
            }
            try
            {
                string name = "HP.SupportAssistant." + Path.GetFileNameWithoutExtension(this._serverConfigFile);
                using (Stream manifestResourceStream = UpdateBase._ssfConfigAssembly.GetManifestResourceStream(name))
                {
                    // A missing resource means no update rather than an error: both flags are
                    // cleared and null is returned.
                    if (manifestResourceStream == null)
                    {
                        this.serverFail = false;
                        this._updateNeeded = false;
                        return null;
                    }
                    // The resource is itself a resources stream, and its entry must use the same
                    // key as the outer resource name; a missing key throws and is caught below.
                    using (ResourceReader resourceReader = new ResourceReader(manifestResourceStream))
                    {
                        string type;
                        byte[] data;
                        resourceReader.GetResourceData(name, out type, out data);
                        // The bytes are wrapped in a new MemoryStream, so the stream stays
                        // readable after the reader and resource stream are disposed.
                        return new MemoryStream(data);
                    }
                }
            }
            catch (Exception ex)
            {
                SharedCommon.ErrorText = "<LoadServerConfigFile>:" + ex.Message;
                Report.ErrorLoadServerConfigXMLFile = true;
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in LoadServerConfigFile: " + ex.Message, DebugLog.IndentType.None);
                return null;
            }
        }

        /// <summary>
        /// Deletes every file in configLocation except the unrenamed DLL, and returns the names of
        /// those whose delete threw; the unrenamed DLL is never in the list.
        /// </summary>
        private List<string> GetLoadedAssemblies()
        {
            if (!Directory.Exists(UpdateBase.configLocation))
                Directory.CreateDirectory(UpdateBase.configLocation);
            DirectoryInfo directoryInfo = new DirectoryInfo(UpdateBase.configLocation);
            List<string> lockedFiles = new List<string>();
            foreach (FileSystemInfo file in directoryInfo.GetFiles())
            {
                if (!file.Name.Equals("HP.SSF.Config.dll"))
                {
                    try
                    {
                        File.Delete(UpdateBase.configLocation + "\\" + file.Name);
                        continue;
                    }
                    catch
                    {
                        lockedFiles.Add(file.Name);
                        continue;
                    }
                }
            }
            return lockedFiles;
        }

        /// <summary>
        /// Strips the fixed prefix and ".dll" from each name and treats an empty remainder as 0. An
        /// empty list gives "1", and a name that is not numeric makes Convert.ToInt32 throw to the
        /// caller.
        /// </summary>
        private string GetMaxVersion(List<string> fileNames)
        {
            int maxNumber = 0;
            for (int index = 0; index < fileNames.Count; ++index)
            {
                string number = fileNames[index].Replace("HP.SSF.Config", "").Replace(".dll", "");
                if (string.IsNullOrEmpty(number))
                    number = "0";
                int value = Convert.ToInt32(number);
                if (value > maxNumber)
                    maxNumber = value;
            }
            return (maxNumber + 1).ToString();
        }

        /// <summary>
        /// Does nothing when no handler is attached; otherwise passes the percentage wrapped in
        /// DownloadProgressChanged.
        /// </summary>
        internal void RaiseOnDownloadProgressChanged(int downloadPercentage)
        {
            if (this.OnDownloadProgressChanged == null)
                return;
            this.OnDownloadProgressChanged(this, new DownloadProgressChanged(downloadPercentage));
        }

        /// <summary>
        /// Base defaults report no update needed, a successful download and a passing install;
        /// derived updaters override them.
        /// </summary>
        internal virtual bool IsUpdateNeeded()
        {
            return false;
        }

        internal virtual StatusCodeEnum Download()
        {
            return StatusCodeEnum.Success;
        }

        internal virtual InstallStatus Install()
        {
            return InstallStatus.Pass;
        }

        /// <summary>
        /// Cleanup runs only on the first call: it resets the taskbar, deletes recorded setup files
        /// via Close, then sets the flag. CanceledEvent is raised on every call.
        /// </summary>
        internal void OnUpdateCanceled()
        {
            if (!this.canceled)
            {
                HPSATaskbarWrapper.SetTaskbar(HPSATaskbarWrapper.Status.DownloadAndInstall, 0);
                this.Close();
                this.canceled = true;
            }
            if (this.CanceledEvent == null)
                return;
            this.CanceledEvent(this, EventArgs.Empty);
        }

        /// <summary>
        /// Null or empty gives NoInstall. Fail, ExtractFailuare and Timeout overwrite each other,
        /// so the last one in the list wins, and Reboot only replaces Pass: [Reboot, Fail, Timeout]
        /// gives Timeout, [Pass, Reboot] gives Reboot, and [Fail, Reboot] gives Fail.
        /// </summary>
        protected InstallStatus GetInstallStatus(List<InstallStatus> statusList)
        {
            if (statusList == null || statusList.Count == 0)
                return InstallStatus.NoInstall;
            InstallStatus installStatus = InstallStatus.Pass;
            foreach (InstallStatus status in statusList)
            {
                if (status == InstallStatus.Fail)
                    installStatus = InstallStatus.Fail;
                else if (status == InstallStatus.ExtractFailuare)
                    installStatus = InstallStatus.ExtractFailuare;
                else if (status == InstallStatus.Timeout)
                    installStatus = InstallStatus.Timeout;
                else if (installStatus == InstallStatus.Pass && status == InstallStatus.Reboot)
                    installStatus = status;
            }
            return installStatus;
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.ControlThread)]
        protected bool CheckDepend(string type, string path, string name, string valueToCompare = null, bool notExistIsTrue = false, bool isVersionCheck = false)
        {
            try
            {
                // Type names are matched with exact case; an unknown type falls through to the
                // final return true.
                switch (type)
                {
                    case "FileVer":
                        if (string.IsNullOrEmpty(valueToCompare))
                        {
                            return false;
                        }
                        // With _rootFolder "C:\App\", path "bin" and name "a.dll", the separator
                        // is added to give "C:\App\bin\a.dll"; a path ending in "\" is used as is.
                        string filePath = string.IsNullOrEmpty(path) ? this._rootFolder + name : (!path.EndsWith("\\") ? this._rootFolder + path + "\\" + name : this._rootFolder + path + name);
                        if (!File.Exists(filePath))
                            return notExistIsTrue;
                        // Existence is tested on the original path, but when this is not a
                        // self-update the version of VelriFen.exe is read from the new updater
                        // instead.
                        if (string.Compare(name, "VelriFen.exe", true) == 0 && SharedCommon.NotSelfUpdate)
                            filePath = Program.newUpdater;
                        string fileVersion = FileVersionInfo.GetVersionInfo(filePath).FileVersion;
                        // A file with no version resource counts as passing.
                        if (string.IsNullOrEmpty(fileVersion))
                            return true;
                        string installedVersionString = fileVersion.Replace(",", ".").Replace(" ", "");
                        Version installedFileVersion = new Version(installedVersionString);
                        if (installedFileVersion.Revision == -1)
                            installedFileVersion = new Version(installedVersionString + ".0");
                        Version fileVersionToCompare = new Version(valueToCompare);
                        if (fileVersionToCompare.Revision == -1)
                            fileVersionToCompare = new Version(valueToCompare + ".0");
                        return isVersionCheck ? fileVersionToCompare > installedFileVersion : fileVersionToCompare <= installedFileVersion;
                    case "FileOrFolder":
                        string fileOrFolderPath;
                        if (string.IsNullOrEmpty(path))
                            fileOrFolderPath = this._rootFolder + name;
                        else if (!path.EndsWith("\\"))
                            fileOrFolderPath = this._rootFolder + path + "\\" + name;
                        else
                            fileOrFolderPath = this._rootFolder + path + name;
                        return this.IsFileOrFolderExist(fileOrFolderPath);
                    case "RegVer":
                        if (string.IsNullOrEmpty(valueToCompare))
                            return false;
                        // A sentinel default tells a missing value apart from an empty one; these
                        // versions are compared without padding.
                        string registryVersion = RegistryHelper.GetValueAsString(RegPaths.Local_HP + path, name, false, "KeyNotExist");
                        if (string.Compare(registryVersion, "KeyNotExist") == 0)
                            return notExistIsTrue;
                        Version installedRegVersion = new Version(registryVersion);
                        Version regVersionToCompare = new Version(valueToCompare);
                        return isVersionCheck ? installedRegVersion < regVersionToCompare : installedRegVersion >= regVersionToCompare;
                    case "Reg":
                        if (string.IsNullOrEmpty(valueToCompare))
                            return false;
                        string registryValue = RegistryHelper.GetValueAsString(RegPaths.Local_HP + path, name, false, "KeyNotExist");
                        if (string.Compare(registryValue, "KeyNotExist") == 0)
                            return notExistIsTrue;
                        // Registry values are compared case-insensitively.
                        return string.Compare(registryValue, valueToCompare, true) == 0;
                    case "PC":
                        // A value equal to "HP" returns the machine flag, "NonHP" returns its
                        // negation, and any other value passes.
                        return string.Compare("HP", valueToCompare, true) != 0 ? (string.Compare("NonHP", valueToCompare, true) != 0 ? true : !SharedCommon.IsHPMachine) : SharedCommon.IsHPMachine;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a malformed version string, makes the check fail.
                SharedCommon.ErrorText = "<UpdateBase_CheckDepend>: " + ex.Message;
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("CheckDepend: exception: " + ex.Message, DebugLog.IndentType.None);
                return false;
            }
            return true;
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.ControlThread)]
        protected bool VersionCheck(XmlNode node, string serVersion)
        {
            if (node == null)
                return true;
            string type = node.Attributes["Type"].Value;
            string path = node.Attributes["Path"] == null ? string.Empty : node.Attributes["Path"].Value;
            string name = node.Attributes["Name"].Value;
            return this.CheckDepend(type, path, name, serVersion, true, true);
        }

        /// <summary>
        /// Uses the same path-joining rule as CheckDepend but tests only for a file; a null node
        /// counts as present.
        /// </summary>
        protected bool IsFileExist(XmlNode node)
        {
            if (node == null)
                return true;
            string path = node.Attributes["Path"] == null ? string.Empty : node.Attributes["Path"].Value;
            string name = node.Attributes["Name"].Value;
            string filePath;
            if (string.IsNullOrEmpty(path))
                filePath = this._rootFolder + name;
            else if (!path.EndsWith("\\"))
                filePath = this._rootFolder + path + "\\" + name;
            else
                filePath = this._rootFolder + path + name;
            return File.Exists(filePath);
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.ControlThread)]
        protected bool DependsCheck(XmlNode dependsNode)
        {
            if (dependsNode == null)
                return true;
            bool passed = true;
            foreach (XmlNode node in dependsNode.SelectNodes("Check"))
            {
                string type = node.Attributes["Type"] == null ? string.Empty : node.Attributes["Type"].Value;
                string path = node.Attributes["Path"] == null ? string.Empty : node.Attributes["Path"].Value;
                string name = node.Attributes["Name"] == null ? string.Empty : node.Attributes["Name"].Value;
                string valueToCompare = string.Empty;
                if (string.Compare(type, "FileOrFolder", true) != 0)
                {
                    if (string.Compare(type, "Reg", true) == 0 || string.Compare(type, "PC", true) == 0)
                        valueToCompare = node.Attributes["Value"].Value;
                    else if (string.Compare(type, "RegVer", true) == 0 || string.Compare(type, "FileVer", true) == 0)
                        valueToCompare = node.Attributes["Version"].Value;
                }
                if (!this.CheckDepend(type, path, name, valueToCompare, false, false))
                {
                    passed = false;
                    break;
                }
            }
            return passed;
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.ControlThread)]
        protected virtual int ProcessPost(XmlNode postNode, string filePath = null, bool isKill = false)
        {
            if (postNode == null)
                return 0;
            if (filePath == null)
                filePath = this._rootFolder;
            if (isKill)
            {
                foreach (XmlNode selectNode in postNode.SelectNodes("Kill"))
                {
                    XmlAttribute nameAttribute = selectNode.Attributes["Name"];
                    XmlAttribute treeAttribute = selectNode.Attributes["Tree"];
                    if (nameAttribute != null)
                    {
                        bool tree = false;
                        if (treeAttribute != null && string.Compare(treeAttribute.Value, "true", true) == 0)
                            tree = true;
                        SharedCommon.KillTask(nameAttribute.Value, tree, true);
                        // A short pause follows each kill before the next node is handled.
                        Thread.Sleep(300);
                    }
                }
                return 0;
            }
            int exitCode = 0;
            foreach (XmlNode selectNode in postNode.SelectNodes("Run"))
            {
                XmlAttribute pathAttribute = selectNode.Attributes["Path"];
                XmlAttribute argsAttribute = selectNode.Attributes["Args"];
                XmlAttribute waitForExitAttribute = selectNode.Attributes["WaitForExit"];
                if (pathAttribute != null)
                {
                    string args = argsAttribute == null ? string.Empty : argsAttribute.Value;
                    // The wait is 30 minutes in manual mode and 60 otherwise; WaitForExit="false"
                    // passes -1.
                    int timeout = SharedCommon.ManulMode ? 1800000 : 3600000;
                    if (waitForExitAttribute != null && string.Compare(waitForExitAttribute.Value, "false", true) == 0)
                        timeout = -1;
                    string path = pathAttribute.Value;
                    if (!this.ValidatePathInConfig(path))
                        return -44;
                    // Only programs run from a folder other than _rootFolder are recorded for
                    // deletion by Close.
                    if (filePath != this._rootFolder)
                        this.setupFiles.Add(Path.Combine(filePath, path));
                    exitCode = SharedCommon.RunProcess(Path.Combine(filePath, pathAttribute.Value), true, args, timeout, true, true, "");
                }
            }
            return exitCode;
        }

        private bool ValidatePathInConfig(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            // Rejects empty paths, paths starting with a backslash and any path containing "..".
            return !path.StartsWith("\\") && !path.Contains("..");
        }

        private bool IsFileOrFolderExist(string path)
        {
            try
            {
                // GetAttributes throws for a missing path, which the catch turns into false.
                return (File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory ? Directory.Exists(path) : File.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes each recorded setup file but leaves the list as is, so a second call tries the
        /// same files again; it always returns true.
        /// </summary>
        internal virtual bool Close()
        {
            foreach (string file in this.setupFiles)
                SharedCommon.DeleteFile(file, true);
            return true;
        }

        public delegate void WebDownloadEventHandler(object sender, DownloadProgressChanged e);
    }
}
