/*
 * Despite the class name, no registry key is opened here: SetValueForDevice fetches the service
 * singleton by reflection and asks it to add or modify a string device property for the given
 * serial number. Any exception is only logged, so callers get no signal that the write failed.
 */
using System;
using Microsoft.Win32;
using IXVEVO.SupportFramework.Common.Utilities;

namespace RENROTOR.Utils
{
    /// <summary>
    /// Stores device properties through the shared support framework library.
    /// </summary>
    class RegistryHelper : IRegistryHelper
    {
        public void SetValueForDevice(string serialNumber, string valName, string val)
        {
            try
            {
                string entityName = "HP.SupportFramework.ServiceManager";
                string className = "HP.SupportFramework.ServiceManager.Interfaces.ServiceInterface";

                object serviceInstance = DynamicInvoke.Invoke(entityName, className, "Instance", null, null, false, false);
                DynamicInvoke.Invoke(entityName, className, "AddOrModifyDeviceProperty", new object[] { serialNumber, valName, val, RegistryValueKind.String }, serviceInstance, true, false);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("RegistryHelper - SetValueForDevice() - Exception: " + ex.Message);
                }
            }
        }
    }
}
