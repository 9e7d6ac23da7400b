using System;
using System.Net;
using System.Web.Script.Serialization;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.ServiceManager.Utilities;

namespace VelriFen
{
    /// <summary>
    /// Asks the MD5 service about a softpaq: its checksum, and where to download it from.
    /// </summary>
    class MD5ServiceUtil
    {
        /// <summary>
        /// The softpaq's MD5, or null; urlPrefix is the download server the service names, or
        /// empty when the service cannot be reached.
        /// </summary>
        internal string GetCheckSum(string serviceUrl, string softpaqId, out string urlPrefix)
        {
            urlPrefix = string.Empty;
            if (string.IsNullOrEmpty(serviceUrl))
            {
                return null;
            }
            try
            {
                using (new ServerCertificateValidationScope(null))
                using (var client = new WebClient())
                {
                    var answer = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, string>>(
                        client.DownloadString(serviceUrl + "?id=" + Uri.EscapeDataString(softpaqId)));
                    string prefix;
                    string md5;
                    urlPrefix = answer.TryGetValue("UrlPrefix", out prefix) ? prefix ?? string.Empty : string.Empty;
                    return answer.TryGetValue("Md5", out md5) ? md5 : null;
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("GetCheckSum: " + e.Message);
                return null;
            }
        }
    }
}
