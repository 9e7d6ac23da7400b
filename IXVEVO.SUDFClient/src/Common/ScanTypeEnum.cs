namespace IXVEVO.SUDFClient.Common
{
    public enum ScanTypeEnum
    {
        Full,
        Update,
        Message,
        Custom
    }
}
