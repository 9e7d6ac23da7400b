using System;
using System.ComponentModel;
using System.Net;
using System.Threading;
using IXVEVO.SupportFramework.ServiceManager.Utilities;

namespace VelriFen
{
    /// <summary>
    /// Downloads one file at a time and reports its progress, so a window can show it; Dispose
    /// stops a download under way.
    /// </summary>
    internal class WebDownloader : IDisposable
    {
        internal class DownloadProgress
        {
            public int ProgressPercentage { get; set; }
        }

        internal delegate void WebDownloadEventHandler(object sender, DownloadProgress e);

        internal event WebDownloadEventHandler OnDownloadProgress;

        private readonly bool _manual;
        private WebClient _client;

        internal WebDownloader(bool manual)
        {
            _manual = manual;
        }

        /// <summary>
        /// Set for a softpaq download, whose URL carries the tracking query.
        /// </summary>
        internal bool FtpTrackingNeeded { get; set; }

        /// <summary>
        /// Downloads url to localPath; false when it failed or was stopped. A manual download
        /// waits up to 30 minutes, a silent one up to two hours.
        /// </summary>
        internal bool Download(string url, string localPath)
        {
            var done = new ManualResetEvent(false);
            Exception error = null;
            bool cancelled = false;
            using (new ServerCertificateValidationScope(null))
            using (_client = new WebClient())
            {
                _client.DownloadProgressChanged += (s, e) =>
                {
                    if (OnDownloadProgress != null)
                    {
                        OnDownloadProgress(this, new DownloadProgress { ProgressPercentage = e.ProgressPercentage });
                    }
                };
                _client.DownloadFileCompleted += (s, e) =>
                {
                    error = e.Error;
                    cancelled = e.Cancelled;
                    done.Set();
                };
                _client.DownloadFileAsync(new Uri(url), localPath);
                if (!done.WaitOne(_manual ? 1800000 : 7200000))
                {
                    _client.CancelAsync();
                    return false;
                }
            }
            _client = null;
            if (error != null)
            {
                SharedCommon.ErrorText = "<WebDownloader>:" + error.Message;
            }
            return error == null && !cancelled;
        }

        public void Dispose()
        {
            WebClient client = _client;
            if (client != null)
            {
                client.CancelAsync();
            }
        }
    }
}
