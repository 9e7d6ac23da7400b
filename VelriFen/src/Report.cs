using System;
using System.Net;
using System.Text;
using System.Windows.Forms;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.ServiceManager.Utilities;

namespace VelriFen
{
    /// <summary>
    /// The run's usage report: PostIISLog sends the result with what the run needed and applied
    /// as one request to the updater server's report page (its IIS log keeps it), and makes it
    /// the run's status.
    /// </summary>
    static class Report
    {
        /// <summary>
        /// The status of the run, which a windowed run returns as its exit code.
        /// </summary>
        internal static int CurrentStatus { get; set; }

        internal static string ExeReturnCodes = string.Empty;
        internal static string HpsaOld = string.Empty;
        internal static string Akamai = string.Empty;
        internal static bool ErrorLoadServerConfigXMLFile;
        internal static int selfDownloadStatus;

        /// <summary>
        /// This PC's product number and line (its device record).
        /// </summary>
        internal static string ProductNumber
        {
            get { return RegistryHelper.GetValueAsString(RegPaths.Local_HPActiveSupport + "\\Devices", "ProductNumber"); }
        }

        internal static string ProductLineCode
        {
            get { return RegistryHelper.GetValueAsString(RegPaths.Local_HPActiveSupport + "\\Devices", "ProductLineCode"); }
        }

        internal static bool IsHPMachine
        {
            get { return SharedCommon.IsHPMachine; }
        }

        internal static int PostIISLog(StatusCodeEnum status, short needed, short applied, string error, string serverVersion = "", string currentVersion = "")
        {
            CurrentStatus = (int)status;
            var query = new StringBuilder("?Status=" + (int)status)
                .Append("&Mode=").Append(Uri.EscapeDataString(SharedCommon.Mode ?? string.Empty))
                .Append("&Manual=").Append(SharedCommon.ManulMode ? 1 : 0)
                .Append("&Needed=").Append(needed)
                .Append("&Applied=").Append(applied)
                .Append("&Updater=").Append(Application.ProductVersion)
                .Append("&SSF=").Append(RegistryHelper.GetValueAsString(RegPaths.Local_SELRERIX, "Version"))
                .Append("&HPSA=").Append(SharedCommon.HPSAVersion)
                .Append("&HpsaOld=").Append(HpsaOld)
                .Append("&SrvVer=").Append(serverVersion)
                .Append("&CurVer=").Append(currentVersion)
                .Append("&ExeCodes=").Append(ExeReturnCodes)
                .Append("&SelfDownload=").Append(selfDownloadStatus)
                .Append("&ConfigError=").Append(ErrorLoadServerConfigXMLFile ? 1 : 0)
                .Append("&Akamai=").Append(Akamai)
                .Append("&PN=").Append(Uri.EscapeDataString(ProductNumber))
                .Append("&Error=").Append(Uri.EscapeDataString(error ?? string.Empty));
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(UpdaterConfig.UpdaterBaseURL + "/report.html" + query);
                request.Timeout = 10000;
                using (new ServerCertificateValidationScope(null))
                using (request.GetResponse())
                {
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("PostIISLog: " + e.Message);
            }
            return (int)status;
        }
    }
}
