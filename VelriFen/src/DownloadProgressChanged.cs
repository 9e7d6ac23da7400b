/*
 * Carries a download's completion percentage as event data for progress notifications.
 */
using System;

namespace VelriFen
{
    public class DownloadProgressChanged : EventArgs
    {
        public int ProgressPercentage { get; set; }

        public DownloadProgressChanged(int percentage)
        {
            ProgressPercentage = percentage;
        }
    }
}
