using System;
using System.IO;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SupportFramework.Common.Utilities;
using Microsoft.Win32;

namespace IXVEVO.SUDFClient.Common
{
    /// <summary>
    /// The state of the running scan and the install's folders and server settings: the folders
    /// the updater and the link handler use, the servers under
    /// HKLM\SOFTWARE\MellaDor\HPActiveSupport\HPSF\SUDF.
    /// </summary>
    internal static class SharedCommon
    {
        private const string HPSFKey = @"MellaDor\HPActiveSupport\HPSF";

        internal static string Client { get; set; }

        internal static ScanTypeEnum ScanType { get; set; }

        internal static ScanModeEnum ScanMode { get; set; }

        internal static bool ForceDownloadMessageCab { get; set; }

        internal static int ProcessorCount
        {
            get { return Environment.ProcessorCount; }
        }

        internal static string ProgramFilesPath
        {
            get
            {
                string programRootPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                if (RegistryHelper.Set64BitPath().Length > 0 && !programRootPath.EndsWith("(x86)"))
                {
                    return programRootPath + " (x86)";
                }
                return programRootPath;
            }
        }

        /// <summary>
        /// Where the JSON of the scans is kept (…\ProgramData\MellaDor\HP Support Framework\Devices\).
        /// </summary>
        internal static string ProgramDataDeviceDirectory
        {
            get { return ToLocalPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\HP Support Framework\Devices\"); }
        }

        /// <summary>
        /// Where the messages' detection files are unpacked.
        /// </summary>
        internal static string SUDFDirectory
        {
            get { return ToLocalPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\HP Support Framework\Resources\SUDF\"); }
        }

        /// <summary>
        /// Where the messages' solutions (Message.cab) are unpacked: the support app's Solutions folder.
        /// </summary>
        internal static string HPSASolutionFolder
        {
            get { return ToLocalPath(ProgramFilesPath + @"\MellaDor\HP Support Framework\Solutions\"); }
        }

        /// <summary>
        /// The framework's Modules folder, which holds HPSFReport.exe.
        /// </summary>
        internal static string ModulesDirectory
        {
            get { return ToLocalPath(ProgramFilesPath + @"\MellaDor\HP Support Solutions\Modules\"); }
        }

        /// <summary>
        /// host[:port] of the update and message service.
        /// </summary>
        internal static string ServerHost
        {
            get { return Convert.ToString(RegistryHelper.GetLMSoftwareKeyValue(HPSFKey + @"\SUDF", "ServerHost")); }
        }

        /// <summary>
        /// Base URL of the messages' files; it ends with "/".
        /// </summary>
        internal static string ResourcesServerURL
        {
            get
            {
                string url = Convert.ToString(RegistryHelper.GetLMSoftwareKeyValue(HPSFKey + @"\SUDF", "ResourcesServerURL"));
                return url.EndsWith("/") ? url : url + "/";
            }
        }

        /// <summary>
        /// The support app's automatic install level (HPHC\Install), e.g. "1" to "3".
        /// </summary>
        internal static string AnalysisAutoInstall
        {
            get { return Convert.ToString(RegistryHelper.GetLMSoftwareKeyValue(@"MellaDor\HPActiveSupport\HPHC", "Install")); }
        }

        /// <summary>
        /// The use case a request names: the install's targeting override for the scan type
        /// (HPSF\Targeting, "UseCase" + type), else the client's name.
        /// </summary>
        internal static string GetUseCaseOverride(ScanTypeEnum scanType)
        {
            object useCase = RegistryHelper.GetLMSoftwareKeyValue(HPSFKey + @"\Targeting", "UseCase" + scanType);
            return useCase != null ? useCase.ToString() : Client;
        }

        /// <summary>
        /// A common resource is a package of files shared by the detections: it has no detection
        /// exe of its own.
        /// </summary>
        internal static bool IsCommonResource(SUDFMessage message)
        {
            return string.IsNullOrEmpty(message.DetectExe);
        }

        /// <summary>
        /// Publishes the active check's progress (percent) to HPSF\Progress\ActiveCheck.
        /// </summary>
        internal static void SetActiveCheckProgress(string percent)
        {
            SetProgressValue("ActiveCheck", percent);
        }

        /// <summary>
        /// Publishes whether a step of the active check succeeded, to HPSF\Progress\Step&lt;n&gt;.
        /// </summary>
        internal static void SetProgressResult(bool succeeded, int step)
        {
            SetProgressValue("Step" + step, succeeded ? "1" : "0");
        }

        private static void SetProgressValue(string name, string value)
        {
            try
            {
                string wow = RegistryHelper.Set64BitPath();
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\" + (wow.Length > 0 ? wow + "\\" : "") + HPSFKey + @"\Progress"))
                {
                    key.SetValue(name, value);
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("SetProgressValue: " + e.Message);
            }
        }

        /// <summary>
        /// The path with this system's directory separator.
        /// </summary>
        private static string ToLocalPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
