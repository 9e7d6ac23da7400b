namespace IXVEVO.SUDFClient.Common
{
    public enum ScanModeEnum
    {
        Manual,
        Auto
    }
}
