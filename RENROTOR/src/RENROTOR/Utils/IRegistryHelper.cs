namespace RENROTOR.Utils
{
    internal interface IRegistryHelper
    {
        void SetValueForDevice(string serialNumber, string valName, string val);
    }
}
