namespace IXVEVO.SUDFClient.Common
{
    /// <summary>
    /// Whether a message's Message.cab is on this PC; kept in DownloadedResource.json.
    /// </summary>
    public enum MessageFileStatusType
    {
        NotSet = 0,
        Required = 1,
        Downloaded = 2
    }
}
