namespace IXVEVO.SUDFClient.Common
{
    /// <summary>
    /// The state of a download. The order is compared: below Failed a download was stopped,
    /// below InProgress it did not arrive.
    /// </summary>
    public enum DownloadStatusType
    {
        Downloading,
        Cancelled,
        Failed,
        InProgress,
        Downloaded,
        SignatureError
    }
}
