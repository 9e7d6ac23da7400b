/*
 * Downloads files from the updater's server into local paths, creating the target folder first,
 * and can check the vendor's signature afterwards, deleting a file that fails.
 * DownloadFileFromServer downloads synchronously and turns any exception into false, setting
 * SharedCommon.ErrorText. DownloadFileFromServer2 goes through the shared downloader field, which
 * must be assigned before the call. UnzipFile extracts a cabinet only after its signature passes,
 * and ServerFileExists sends a HEAD request to learn whether a language's translation cabinet is
 * on the server.
 */
using System;
using System.IO;
using System.Net;
using IXVEVO.SupportFramework.Common.Security;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.ServiceManager.Utilities;

namespace VelriFen
{
    /// <summary>
    /// Downloads from the updater's server; a signed download must carry the vendor's signature.
    /// </summary>
    static class WebUtil
    {
        /// <summary>
        /// The download a window shows the progress of.
        /// </summary>
        internal static WebDownloader downloader;

        internal static bool DownloadFileFromServer(string url, string localPath, bool verifySign)
        {
            try
            {
                CreateFolderOf(localPath);
                using (new ServerCertificateValidationScope(null))
                using (var client = new WebClient())
                {
                    client.DownloadFile(url, localPath);
                }
                // Verify runs only after a complete download; with verifySign false it returns
                // true without checking anything.
                return Verify(localPath, verifySign);
            }
            catch (Exception e)
            {
                SharedCommon.ErrorText = "<DownloadFileFromServer>:" + url + ": " + e.Message;
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("DownloadFileFromServer " + url + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Downloads through WebUtil.downloader, which reports the progress.
        /// </summary>
        internal static bool DownloadFileFromServer2(string url, string localPath, bool verifySign)
        {
            CreateFolderOf(localPath);
            // The && skips the signature check when the download failed or was stopped; on a
            // timeout Download returns false without setting ErrorText.
            return downloader.Download(url, localPath) && Verify(localPath, verifySign);
        }

        /// <summary>
        /// Extracts a signed cabinet into the folder; a cabinet without the vendor's signature is
        /// refused (SharedCommon.ErrorCode FileNotSigned).
        /// </summary>
        internal static bool UnzipFile(string cabFile, string destination)
        {
            if (!WinTrust.VerifyHPSignature(cabFile))
            {
                // ErrorCode is set only on this refusal; a failed extraction returns false without
                // it.
                SharedCommon.ErrorCode = StatusCodeEnum.FileNotSigned;
                return false;
            }
            FileLoadResult result;
            return FileHelper.Uncompress(cabFile, destination, out result);
        }

        /// <summary>
        /// Whether the server has the translations of the language.
        /// </summary>
        internal static bool ServerFileExists(string language)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(UpdaterConfig.UpdaterBaseURL + "/Translations/" + language + "/localize_" + language + ".cab");
                request.Method = "HEAD";
                using (new ServerCertificateValidationScope(null))
                using (request.GetResponse())
                {
                    return true;
                }
            }
            catch (WebException)
            {
                // Only a WebException counts as absent, so a 404 and an unreachable server both
                // give false; other exceptions reach the caller.
                return false;
            }
        }

        private static void CreateFolderOf(string path)
        {
            // On a host whose separator is '/', C:\Temp\a.cab becomes C:/Temp/a.cab, so its folder
            // C:/Temp is still found.
            Directory.CreateDirectory(Path.GetDirectoryName(path.Replace('\\', Path.DirectorySeparatorChar)));
        }

        private static bool Verify(string localPath, bool verifySign)
        {
            if (verifySign && !WinTrust.VerifyHPSignature(localPath))
            {
                SharedCommon.ErrorCode = StatusCodeEnum.FileNotSigned;
                // The unsigned file is removed so that it is not left at localPath.
                SharedCommon.DeleteFile(localPath, false);
                return false;
            }
            return true;
        }
    }
}
