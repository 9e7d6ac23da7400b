/*
 * Checks for, downloads and installs one patch through the UpdateBase steps, which are meant to
 * run in order. IsUpdateNeeded keeps the server's Resource node and sets _updateNeeded. Download
 * builds the cab path from the node's Name and fetches the cab. Install extracts it and runs Post,
 * and Close deletes the temporary folder. A later step does nothing when an earlier one found no
 * update.
 */
using System;
using System.IO;
using System.Xml;

namespace VelriFen
{
    /// <summary>
    /// A patch of the framework (SELRERIX_Patch.xml) or of the support app (DORDALIO_Patch.xml):
    /// the server names the patch's Version, Depends and Post; it is needed when the installed
    /// patch level (PatchVersion of HPActiveSupport or of SELRERIX, else their Version) is older. Its cab is
    /// extracted to a temporary folder and its Post install runs from there.
    /// </summary>
    internal class PatchUpdater : UpdateBase
    {
        /// <summary>
        /// Set when a patch failed to install, so the window tells the user.
        /// </summary>
        internal static bool ShowFailedPopup { get; private set; }

        /// <summary>
        /// Chooses the server file, install root, registry key and UpdateType flag used by every
        /// step.
        /// </summary>
        internal bool IsHpsaPatch { get; private set; }

        private XmlNode _patchNode;
        private string _cabFile;
        private string _unzipFolder;

        internal PatchUpdater(bool isHpsaPatch)
        {
            IsHpsaPatch = isHpsaPatch;
            _serverConfigFile = isHpsaPatch ? "DORDALIO_Patch.xml" : "SELRERIX_Patch.xml";
            // The server is fixed here, so UpgradeUtils.IsHPSA7 must be set before construction.
            ServerLocation = UpgradeUtils.IsHPSA7 ? UpdaterConfig.UpdaterBaseURL_7 : UpdaterConfig.UpdaterBaseURL;
            _rootFolder = isHpsaPatch ? SharedCommon.HPSAPath : SharedCommon.UpdaterPath;
        }

        private string PatchKey
        {
            get { return IsHpsaPatch ? RegPaths.Local_HPActiveSupport : RegPaths.Local_SELRERIX; }
        }

        internal override bool IsUpdateNeeded()
        {
            try
            {
                Stream stream = LoadServerConfigFile();
                if (stream == null)
                {
                    return false;
                }
                var serverXmlDoc = new XmlDocument { XmlResolver = null };
                serverXmlDoc.Load(stream);
                XmlNode node = serverXmlDoc.DocumentElement.SelectSingleNode("Resource");
                // There is no patch this run when the Resource node is missing or its ThrottleDate
                // is still ahead.
                if (node == null || !XMLUtil.ThrottleDwnload(node))
                {
                    return false;
                }
                Version installed = new Version(IsHpsaPatch ? SharedCommon.HPSAPatchVersion
                    : RegistryHelper.GetValueAsString(PatchKey, "PatchVersion", false, RegistryHelper.GetValueAsString(PatchKey, "Version", false, "0.0.0.0")));
                // A missing Version element throws here as well and is also treated as a server
                // failure.
                _updateNeeded = new Version(node["Version"].InnerText) > installed && DependsCheck(node.SelectSingleNode("Depends"));
                if (_updateNeeded)
                {
                    _patchNode = node;
                    SharedCommon.NeededUpdates |= IsHpsaPatch ? UpdateType.Upgrade : UpdateType.SSFComponent;
                }
                return _updateNeeded;
            }
            catch (Exception e)
            {
                // Any failure while reading or parsing counts as a server-config error and yields
                // no update.
                serverFail = true;
                Report.ErrorLoadServerConfigXMLFile = true;
                SharedCommon.ErrorText = "<PatchUpdater_IsUpdateNeeded>:" + e.Message;
                return false;
            }
        }

        internal override StatusCodeEnum Download()
        {
            return Download(false);
        }

        internal StatusCodeEnum Download(bool checkOnly)
        {
            // A check-only call reports Success without touching the disk.
            if (checkOnly || !_updateNeeded)
            {
                return StatusCodeEnum.Success;
            }
            _unzipFolder = PathUtil.GetUpdaterTempPath(_rootFolder);
            // The cab goes into the folder it is later extracted into, so deleting that one folder
            // in Close removes both.
            _cabFile = _unzipFolder + _patchNode["Name"].InnerText + ".cab";
            if (WebUtil.DownloadFileFromServer(ServerLocation + "/" + _patchNode["Name"].InnerText + ".cab", _cabFile, true))
            {
                return StatusCodeEnum.Success;
            }
            // FileNotSigned, which WebUtil signals through SharedCommon.ErrorCode, is kept apart
            // from other download failures.
            return SharedCommon.ErrorCode == StatusCodeEnum.FileNotSigned ? StatusCodeEnum.FileNotSigned : StatusCodeEnum.DownloadFailure;
        }

        internal override InstallStatus Install()
        {
            // _cabFile stays null until a real download has begun, so a check-only run installs
            // nothing.
            if (!_updateNeeded || _cabFile == null)
            {
                return InstallStatus.NoInstall;
            }
            if (!WebUtil.UnzipFile(_cabFile, _unzipFolder))
            {
                ShowFailedPopup = true;
                return InstallStatus.ExtractFailuare;
            }
            int code = ProcessPost(_patchNode.SelectSingleNode("Post"), _unzipFolder, false);
            // Both a clean exit and RebootNeeded count as installed, and PatchVersion is recorded
            // so the next IsUpdateNeeded compares against the new level.
            if (code == 0 || code == (int)StatusCodeEnum.RebootNeeded)
            {
                RegistryHelper.SetValue(PatchKey, "PatchVersion", _patchNode["Version"].InnerText);
                SharedCommon.AppliedUpdates |= IsHpsaPatch ? UpdateType.Upgrade : UpdateType.SSFComponent;
                SharedCommon.HPSAPatchInstalled |= IsHpsaPatch;
                return code == 0 ? InstallStatus.Pass : InstallStatus.Reboot;
            }
            ShowFailedPopup = true;
            Report.ExeReturnCodes = code.ToString();
            // Any other exit code is kept for the report, and COMMAND_TIMEOUT is the only one that
            // maps to Timeout.
            return code == (int)StatusCodeEnum.COMMAND_TIMEOUT ? InstallStatus.Timeout : InstallStatus.Fail;
        }

        internal override bool Close()
        {
            // The base class is closed first, then the temporary folder is deleted if Download
            // created it.
            base.Close();
            if (_unzipFolder != null)
            {
                SharedCommon.DeleteFolder(_unzipFolder);
            }
            return true;
        }
    }
}
