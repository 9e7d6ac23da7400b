using System;

namespace IXVEVO.SUDFClient.Common
{
    public class DownloadProgress : EventArgs
    {
        public DownloadProgress(ulong bytesTransferred, int progressPercentage)
        {
            BytesTransferred = bytesTransferred;
            ProgressPercentage = progressPercentage;
        }

        public ulong BytesTransferred { get; private set; }

        public int ProgressPercentage { get; private set; }
    }
}
