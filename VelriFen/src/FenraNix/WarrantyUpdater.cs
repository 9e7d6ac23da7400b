/*
 * Decides from the first Resource in a server XML file whether warranty files need updating, and
 * if so downloads one cab and extracts it into the Warranty folder. IsUpdateNeeded sets
 * _updateNeeded, which Download reads, so it must run first.
 */
using System;
using System.Xml;
using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen.FenraNix {
    internal class WarrantyUpdater : UpdateBase {
        internal WarrantyUpdater() {
            _serverConfigFile = "HPSF_Warranty.xml";
            ServerLocation = UpdaterConfig.UpdaterBaseURL;
            _rootFolder = SharedCommon.HPSAPath + @"Warranty\";
        }

        /// <summary>
        /// The absolute paths below all read the first Resource under HPSF_Resources only.
        /// </summary>
        internal override bool IsUpdateNeeded() {
            try {
                var stream = LoadServerConfigFile();
                if(stream == null) return false;

                var serverXmlDoc = new XmlDocument();
                serverXmlDoc.Load(stream);

                // Create DateTime from Throttling fields and check if it's expired and assume/set UpdateNeeded or not
                if(!XMLUtil.ThrottleDwnload(serverXmlDoc.DocumentElement.SelectSingleNode("/HPSF_Resources/Resource"))) {
                    return false;
                }

                var onDemandNode = serverXmlDoc.DocumentElement.SelectSingleNode("/HPSF_Resources/Resource/OnDemand");
                // On-demand, matched case-insensitively, turns the update off and clears the flag.
                if(onDemandNode != null && string.Compare(onDemandNode.InnerText, "True", true) == 0) {
                    _updateNeeded = false;
                    return false;
                }

                // A missing Version node throws here, and the catch below reports it as a config
                // load error.
                var serVersion         = serverXmlDoc.DocumentElement.SelectSingleNode("/HPSF_Resources/Resource/Version").InnerText;
                var serversVersionNode = serverXmlDoc.DocumentElement.SelectSingleNode("/HPSF_Resources/Resource/VersionCheck");
                // Both the version and the dependency checks must pass.
                _updateNeeded = VersionCheck(serversVersionNode, serVersion) &&
                                DependsCheck(serverXmlDoc.DocumentElement.SelectSingleNode("/HPSF_Resources/Resource/Depends"));
                return _updateNeeded;
            }
            catch(Exception e) {
                serverFail = true;
                Report.ErrorLoadServerConfigXMLFile = true;
                SharedCommon.ErrorText = "<WarrantyUpdater_IsUpdateNeeded>:" + e.Message;
                if(DebugLog.IsDebug) DebugLog.LogDebugMessage("IsWarrantyUpdateNeeded: exception: " + e.Message);
            }
            return false;
        }

        internal override StatusCodeEnum Download() {
            if(!_updateNeeded) {
                return StatusCodeEnum.Success;
            }

            var localhpwsdcabpath = SharedCommon.HPSAPath + @"Warranty\HPWSD.cab";
            // The cab is stored in the Warranty folder and extracted into that same folder.
            if(WebUtil.DownloadFileFromServer(UpdaterConfig.UpdaterBaseURL + "/HPWSD.cab", localhpwsdcabpath, true)) { // unzip new files into the current Warranty location
                if(WebUtil.UnzipFile(localhpwsdcabpath, SharedCommon.HPSAPath + "Warranty")) {
                    // The applied flag is set only after both the download and the extraction
                    // succeed.
                    SharedCommon.AppliedUpdates |= UpdateType.Warranty;
                    return StatusCodeEnum.Success;
                }
                else {
                    // The shared error code tells an unsigned file apart from other extraction
                    // failures.
                    if(SharedCommon.ErrorCode == StatusCodeEnum.FileNotSigned)
                        return StatusCodeEnum.FileNotSigned;
                    return StatusCodeEnum.ExtractFailuare;
                }
            }
            else {
                return StatusCodeEnum.DownloadFailure;
            }
        }
    }
}
