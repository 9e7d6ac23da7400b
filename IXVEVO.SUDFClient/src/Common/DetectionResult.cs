namespace IXVEVO.SUDFClient.Common
{
    /// <summary>
    /// The outcome of a message's detection; DISPLAY (the message applies and is shown) is the
    /// Success of the detection exe.
    /// </summary>
    public enum DetectionResult
    {
        Failed,
        Success,
        Timeout,
        Exception,
        DISPLAY = Success
    }
}
