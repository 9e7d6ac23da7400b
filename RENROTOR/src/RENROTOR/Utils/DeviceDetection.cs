/*
 * Starts a device scan through a service loaded with DynamicInvoke, and builds a JSON array
 * describing the devices recorded in the registry. GetDevicesList reads remote devices from
 * HKEY_CURRENT_USER first. It then reads the local system key and its per-serial subkeys from
 * HKEY_LOCAL_MACHINE, skipping serials already listed. GetDeviceFromRegKey handles each key: it
 * drops removed devices, derives the Active and Managed flags, adds warranty, printer status and
 * diagnostics, and serializes a Device. Login state, taken from whether a profile file exists,
 * decides which registry values count for removal and management.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Web;

using IXVEVO.SupportFramework.Common.Utilities;

using Microsoft.Win32;
using IXVEVO.SUDFClient.Common;

namespace RENROTOR.Utils
{
    internal class DeviceDetection
    {
        /// <summary>
        /// Start the device detection.
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public virtual async Task<string> StartDeviceDetection(int timeout)
        {
            if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("DeviceDetection - StartDeviceDetection() - ENTRY"); }
            // Timeouts outside 20 to 120 fall back to 30: 10 or 150 become 30, while 20, 60 and
            // 120 pass through.
            int detectTimeout = timeout;

            // A default value is assigned with client input is not valid value.
            if (timeout < 20 || 120 < timeout)
            {
                detectTimeout = 30;
            }

            // A scan runs only for the non-RENROTOR9 install. Either way, "OK" is returned without
            // waiting.
            if (!CommonUtils.IsRENROTOR9)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("DeviceDetection - StartDeviceDetection() - Do SSF device detection."); }
                // DeviceDetectionSSF is an ordinary synchronous call, so this method blocks until
                // it returns. Because the method is async, an exception from it ends up in the
                // returned task.
                DeviceDetectionSSF(detectTimeout);
            }

            return "OK";
        }

        /// <summary>
        /// Start device detection.
        /// </summary>
        /// <returns></returns>
        public void DeviceDetectionSSF(int timeout)
        {
            // Gets the service object from its Instance member and calls StartDeviceDetections on
            // it with the timeout and "0". It then records the scan date through the same object.
            if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("DeviceDetection - DeviceDetectionSSF() - ENTRY"); }
            string dllname = CommonUtils.ServiceManagerDll;
            string classname = CommonUtils.ServiceInterfaceClass;

            object devdet = DynamicInvoke.Invoke(dllname, classname, "Instance");
            // A failure in the scan call is not caught here and reaches the caller; only the date
            // write below is wrapped.
            object res = DynamicInvoke.Invoke(dllname, classname, "StartDeviceDetections", new object[] { timeout, "0" }, devdet, true);
            if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("DeviceDetection - DeviceDetectionSSF() - StartDeviceDetections return: " + res.ToString()); }

            // Save the current time in registry as a device scan record.
            try
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("DeviceDetection - DeviceDetectionSSF() - Set DevicesScanned to current date"); }
                // The value is an eight-digit year, month and day string formatted with the
                // invariant culture, stored as a string registry value.
                DynamicInvoke.Invoke(dllname, classname, "AddOrModifyDeviceProperty", new object[] { string.Empty, "DevicesScanned", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture), RegistryValueKind.String }, devdet, true);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("DeviceDetection - DeviceDetectionSSF() - Failed to save registry value DevicesScanned: " + e.Message); }
            }
        }

        /// <summary>
        /// Collect system information from registry.
        /// </summary>
        /// <returns>Attached devices information in JSON format</returns>
        public string GetDevicesList(IAvailableDiagsUtil diagsUtil)
        {
            // Returns a JSON array string with local devices first, then remote ones. For example,
            // local "{a}" and remote "{b}" give "[{a},{b}]", and no devices give "[]".
            string res = string.Empty;
            string remoteDevicesStr = string.Empty;
            string localDevicesStr = string.Empty;
            int deviceCounter = 1;
            // Serials already emitted. A serial listed under the remote key is not listed again
            // from the local key.
            List<string> savedKeys = new List<string>();

            try
            {
                // Remote devices come from HKEY_CURRENT_USER, with one subkey per serial.
                using (var deviceKey = Registry.CurrentUser.OpenSubKey(CommonUtils.RemoteDevicesRegPath))
                {
                    if (deviceKey != null)
                    {
                        string[] serialNos = deviceKey.GetSubKeyNames();
                        foreach (string serialNo in serialNos)
                        {
                            using (var subkey = deviceKey.OpenSubKey(serialNo))
                            {
                                string deviceStr = GetDeviceFromRegKey(subkey, deviceCounter, true, diagsUtil);

                                // GetDeviceFromRegKey returns an empty string for a skipped
                                // device. That adds nothing to the list and leaves the counter and
                                // the saved serials unchanged.
                                if (deviceStr != string.Empty)
                                {
                                    if (string.IsNullOrEmpty(remoteDevicesStr))
                                    {
                                        remoteDevicesStr = deviceStr;
                                    }
                                    else
                                    {
                                        remoteDevicesStr = remoteDevicesStr + "," + deviceStr;
                                    }

                                    deviceCounter++;

                                    savedKeys.Add(serialNo);
                                }
                            }
                        }
                    }
                }

                // The local key is used twice: first as a device itself, whose own values describe
                // the system, then once for each serial subkey.
                using (var deviceKey = Registry.LocalMachine.OpenSubKey(CommonUtils.LocalDevicesRegPath))
                {
                    string deviceStr = null;

                    if (deviceKey != null)
                    {
                        // This key's name ends in "Devices", which GetDeviceFromRegKey treats as
                        // the system device. Its name is not added to savedKeys.
                        deviceStr = GetDeviceFromRegKey(deviceKey, deviceCounter, false, diagsUtil);
                        if (deviceStr != string.Empty)
                        {
                            if (string.IsNullOrEmpty(localDevicesStr))
                            {
                                localDevicesStr = deviceStr;
                            }
                            else
                            {
                                localDevicesStr = localDevicesStr + "," + deviceStr;
                            }
                            deviceCounter++;
                        }

                        string[] serialNos = deviceKey.GetSubKeyNames();
                        foreach (string serialNo in serialNos)
                        {
                            if (!savedKeys.Contains(serialNo))
                            {
                                using (var subkey = deviceKey.OpenSubKey(serialNo))
                                {
                                    deviceStr = GetDeviceFromRegKey(subkey, deviceCounter, false, diagsUtil);

                                    if (deviceStr != string.Empty)
                                    {
                                        if (string.IsNullOrEmpty(localDevicesStr))
                                        {
                                            localDevicesStr = deviceStr;
                                        }
                                        else
                                        {
                                            localDevicesStr = localDevicesStr + "," + deviceStr;
                                        }

                                        deviceCounter++;

                                        savedKeys.Add(serialNo);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception stops the walk but keeps the devices gathered so far, so the
                // result can be a partial array.
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception in SetKeysforDevices method:" + e.Message); }
            }
            // The two lists are joined with a comma only when both are non-empty, so no stray
            // commas appear.
            res = localDevicesStr;
            if (string.IsNullOrEmpty(res))
            {
                res = remoteDevicesStr;
            }
            else if (!string.IsNullOrEmpty(remoteDevicesStr))
            {
                res = res + "," + remoteDevicesStr;
            }

            return "[" + res + "]";
        }

        /// <summary>Get device registry value from device key.</summary>
        /// <param name="deviceKey">Device registry key.</param>
        /// <param name="deviceCounter"> Device id.</param>
        /// <param name="isRemote">Run on remote machine or not.</param>
        /// <returns>Device in JSON format.</returns>
        private string GetDeviceFromRegKey(RegistryKey deviceKey, int deviceCounter, bool isRemote, IAvailableDiagsUtil diagsUtil)
        {
            // Set when the key is the local Devices key itself. It forces Active to true and
            // enables the system-device rules for Managed and SysID.
            bool isSystemDevice = false;

            // The last path segment of the key is the serial, or "Devices" for the system key.
            // Mono keeps a trailing backslash in the name and lower-cases it.
            string keyName = deviceKey.Name.TrimEnd('\\');
            // For example, "...\Devices\ABC123" yields "ABC123", and the bare "...\Devices" key
            // yields "Devices".
            var serialNo = keyName.Substring(keyName.LastIndexOf("\\") + 1);

            if (string.Compare(serialNo, "Devices", true) == 0) // System key value is "Devices".
            {
                // When SysInfo.IsHPMachine is false, the system key produces no record.
                if (SysInfo.IsHPMachine)
                {
                    isSystemDevice = true;
                }
                else
                {
                    return string.Empty;
                }
            }

            // Read once, so the removal check and the Managed rules use the same login state.
            bool isLoggedIn = IsLoggedIn();

            //Skip the devices being removed.
            if (DeviceIsRemoved(deviceKey, isRemote, isLoggedIn))
            {
                return string.Empty;
            }

            // Active starts from the key's own value. A remote device becomes "True" when the
            // local key with the same serial says True in any case, and the system device is
            // always "True". An empty result becomes "False".
            string active = (string)deviceKey.GetValue("Active", string.Empty);
            if (isRemote)
            {
                // In H.P property page, the "isremote" value will only be set by HPSA core.
                // In web site page or 3rd party app, the "isremote" value is set by HPSA core at regular time intervals.
                using (var rkDevice = Registry.LocalMachine.OpenSubKey(CommonUtils.LocalDevicesRegPath + serialNo))
                {
                    if (rkDevice != null)
                    {
                        if (string.Compare((string)rkDevice.GetValue("Active", "False"), "True", true) == 0)
                        {
                            active = "True";
                        }
                    }
                }
            }
            else if (isSystemDevice)
            {
                active = "True";
            }

            if (string.IsNullOrEmpty(active))
            {
                active = "False";
            }

            // Managed is emitted as a bare JSON boolean. A remote device needs a NickName. A local
            // device needs a NickProfile when logged in, and otherwise a NickName; the system
            // device qualifies instead through a desktop install or IsRENROTOR9.
            string managed = "false";

            if (isRemote)
            {
                if (!string.IsNullOrEmpty((string)deviceKey.GetValue("NickName", string.Empty)))
                {
                    managed = "true";
                }
            }
            else
            {
                if (isLoggedIn)
                {
                    //In Logged-in mode, the device is considered managed if there's a "NickProfile".
                    if (!string.IsNullOrEmpty((string)deviceKey.GetValue("NickProfile", string.Empty)))
                    {
                        managed = "true";
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty((string)deviceKey.GetValue("NickName", string.Empty)))
                    {
                        managed = "true";
                    }
                    else if (isSystemDevice)
                    {
                        if (CommonUtils.HPSADesktopIsInstalled())
                        {
                            // System devices will be set to HPSA desktop UI when installing
                            // No nickname/location are set for this device.
                            managed = "true";
                        }
                        else if (CommonUtils.IsRENROTOR9)
                        {
                            managed = "true";
                        }
                    }

                }
            }
            // SimulateSKU overrides ProductNumber whenever it exists. RegistryKey.GetValue returns
            // the default only when the name is absent, so an empty SimulateSKU still wins.
            string pn = (string)deviceKey.GetValue("SimulateSKU", deviceKey.GetValue("ProductNumber", string.Empty));
            string pname = (string)deviceKey.GetValue("ProductName", string.Empty);
            string pl = (string)deviceKey.GetValue("ProductLineCode", string.Empty);
            string soid = (string)deviceKey.GetValue("ProductSeriesOid", string.Empty);
            string poid = (string)deviceKey.GetValue("ProductNameOid", string.Empty);
            // ProductType defaults to "1" and is converted to an integer for Device.Type.
            string type = (string)deviceKey.GetValue("ProductType", "1");
            string detectMethod = FormatDetectMethod((string)deviceKey.GetValue("DetectMethod", string.Empty));
            // SN could be hex. So we have to do the HttpEncode for sure when using it.
            string simulateSerialNO = (string)deviceKey.GetValue("SimulateSerial", deviceKey.GetValue("SerialNumber", string.Empty));
            // When SimulateSerial and SerialNumber are both missing, or the chosen value is empty,
            // the key name serves as the serial.
            if (simulateSerialNO == string.Empty)
            {
                simulateSerialNO = serialNo;
            }

            if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Composing deviceStr for " + simulateSerialNO); }

            Device device = new Device();

            // FormatProductNumber truncates and sanitizes first. URL encoding then turns spaces
            // into "+" and "#" into "%23".
            device.Pn = HttpUtility.UrlEncode(FormatProductNumber(pn));
            device.Sn = simulateSerialNO;
            device.Pl = pl;
            device.PName = HttpUtility.UrlEncode(pname);
            device.sOid = soid;
            device.pOid = poid;
            device.Type = Convert.ToInt32(type);
            device.DetectMethod = detectMethod;
            device.Location = (string)deviceKey.GetValue("Location", null);

            if (isSystemDevice)
            {
                device.SysID = SysInfo.SysID;
            }

            // A device whose serial equals the machine's serial is handled with an empty serial
            // from here on. The warranty lookup receives the empty serial, printer status is
            // skipped, and AvailableDiagsUtil treats it as the local system.
            string serialNoInWarranty = simulateSerialNO;
            if (serialNoInWarranty == SysInfo.SerialNumber)
            {
                serialNoInWarranty = string.Empty;
            }
            WarrantyUtil warrantyUtil = new WarrantyUtil(serialNoInWarranty);
            device.WSD = warrantyUtil.WSD;
            device.WED = warrantyUtil.WED;
            device.CED = warrantyUtil.CED;


            if (!string.IsNullOrEmpty(serialNoInWarranty))
            {
                // Collect device status before format to json string.
                device.UsedPaperCount = PrinterUtil.GetPaperCount(deviceKey);
                device.Inklevels = PrinterUtil.GetInkLevel(deviceKey, simulateSerialNO);
                device.Masl = PrinterUtil.GetMasl(deviceKey);
            }

            device.AvailableDiags = diagsUtil.GetAvailableDiags(serialNoInWarranty, type, isRemote, pl);

            // Drops the final character, the serialized object's closing brace, and appends
            // Managed and Active before closing it again. For example, {...} becomes
            // {...,"Managed":true,"Active":false}, and Active is lower-cased so "True" becomes the
            // JSON literal true.
            string devStr = SerializeUtil.Serialize(device);
            devStr = devStr.Substring(0, devStr.Length - 1);
            devStr = devStr + ",\"Managed\":" + managed + ",\"Active\":" + active.ToLowerInvariant() + "}";

            return devStr;
        }

        /// <summary>
        /// Determines whether the device is removed.
        /// </summary>
        /// <param name="deviceKey">The device key.</param>
        /// <returns>
        ///   <c>true</c> if the device is removed; otherwise, <c>false</c>.
        /// </returns>
        public static bool DeviceIsRemoved(RegistryKey deviceKey, bool isRemote)
        {
            // This overload works out the login state itself. GetDeviceFromRegKey uses the
            // three-argument form with a value it has already read.
            return DeviceIsRemoved(deviceKey, isRemote, IsLoggedIn());
        }

        /// <summary>
        /// Login is inferred only from whether the profile file exists at the path for the current
        /// install type; the file is not read.
        /// </summary>
        public static bool IsLoggedIn()
        {
            string profilePath = string.Empty;
            if (CommonUtils.IsRENROTOR9)
            {
                profilePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Packages\\AD2F1837.HPSupportAssistant_v10z8vjag6ke6\\LocalCache\\Profile\\Profile.json";
            }
            else
            {
                profilePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\MellaDor\\HP Support Framework\\Profile\\Profile.json";
            }

            return System.IO.File.Exists(profilePath);
        }

        /// <summary>
        /// A remote key counts as removed only when IsRemoved is "True" in any case. A local key
        /// uses the profile-scoped values when logged in. It counts as removed when the chosen flag
        /// is "True", or when Active is "False" and the chosen nickname is empty, so an inactive
        /// device with a nickname is kept.
        /// </summary>
        public static bool DeviceIsRemoved(RegistryKey deviceKey, bool isRemote, bool isLoggedIn)
        {
            if (isRemote)
            {
                if (string.Compare((string)deviceKey.GetValue("IsRemoved", string.Empty), "True", true) == 0) return true;
            }
            else
            {
                string nickname = string.Empty;
                string isRemoved = string.Empty;
                if (isLoggedIn)
                {
                    isRemoved = (string)deviceKey.GetValue("IsRemovedProfile", string.Empty);
                    nickname = (string)deviceKey.GetValue("NickProfile", string.Empty);
                }
                else
                {
                    isRemoved = (string)deviceKey.GetValue("IsRemoved", string.Empty);
                    nickname = (string)deviceKey.GetValue("NickName", string.Empty);
                }
                if (string.Compare(isRemoved, "True", true) == 0) return true;
                if (string.Compare((string)deviceKey.GetValue("Active", string.Empty), "False", true) == 0 && string.IsNullOrEmpty(nickname)) return true;
            }
            return false;
        }

        public static string FormatProductNumber(string productNumber)
        {
            // Null or empty input gives empty. Longer input is cut to 15 characters, and any
            // character other than a letter, digit, underscore, hash or space becomes an
            // underscore, so "AB-12/C" becomes "AB_12_C".
            if (string.IsNullOrEmpty(productNumber)) return string.Empty;

            char[] res = null;
            if (productNumber.Length > 15)
            {
                res = productNumber.Substring(0, 15).ToCharArray();
            }
            else
            {
                res = productNumber.ToCharArray();
            }

            for (int i = 0; i < res.Length; i++)
            {
                char c = res[i];
                if (!Char.IsLetterOrDigit(c) && c != '_' && c != '#' && c != ' ')
                {
                    res[i] = '_';
                }
            }

            return new string(res);
        }

        /// <summary>
        /// Upper-case network printers.
        /// </summary>
        /// <param name="detectMethod"></param>
        /// <returns></returns>
        private string FormatDetectMethod(string detectMethod)
        {
            // Any value containing "USB" in any case (for example "usb2") gives "USB". Exactly
            // "INP" in any case gives "INP". Any other non-empty value, such as "WSD", gives
            // "LAN".
            if (string.IsNullOrEmpty(detectMethod))
            {
                return string.Empty;
            }

            if (detectMethod.ToUpper().Contains("USB"))
            {
                return "USB";
            }

            //IP or DNS
            if (detectMethod.ToUpper() == "INP")
            {
                return "INP";
            }

            //WSD etc.
            return  "LAN";
        }
    }
}
