/*
 * Signs a profile in and out on this machine. On login it fetches the customer profile and the
 * device list from web services. It writes an encrypted Profile.json and a plain
 * GetAllDeviceInfo.json under the local application data folder, and records device nicknames,
 * remote-device properties and mobile platforms in the registry. On logout it deletes those
 * folders and registry entries again. Every method is static and no fields exist, so the folders
 * and registry keys are the only shared state. Encryption, decryption and the HKLM device writes
 * go through DynamicInvoke calls on the caller's service instance, and errors are logged and
 * turned into false, null or empty results instead of being thrown.
 */
using System;
using System.Linq;
using System.Web;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using System.Management;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Win32;
using System.Security.Cryptography;
using IXVEVO.SupportFramework.Service.Utilities;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.CarePackLogic.Globals;
using IXVEVO.ProfileService.Models;
using System.Web.Script.Serialization;
 
namespace RENROTOR.FullHealthScan
{
    /// <summary>
    /// Only static helpers live here; the serviceInstance argument is passed through unchanged to
    /// every DynamicInvoke call so the service object can do the encrypted file and HKLM registry
    /// work.
    /// </summary>
    class ProfileOperationForHPSA
    {
        #region Get HPSA signed in userID

        /// <summary>
        /// Get HPSA signed in UserID
        /// </summary>
        /// <param name="serviceInstance"></param>
        /// <returns>UserID string</returns>
        internal static string GetHPSASignedInUserID(object serviceInstance)
        {
            // Reads back the file that RetrieveProfileInfo writes. That file is saved through
            // SaveAsEncryptedFile, so it must pass through the service's DecryptFile before it can
            // be deserialized.
            try
            {
                string fullPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData)
                + @"\MellaDor\HP Support Framework\Profile" + @"\Profile.json";
                if (System.IO.File.Exists(fullPath))
                {
                    string profileJsonString = DynamicInvoke.Invoke(Utils.CommonUtils.ServiceManagerDll,
              Utils.CommonUtils.ServiceInterfaceClass, "DecryptFile", new object[] { fullPath }, serviceInstance, true, false).ToString();
                    GetProfileResponse profileResponse = JsonHelper.JsonDeserialize<GetProfileResponse>(profileJsonString);
                    // The CustomerId returned here is the value RetrieveProfileInfo copied from
                    // the session credentials. A null Invoke result or a JSON without Credentials
                    // throws here, and the catch turns that into the empty result.
                    return profileResponse.Credentials.CustomerId.ToString();
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("FullHealthScan8 - GetHPSASignedInUserID() - Exception: " + ex.Message);
            }
            // An empty string means no signed-in user: a missing file, a failed decrypt and
            // unparsable JSON all end up here.
            return string.Empty;
        }
        #endregion



        #region Login/Logout method for HPSA

        /// <summary>
        /// Login for HPSA
        /// </summary>
        /// <returns></returns>
        internal static bool LoginForHPSA(object serviceInstance, SessionCredentials credentials)
        {
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - LoginForHPSA() - Entry");

            // Order matters: the profile is fetched and saved first, and on failure the device
            // request is never sent, so no device files or registry values are written.
            if (!RetrieveProfileInfo(serviceInstance, credentials))
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - LoginForHPSA() - Failed to retrieve customer profile info!");

                return false;
            }

            // The login result is the device step's result, which is also true when the server
            // returns no device list.
            return RetrieveDevicesInfo(serviceInstance, credentials);
        }


        /// <summary>
        /// Logout for HPSA
        /// </summary>
        /// <param name="serviceInstance"></param>
        /// <returns></returns>
        internal static bool LogoutForHPSA(object serviceInstance)
        {
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - LogoutForHPSA() - Entry");
            // Files are removed before the registry, and the registry step runs even if file
            // removal failed.
            bool removeFiles = ClearFiles();

            bool removeRegistry = ClearRegistry(serviceInstance);
            // Both steps have already run, so the single & only combines their results: logout
            // reports success only when both report success.
            return removeFiles & removeRegistry;
        }

        private static bool ClearRegistry(object serviceInstance)
        {
            // Starts true, and each of the two blocks below can set it false on its own, so a
            // failure under HKCU still lets the HKLM cleanup run.
            bool result = true;

            #region Remove remote device properties from HKEY_CURRENT_USER
            try
            {
                // Opened writable because DeleteSubKeyTree needs write access; the Devices subkey
                // removed here is the one SaveRemoteDevicesToRegistry fills.
                using (RegistryKey remoteDevicesReg = Registry.CurrentUser.OpenSubKey(@"Software\MellaDor\HPSF\", true))
                {
                    if (remoteDevicesReg != null &&
                        remoteDevicesReg.GetSubKeyNames().Contains("Devices"))
                    {
                        remoteDevicesReg.DeleteSubKeyTree("Devices");
                    }
                }
            }
            catch (System.Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - ClearRegistry() - Exception when remove remote device from registry: " + ex.Message);
                result = false;
            }
            #endregion


            #region Remove all remote device item from HKEY_LOCAL_MACHINE except base device and the devices which has been customized, and remote device properties
            try
            {
                // Opened read-only; every change under HKLM goes through the service calls below
                // rather than through this handle.
                using (RegistryKey localDevicesReg = Registry.LocalMachine.OpenSubKey(RENROTOR.Utils.CommonUtils.LocalDevicesRegPath))
                {
                    if (localDevicesReg == null)
                    {
                        // With no HKLM device key, none of the service calls run, including the
                        // HPSAMobile and RemoveProfileActions cleanup.
                        return result;
                    }

                    List<string> removedDeviceList = new List<string>();
                    List<string> removePropertyList = new List<string>();

                    //First check whether the base device need to remove the remote proptery value
                    string nickName = (string)localDevicesReg.GetValue("NickProfile", "");
                    // The base device's values sit on the device key itself, so an empty string in
                    // the list stands for it, the same empty-serial convention used when
                    // NickProfile is written for the base device at login.
                    if (string.Compare((string)localDevicesReg.GetValue("IsRemovedProfile", ""), "true", true) == 0
                            || !string.IsNullOrEmpty(nickName))
                    {
                        removePropertyList.Add("");
                    }

                    // Each subkey name is treated as a device serial number and passed as such to
                    // the service calls.
                    foreach (string sn in localDevicesReg.GetSubKeyNames())
                    {
                        using (RegistryKey snKey = localDevicesReg.OpenSubKey(sn))
                        {
                            string detectMethod = (string)snKey.GetValue("DetectMethod", "");
                            string nickname = (string)snKey.GetValue("NickName", "");
                            // A device with DetectMethod "INP" and no NickName is queued for full
                            // deletion; continue skips the property check because the whole device
                            // entry goes.
                            if (string.Compare(detectMethod, "INP", true) == 0
                                && string.IsNullOrEmpty(nickname))
                            {
                                removedDeviceList.Add(sn);
                                continue;
                            }

                            string nickProfile = (string)snKey.GetValue("NickProfile", "");
                            // Any remaining device with IsRemovedProfile "true" (any case) or a
                            // non-empty NickProfile keeps its entry and only loses those two
                            // values. For example, an "INP" device with NickName set and
                            // NickProfile set lands here.
                            if (string.Compare((string)snKey.GetValue("IsRemovedProfile", ""), "true", true) == 0
                                || !string.IsNullOrEmpty(nickProfile))
                            {
                                removePropertyList.Add(sn);
                            }

                        }
                    }
                    // Every queued serial is deleted in one service call.
                    if (removedDeviceList.Count > 0)
                    {
                        //We need to remove all remote devices in HKEY_LOCAL_MACHINE
                        DynamicInvoke.Invoke(Utils.CommonUtils.ServiceManagerDll,
                        Utils.CommonUtils.ServiceInterfaceClass, "DeleteDevicesFromRegistry", new object[] {  removedDeviceList }, 
                        serviceInstance, true, false);
                    }

                    if (removePropertyList.Count > 0)
                    {
                        // Names of the values removed from each serial in removePropertyList, the
                        // base device included when "" was added.
                        List<string> propertyList = new List<string>{ "IsRemovedProfile",
                                                                       "NickProfile"};
                                                                         
                        DynamicInvoke.Invoke(Utils.CommonUtils.ServiceManagerDll,
                        Utils.CommonUtils.ServiceInterfaceClass, "DeleteDeviceProperty", new object[] { removePropertyList, propertyList },
                        serviceInstance, true, false);
                    }
                
                    

                    // These two calls run whenever the HKLM key exists: HPSAMobile, written by
                    // SaveMobileDevice, is removed from the base device, then RemoveProfileActions
                    // is invoked with no arguments.
                    DynamicInvoke.Invoke(Utils.CommonUtils.ServiceManagerDll,
                        Utils.CommonUtils.ServiceInterfaceClass, "DeleteDeviceProperty", new object[] { new List<string>{""}, 
                         new List<string>{"HPSAMobile"} },
                    serviceInstance, true, false);
                    DynamicInvoke.Invoke(Utils.CommonUtils.ServiceManagerDll,
                       Utils.CommonUtils.ServiceInterfaceClass, "RemoveProfileActions", null, serviceInstance, true, false);
                }
            }
            catch (System.Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - ClearRegistry() - Exception: " + ex.Message);
                result = false;
            }
            #endregion

            return result;
        }

        private static bool ClearFiles()
        {
            // The two deletions are in separate try blocks so a failure on the Devices folder
            // still lets the Profile folder be removed, with the result reporting false.
            bool result = true;
            try
            {
                string devicesFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData)
                                       + @"\MellaDor\HP Support Framework\Devices\";
                if (Directory.Exists(devicesFolder))
                {
                    // Recursive delete removes GetAllDeviceInfo.json along with anything else in
                    // the folder.
                    Directory.Delete(devicesFolder, true);
                }
            }
            catch (System.Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("FullHealthScan8 - ClearFiles() - Exception when remove Devices folder: " + ex.Message);
                result = false;
            }

            try
            {
                string profileFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData)
                                     + @"\MellaDor\HP Support Framework\Profile\";
                if (Directory.Exists(profileFolder))
                {
                    // Removing this folder deletes the encrypted Profile.json, after which
                    // GetHPSASignedInUserID returns an empty string.
                    Directory.Delete(profileFolder, true);
                }
            }
            catch (System.Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("FullHealthScan8 - ClearFiles() - Exception when remove Profile folder: " + ex.Message);
                result = false;
            }

            return result;
        }

        #endregion


        #region Retrieve customer profile and device profile

        private static bool RetrieveProfileInfo(object serviceInstance, SessionCredentials sessionCredentials)
        {
            try
            {
                // The header value is built from the session credentials plus the app version,
                // with Platform fixed to "windows"; only the customer id goes to the log, so the
                // session token stays out of it.
                string authorization = string.Format("HPSA CustomerId=\"{0}\", SessionToken=\"{1}\", CallerId=\"{2}\", Platform=\"windows\", AppVersion=\"{3}\"",
                    sessionCredentials.CustomerId, sessionCredentials.SessionToken, sessionCredentials.CallerId, SysInfo.HPSAVersion);

                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - RetrieveProfileInfo() - authorization built for CustomerId: " + sessionCredentials.CustomerId);

                // The "profile" request goes out with this header; an empty reply is treated as
                // failure and nothing is saved.
                string response = AWS.WebGet(authorization, "profile", null, null);
                if (string.IsNullOrEmpty(response))
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - RetrieveProfileInfo() - Response is null or empty! Return.");
                    return false;
                }

                RESTAPIProfileResponse profRespone = JsonHelper.JsonDeserialize<RESTAPIProfileResponse>(response); ;
                if (profRespone == null)
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - RetrieveProfileInfo() - Faild to deserialize response string to RESTAPIProfileResponse object! Return.");
                    return false;
                }
                // Any fault item fails the call, even if profile fields came back with it.
                if (profRespone.FaultItemList != null && profRespone.FaultItemList.Count > 0)
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - RetrieveProfileInfo() - Fault item is in response! Return.");
                    return false;
                }

                // The REST reply is copied into the GetProfileResponse shape that
                // GetHPSASignedInUserID reads back, with the credentials taken from the session
                // rather than from the reply.
                GetProfileResponse profileResponse = new GetProfileResponse();
                profileResponse.FaultItemList = new List<Fault>();
                profileResponse.Credentials = new AccessCredentials();
                profileResponse.Credentials.CustomerId = sessionCredentials.CustomerId;
                profileResponse.Credentials.SessionToken = sessionCredentials.SessionToken;
                profileResponse.Credentials.CallerId = sessionCredentials.CallerId;
                profileResponse.Credentials.Platform = "windows";
                profileResponse.Credentials.AppVersion = SysInfo.HPSAVersion;
                profileResponse.CustomerProfileObject = new CustomerProfile();
                // The reply's Email fills both UserName and EmailAddress.
                profileResponse.CustomerProfileObject.UserName = profRespone.Email;
                profileResponse.CustomerProfileObject.Country = profRespone.Country;
                profileResponse.CustomerProfileObject.FirstName = profRespone.FirstName;
                profileResponse.CustomerProfileObject.LastName = profRespone.LastName;
                profileResponse.CustomerProfileObject.Language = profRespone.Language;
                profileResponse.CustomerProfileObject.PrimaryUse = profRespone.PrimaryUse;
                profileResponse.CustomerProfileObject.EmailAddress = profRespone.Email;
                profileResponse.CustomerProfileObject.City = profRespone.City;
                profileResponse.CustomerProfileObject.CompanyName = profRespone.Company;
                profileResponse.CustomerProfileObject.ActiveHealth = profRespone.ActiveHealth;
                // Missing consent counts as no: true becomes "Y", while false or null become "N".
                profileResponse.CustomerProfileObject.EmailConsent = profRespone.EmailOffers.HasValue ? (profRespone.EmailOffers.Value ? "Y" : "N") : "N";

                // save Profile.json profile info to device's local folder.
                string profileFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData)
                                     + @"\MellaDor\HP Support Framework\Profile";
                // The folder is created here because ClearFiles deletes it entirely on logout.
                if (!Directory.Exists(profileFolder))
                {
                    Directory.CreateDirectory(profileFolder);
                }
                string profileJsonString = JsonHelper.JsonSerializer<GetProfileResponse>(profileResponse);
                string strProfileFilePath = @profileFolder + @"\Profile.json";
                // The JSON is handed to the service's SaveAsEncryptedFile, the counterpart of the
                // DecryptFile call in GetHPSASignedInUserID.
                DynamicInvoke.Invoke(Utils.CommonUtils.ServiceManagerDll,
                     Utils.CommonUtils.ServiceInterfaceClass, "SaveAsEncryptedFile",
                     new object[] { profileJsonString, strProfileFilePath }, serviceInstance, true, false);
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - RetrieveProfileInfo() - Profile.json file was updated successfully.");

                return true;
            }
            catch (System.Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - RetrieveProfileInfo() - Exception: " + ex.Message);
            }

            return false;
        }

        private static bool RetrieveDevicesInfo(object serviceInstance, SessionCredentials sessionCredentials)
        {
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - RetrieveDevicesInfo() - Entry");

            try
            {
                // The same credential values saved in Profile.json are sent as the body of the
                // GetAllDeviceInfo request.
                AccessCredentials credentials = new AccessCredentials();
                credentials.CustomerId = sessionCredentials.CustomerId;
                credentials.SessionToken = sessionCredentials.SessionToken;
                credentials.CallerId = sessionCredentials.CallerId;
                credentials.AppVersion = SysInfo.HPSAVersion;
                credentials.Platform = "windows";

                string payload = JsonHelper.JsonSerializer<AccessLocaleRequest>(new AccessLocaleRequest { Credentials = credentials });
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - RetrieveDevicesInfo() - payload built for CustomerId: " + sessionCredentials.CustomerId);

                string response = AWS.WebPost(payload, "GetAllDeviceInfo");
                if (string.IsNullOrEmpty(response))
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - RetrieveDevicesInfo() - response is empty or null. Return.");
                    return false;
                }

                // Uses the local Deserialize, which returns null instead of throwing on empty or
                // malformed JSON.
                GetAllDeviceInfoResponse respObj = Deserialize<GetAllDeviceInfoResponse>(response);
                // A reply whose FaultItemList is null throws here, and the catch below turns that
                // into false.
                if (respObj == null || respObj.FaultItemList.Count != 0)
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - RetrieveDevicesInfo() - Fault item in response! Return.");
                    return false;
                }
                if (respObj.DeviceList == null)
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - RetrieveDevicesInfo() - No devices in response! Return.");
                    // No device list counts as success, but nothing is written and
                    // SaveMobileDevice is not reached, so mobile platforms are not updated.
                    return true;
                }

                // save as GetAllDeviceInfo.json into Devices folder;
                string devicesFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData)
                                     + @"\MellaDor\HP Support Framework\Devices";
                if (!Directory.Exists(devicesFolder))
                {
                    Directory.CreateDirectory(devicesFolder);
                }
                // The raw response text is stored as received, not re-serialized from respObj.
                File.WriteAllText(@devicesFolder + @"\GetAllDeviceInfo.json", response);
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - RetrieveDevicesInfo() - GetAllDeviceInfo.json was saved.");

                List<DeviceInterchange> remoteDevices = new List<DeviceInterchange>();
                for (int i = 0; i < respObj.DeviceList.Count; i++)
                {
                    // Each device can update a NickProfile value under HKLM, and separately may be
                    // collected for the HKCU remote-device copy.
                    DeviceInterchange device = respObj.DeviceList[i];
                    if (device.DeviceProperty != null)
                    {
                        // Passes when IsRemoved is false or absent; only an explicit true skips
                        // the nickname update.
                        if (device.DeviceProperty.IsRemoved.HasValue && !device.DeviceProperty.IsRemoved.Value ||
                            !device.DeviceProperty.IsRemoved.HasValue)
                        {
                            // For the base device, whose serial equals SysInfo.SerialNumber
                            // exactly, NickProfile is written only when the server nickname is
                            // non-empty and differs from the stored one. A stored "Laptop" with a
                            // server "Work" is rewritten, while a stored "Work" is left alone.
                            if (device.SerialNumber == SysInfo.SerialNumber && !string.IsNullOrEmpty(device.DeviceProperty.NickName)
                                && GetNickProfile("") != device.DeviceProperty.NickName)
                            {
                                // Base Device info
                                DynamicInvoke.Invoke(Utils.CommonUtils.ServiceManagerDll,
                                    Utils.CommonUtils.ServiceInterfaceClass,
                                    "AddOrModifyDeviceProperty", new object[] { string.Empty, "NickProfile", device.DeviceProperty.NickName, RegistryValueKind.String },
                                    serviceInstance, true, false);
                            }
                            else if (device.SerialNumber != SysInfo.SerialNumber)
                            {
                                // Covers every device that is not the base device; the base device
                                // with no nickname or an unchanged one needs nothing.
                                string nickProfile = GetNickProfile(device.SerialNumber);
                                // Same rule for other devices, keyed by their own serial: an empty
                                // server nickname never clears an existing NickProfile.
                                if (!string.IsNullOrEmpty(device.DeviceProperty.NickName)
                                    && nickProfile != device.DeviceProperty.NickName)
                                {
                                    // Remote device info
                                    DynamicInvoke.Invoke(Utils.CommonUtils.ServiceManagerDll,
                                    Utils.CommonUtils.ServiceInterfaceClass,
                                    "AddOrModifyDeviceProperty", new object[] { device.SerialNumber, "NickProfile", device.DeviceProperty.NickName, RegistryValueKind.String },
                                    serviceInstance, true, false);
                                }
                            }
                        }
                    }

                    // save remote devices info into registry
                    if (IsRemoteDevice(device.SerialNumber))
                    {
                        remoteDevices.Add(device);
                    }
                }
                // All collected remote devices are written under HKCU in one pass after the loop,
                // including any with no DeviceProperty, which that method skips.
                SaveRemoteDevicesToRegistry(remoteDevices);

                // Runs last; it catches its own exceptions, so a mobile-device failure never
                // changes the true result.
                SaveMobileDevice(serviceInstance, respObj);

                return true;
            }
            catch (System.Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - RetrieveDevicesInfo() - Exception: " + ex.Message);
            }

            return false;
        }


        private static void SaveRemoteDevicesToRegistry(List<DeviceInterchange> remoteDeviceList)
        {
            // With nothing to save, the HKCU Devices key is not created.
            if (remoteDeviceList == null || remoteDeviceList.Count == 0)
            {
                return;
            }
            try
            {
                // CreateSubKey's return value is discarded, so the key is opened again writable
                // after creating it.
                RegistryKey HPSFKey = Registry.CurrentUser.OpenSubKey(@"Software\MellaDor\HPSF\Devices", true);
                if (HPSFKey == null)
                {
                    Registry.CurrentUser.CreateSubKey(@"Software\MellaDor\HPSF\Devices");
                    HPSFKey = Registry.CurrentUser.OpenSubKey(@"Software\MellaDor\HPSF\Devices", true);
                }
                foreach (DeviceInterchange device in remoteDeviceList)
                {
                    DevicePropertyInterchange deviceProperty = device.DeviceProperty;
                    if (deviceProperty == null)
                    {
                        continue;
                    }

                    // Each device gets a subkey named by its serial, created on first sight and
                    // reused after that.
                    RegistryKey snKey = HPSFKey.OpenSubKey(device.SerialNumber, true);
                    if (snKey == null)
                    {
                        HPSFKey.CreateSubKey(device.SerialNumber);
                        snKey = HPSFKey.OpenSubKey(device.SerialNumber, true);
                    }

                    if (deviceProperty.ProductType != null)
                    {
                        snKey.SetValue("ProductType", deviceProperty.ProductType.ToString());
                    }
                    // An absent IsRemoved deletes any stale value; passing false to DeleteValue
                    // means a missing value does not throw. ProductType, UseFullSerial and
                    // IsHPSAInstalled are left as they were when null.
                    if (deviceProperty.IsRemoved != null)
                    {
                        snKey.SetValue("IsRemoved", deviceProperty.IsRemoved.Value == true ? "True" : "False");
                    }
                    else
                    {
                        snKey.DeleteValue("IsRemoved", false);
                    }

                    if (deviceProperty.UseFullSerial != null)
                    {
                        snKey.SetValue("UseFullSerial", deviceProperty.UseFullSerial.Value == true ? "True" : "False");
                    }

                    if (deviceProperty.IsHPSAInstalled != null)
                    {
                        snKey.SetValue("IsHPSAInstalled", deviceProperty.IsHPSAInstalled.Value == true ? "True" : "False");
                    }
                    // Reflection copies every readable string property into a value named after
                    // the property; non-string properties are ignored here, which is why the
                    // nullable flags are written above.
                    foreach (PropertyInfo p in deviceProperty.GetType().GetProperties())
                    {
                        if (p.CanRead && p.PropertyType == typeof(string))
                        {
                            // These string properties are never copied into the registry.
                            if (new List<string> { "BOD", "WSD", "WED", "CED", "MsgCodes", "UserCheckDate" }.Contains(p.Name))
                                continue;

                            object value = p.GetValue(deviceProperty);
                            if (value != null)
                            {
                                // Dynamic is split into separate values by ParseDynamicString
                                // instead of being stored as one string.
                                if (p.Name == "Dynamic")
                                {
                                    ParseDynamicString(value.ToString(), snKey);
                                    continue;
                                }
                                else if (p.Name == "EOS")
                                {
                                    // Converts the date from yyyy-MM-dd to the short date pattern
                                    // of the current UI culture. The parse and the output both use
                                    // the en-US culture.
                                    // A date in another format is not stored.
                                    string eosDate = FormatDateTime(value.ToString(), "yyyy-MM-dd", CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern);
                                    if (eosDate != null)
                                        snKey.SetValue("EOSDate", eosDate);
                                    continue;
                                }
                                // Any other non-null string property is written under its property
                                // name; null ones leave an existing value untouched.
                                snKey.SetValue(p.Name, value);
                            }
                        }
                    }

                    if (snKey != null)
                    {
                        // Each per-device key is closed inside the loop so only one serial key is
                        // open at a time.
                        snKey.Close();
                        snKey = null;
                    }
                } // end of foreach

                if (HPSFKey != null)
                {
                    HPSFKey.Close();
                    HPSFKey = null;
                }
            }
            catch (System.Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - SaveRemoteDevicesToRegistry() - Exception: " + ex.Message);
            }
        }

        private static void SaveMobileDevice(object serviceInstance, GetAllDeviceInfoResponse getAllDeviceInfoResp)
        {
            try
            {
                // With no mobile devices the method returns before the delete below, so an
                // existing HPSAMobile value from an earlier login stays.
                if (getAllDeviceInfoResp.MobileDevices == null || getAllDeviceInfoResp.MobileDevices.Count == 0)
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - SaveMobileDevice() - There is no Mobile device info in profile.");
                    return;
                }

                // Removes the old HPSAMobile value from the base device before writing the new
                // one, so platforms from earlier logins do not linger.
                DynamicInvoke.Invoke(Utils.CommonUtils.ServiceManagerDll,
                Utils.CommonUtils.ServiceInterfaceClass, "DeleteDeviceProperty", new object[] { new List<string> { "" }, 
                         new List<string> { "HPSAMobile" } },
                serviceInstance, true, false);

                string mobPlatform = "";
                foreach (MobileDeviceInterchange mobileDevice in getAllDeviceInfoResp.MobileDevices)
                {
                    // Builds a comma-joined list of distinct platforms held with a trailing comma;
                    // prefixing a comma makes the check match whole entries only. Platforms A, B,
                    // A give "A," then "A,B,", and the third is skipped because ",A,B," contains
                    // ",A,".
                    if (!("," + mobPlatform).Contains("," + mobileDevice.Platform + ","))
                    {
                        mobPlatform = mobPlatform + mobileDevice.Platform + ",";
                    }
                }

                if (!string.IsNullOrEmpty(mobPlatform))
                {
                    // Drops the trailing comma, so the example stores "A,B" on the base device as
                    // HPSAMobile.
                    mobPlatform = mobPlatform.Substring(0, mobPlatform.Length - 1);
                    DynamicInvoke.Invoke(Utils.CommonUtils.ServiceManagerDll,
                    Utils.CommonUtils.ServiceInterfaceClass, "AddOrModifyDeviceProperty", new object[] { string.Empty, "HPSAMobile", mobPlatform, RegistryValueKind.String },
                    serviceInstance, true, false);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - SaveMobileDevice() - Exception in SaveMobileDevice method:" + ex.Message);
            }
        }
        #endregion


        #region Private Methods

        private static string GetNickProfile(string serinalNumber)
        {
            // Callers pass an empty serial for the base device and a serial number for other
            // devices; the value is only compared to decide whether a nickname changed.
            RegistryKey localDevicesReg = Registry.LocalMachine.OpenSubKey(RENROTOR.Utils.CommonUtils.LocalDevicesRegPath);
            if (localDevicesReg == null)
            {
                return string.Empty;
            }
            RegistryKey deviceReg = localDevicesReg.OpenSubKey(serinalNumber);
            if (deviceReg == null)
            {
                // A missing key or device entry reads as no NickProfile, so any non-empty server
                // nickname counts as changed.
                return string.Empty;
            }

            return (string)deviceReg.GetValue("NickProfile", string.Empty);
        }

        private static bool IsRemoteDevice(string serinalNumber)
        {
            // Empty serials and this machine's own serial (compared ignoring case) are never
            // remote.
            if (string.IsNullOrEmpty(serinalNumber) || string.Compare(serinalNumber, SysInfo.SerialNumber, true) == 0)
            {
                return false;
            }
            RegistryKey localDevicesReg = Registry.LocalMachine.OpenSubKey(RENROTOR.Utils.CommonUtils.LocalDevicesRegPath);
            if (localDevicesReg == null)
            {
                // With no HKLM device key at all, every other serial counts as remote.
                return true;
            }
            RegistryKey deviceReg = localDevicesReg.OpenSubKey(serinalNumber);
            // the remote device is new in profile response
            if (deviceReg == null)
            {
                return true;
            }

            //Nickname should be empty;  if the device is installed in local already, the nickname is not empty
            string nickName = (string)deviceReg.GetValue("NickName", string.Empty);

            //IsRemoved shoud be null or false
            string isRemoved = (string)deviceReg.GetValue("IsRemoved", string.Empty);
            if (!string.IsNullOrEmpty(nickName) || string.Compare(isRemoved, "true", true) == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes "key=value" pairs separated by commas as separate values on the given key. For
        /// example "a=1,b=x=y" sets a to "1" and b to "x=y", since only the first '=' splits a
        /// pair. A pair without '=' is skipped, and "=v" writes the key's default value.
        /// </summary>
        private static void ParseDynamicString(string dynamicStr, RegistryKey dkey)
        {
            try
            {
                if (!string.IsNullOrEmpty(dynamicStr))
                {
                    int indexOfEqual;
                    string key, value;
                    string[] pairsStr = dynamicStr.Split(',');
                    foreach (string pairStr in pairsStr)
                    {
                        indexOfEqual = pairStr.IndexOf("=");
                        if (indexOfEqual != -1)
                        {
                            key = pairStr.Substring(0, indexOfEqual);
                            // The length works out to everything after the first '='; for "b=x=y"
                            // that is 5 - 1 - 1 = 3 characters, "x=y".
                            value = pairStr.Substring(indexOfEqual + 1, pairStr.Length - key.Length - 1);
                            dkey.SetValue(key, value);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Pairs written before a failure stay in the registry.
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - ParseDynamicString() - Exception: " + ex.Message);
            }
        }

        private static string FormatDateTime(string dateTime, string inFormat, string outFormat)
        {
            try
            {
                CultureInfo culture = new CultureInfo("en-US");
                // ParseExact requires the exact input pattern, so a string in another layout
                // throws and the method returns null.
                DateTime t = DateTime.ParseExact(dateTime, inFormat, culture);
                return t.ToString(outFormat, culture);
            }
            catch (System.Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ProfileOperationForHPSA - FormatDateTime() - Exception: " + ex.Message);
            }

            // Null marks an unparsable date, which the EOS branch uses to skip writing EOSDate.
            return null;
        }

        /// <summary>
        /// Gernic deserialize a json string based on the type T
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="input"></param>
        /// <returns></returns>
        private static T Deserialize<T>(string input) where T : class
        {
            try
            {
                // Empty input and malformed JSON both give null instead of an exception, so
                // callers only need a null check.
                if (String.IsNullOrEmpty(input))
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Input string is empty in Deserialize");
                    return null;
                }

                return new JavaScriptSerializer().Deserialize<T>(input);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Exception in Deserialize: " + ex.Message);
                return null;
            }
        }
        #endregion

    }
}
