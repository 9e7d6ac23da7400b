using System;
using System.Diagnostics;
using System.IO;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SupportFramework.Common.Utilities;

namespace IXVEVO.SUDFClient.Detector
{
    /// <summary>
    /// Decides whether an update the service offers for this PC is needed. An update that names
    /// no files is needed. Otherwise it is needed when one of its DetailFiles
    /// ("&lt;PROGRAMFILES&gt;\Vendor\App\app.exe") is installed in a version older than the
    /// update's; when none of them is installed there is nothing for it to update.
    /// </summary>
    internal class UpdateDetector
    {
        internal bool ValidateSUDFUpdate(SUDFUpdate update)
        {
            if (update == null)
            {
                return false;
            }
            if (update.DetailFiles == null || update.DetailFiles.Count == 0)
            {
                return true;
            }

            Version updateVersion;
            Version.TryParse(update.Version, out updateVersion);
            foreach (string detailFile in update.DetailFiles)
            {
                string path = GetLocalPath(detailFile);
                if (!File.Exists(path))
                {
                    continue;
                }
                Version installed;
                bool isCurrent = Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out installed)
                    && updateVersion != null && installed >= updateVersion;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Update]" + update.Title + ": " + path + " " + installed + (isCurrent ? " is current" : " is older"));
                }
                return !isCurrent;
            }
            return false;
        }

        /// <summary>
        /// "&lt;TOKEN&gt;\rest" with the token's folder (PathCreator) in its place.
        /// </summary>
        private static string GetLocalPath(string detailFile)
        {
            string path = detailFile;
            int end = detailFile.IndexOf('>');
            if (detailFile.StartsWith("<") && end > 0)
            {
                path = PathCreator.GetPath(detailFile.Substring(0, end + 1)) + detailFile.Substring(end + 1);
            }
            return path;
        }
    }
}
