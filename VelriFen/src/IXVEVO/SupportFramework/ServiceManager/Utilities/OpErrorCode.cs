namespace IXVEVO.SupportFramework.ServiceManager.Utilities
{
    /// <summary>
    /// The outcome of a certificate check (ServerCertificateValidationScope.ErrorType).
    /// </summary>
    public enum OpErrorCode
    {
        Success = 0,
        SSLChainValidationFail = 1,
        SSLPolicyValidationFail = 2,
        IsNotHpServer = 3,
        ExceptionOccurInCertValidateCallback = 4
    }
}
