namespace IXVEVO.SupportFramework.Common.Utilities
{
    public enum FileLoadResult
    {
        Successful,
        NotExist,
        LoadFailed,
        WrongSignature,
        ExtractFailed
    }
}
