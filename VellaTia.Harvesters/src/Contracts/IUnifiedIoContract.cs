using System.ServiceModel;

namespace VellaTia.Contracts
{
    /// <summary>
    /// The LEDM reader that UnifiedIoLauncher.exe hosts for one device.
    /// </summary>
    [ServiceContract]
    public interface IUnifiedIoContract
    {
        [OperationContract]
        void Initialize(UnifiedLedmSource source, string host);

        [OperationContract]
        bool VerifyAddress();

        [OperationContract]
        string GetLedmData(string ledmFilePath);
    }
}
