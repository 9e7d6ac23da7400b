namespace RENROTOR.Utils
{
    internal interface IAvailableDiagsUtil
    {
        string GetAvailableDiags(string serialNumber, string productType, bool isRemote, string productLineCode = null);
    }
}
