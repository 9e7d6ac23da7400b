/*
 * Gathers identifying details about the machine into public static fields. CollectSystemInfo first
 * loads cached values through GetSystemInfoRegistry, then fills each one still empty, or
 * ProductType still -1, from WMI queries, mostly through WmiCall. It finally reads UUID, version
 * numbers, device presence and SysID from registry keys, with WMI or BIOS fallbacks. Most steps
 * sit in their own try block, so a failure is logged in debug mode and leaves that field as it was
 * while collection goes on. IsHPMachine is a separate manufacturer test, computed once and cached,
 * which a registry value can force to false.
 */
using System;
using System.Management;
using System.Globalization;
using Microsoft.Win32;
using IXVEVO.SupportFramework.Common.Utilities;

namespace RENROTOR
{
    class SysInfo
    {
        #region "IsHPMachine"
        /// <summary>
        /// Null until the first read of IsHPMachine; after that the cached result is returned, so
        /// later registry or manufacturer changes are not seen in this process.
        /// </summary>
        private static bool? _isHPMachine;
        public static bool IsHPMachine
        {
            get
            {
                // Check only if _isHPMachine is null.
                if (!_isHPMachine.HasValue)
                {
                    // An IsHPPC value equal to "false" in any letter case forces false without a
                    // WMI query. Any other value, or no key, falls through to the manufacturer
                    // test.
                    RegistryKey lKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + RENROTOR.Utils.CommonUtils.Set64BitPath() + "Velvito-Calmelix\\HPSATest");
                    if (lKey != null && lKey.GetValue("IsHPPC") != null && (String.Compare(lKey.GetValue("IsHPPC").ToString(), "false", true) == 0))
                    {
                        _isHPMachine = false;
                        return false;
                    }
                    // The cache is set to false before the query, so an empty or failed
                    // manufacturer lookup still leaves a value for HasValue.
                    _isHPMachine = false;
                    string manufacturer = GetManufacturer();
                    if (!string.IsNullOrEmpty(manufacturer))
                    {
                        manufacturer = manufacturer.ToLower();
                        // Tests run on lower-cased text, e.g. "x hp y" has " hp " at index 1 and
                        // matches, and "hp inc" matches the StartsWith test. A " hp " at index 0
                        // fails the > 0 test, and the remaining tests are tried in turn.
                        if (
                            manufacturer.IndexOf(" hp ", 0, manufacturer.Length) > 0
                            || manufacturer.IndexOf("velvito-calmelix") > -1
                            || manufacturer.IndexOf("velvito calmelix") > -1
                            || manufacturer.StartsWith("hp")
                            || manufacturer.IndexOf("compaq") > -1
                        )
                        {
                            _isHPMachine = true;
                        }
                    }
                }
                return _isHPMachine.Value;
            }
        }

        /// <summary>
        /// Returns the Manufacturer of the first Win32_ComputerSystem row. It returns an empty
        /// string when there is no row or the query fails, and null when the property is null. The
        /// searcher is disposed in finally in every case.
        /// </summary>
        internal static string GetManufacturer()
        {
            ManagementObjectSearcher myOSObject = new ManagementObjectSearcher("Select Manufacturer from Win32_ComputerSystem");
            string manufacturer = String.Empty;

            try
            {
                foreach (ManagementObject obj in myOSObject.Get())
                {
                    manufacturer = ((String)obj["Manufacturer"]);
                    break;
                }
            }
            catch (Exception e)
            {
                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("exception trying to get GetManufacturer: " + e.Message, DebugLog.IndentType.None);
            }
            finally
            {
                myOSObject.Dispose();
            }
            return manufacturer;
        }
        #endregion

        #region "System Properities"
        /// <summary>
        /// CollectSystemInfo treats an empty string, and -1 for ProductType, as not yet known;
        /// OSVersion's default is replaced by GetOSVersion on each run.
        /// </summary>
        public static string OSVersion = "1.0.0.0";
        public static string ProductNumber = String.Empty;
        public static string ProductName = String.Empty;
        public static int ProductType = -1;
        public static string SerialNumber = String.Empty;
        public static string ProductLineCode = String.Empty;
        public static string HPSAVersion = String.Empty;
        public static string FrameworkVersion = String.Empty;
        public static string UUID = String.Empty;
        public static string SysID = String.Empty;
        public static bool DevicesPresent = false;

        public static void CollectSystemInfo()
        {
            if(DebugLog.IsDebug)
                DebugLog.LogDebugMessage("CollectSystemInfo entered", DebugLog.IndentType.None);
            // Registry values are loaded first, so the WMI queries below run only for fields the
            // registry left empty. GetSystemInfoRegistry has no try block of its own, so an
            // exception there ends CollectSystemInfo.
            GetSystemInfoRegistry();

            OSVersion = GetOSVersion();

            if (String.IsNullOrEmpty(ProductNumber) || String.IsNullOrEmpty(ProductLineCode))
            {
                try
                {
                    // MS_SystemInformation in root\wmi supplies both values. A null property makes
                    // ToString throw; the catch below logs it, and the remaining rows are skipped.
                    foreach (ManagementObject obj in WmiCall("wmi", "Select * from MS_SystemInformation"))
                    {
                        if (String.IsNullOrEmpty(ProductNumber))
                        {
                            ProductNumber = obj["SystemSKU"].ToString();
                            if(DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("product: " + ProductNumber, DebugLog.IndentType.None);
                        }
                        if (String.IsNullOrEmpty(ProductLineCode))
                        {
                            string SystemFamily = obj["SystemFamily"].ToString();
                            if(DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("SystemFamily: " + SystemFamily, DebugLog.IndentType.None);
                            if (!String.IsNullOrEmpty(SystemFamily) && SystemFamily.Length >= 11)
                            {
                                // Takes the two characters at indexes 9 and 10, e.g. "ABCDEFGHIJK"
                                // gives "JK". Shorter text leaves ProductLineCode empty.
                                ProductLineCode = SystemFamily.Substring(9, 2);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if(DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception getting pn/pl: " + ex.Message, DebugLog.IndentType.None);
                }
            }

            if (String.IsNullOrEmpty(ProductName))
            {
                try
                {
                    // If several rows come back, the last row's Name is kept.
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "Select * from Win32_ComputerSystemProduct"))
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        ProductName = obj["Name"].ToString();
                    }
                }
                catch (Exception ex)
                {
                    if(DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception getting pname: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            if (String.IsNullOrEmpty(SerialNumber))
            {
                try
                {
                    // As with ProductName, the last row's SerialNumber is kept.
                    foreach (ManagementObject obj in WmiCall("cimv2", "Select * from Win32_BIOS"))
                    {
                        SerialNumber = obj["SerialNumber"].ToString();
                        if(DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("serial: " + SerialNumber, DebugLog.IndentType.None);
                    }
                }
                catch (Exception ex)
                {
                    if(DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception getting sn: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            try
            {
                //  Try registry values => ManagementObjectSearch
                RegistryKey lKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + RENROTOR.Utils.CommonUtils.Set64BitPath() + "Velvito-Calmelix\\System Properties");
                if (lKey != null)
                {
                    object obj = lKey.GetValue("UUID");
                    // A non-empty registry UUID wins; an absent or empty value leaves UUID empty,
                    // and the first Win32_ComputerSystemProduct row then supplies it. With no key,
                    // the field keeps its current value, which is empty on the first run.
                    UUID = obj == null ? "" : obj.ToString();
                }
                if (UUID == "")
                {
                    foreach (ManagementObject obj in WmiCall("cimv2", "Select * from Win32_ComputerSystemProduct"))
                    {
                        UUID = obj["UUID"].ToString();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception getting OS version: " + ex.Message, DebugLog.IndentType.None);
            }

            try
            {
                RegistryKey lKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + RENROTOR.Utils.CommonUtils.Set64BitPath() + "Velvito-Calmelix\\SELRERIX");
                if (lKey != null)
                {
                    // The value must be a string; another registry kind makes the cast throw, and
                    // the catch below logs it.
                    FrameworkVersion = (string)lKey.GetValue("Version", string.Empty);
                }
            }
            catch (Exception ex)
            {
                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception getting framework version: " + ex.Message, DebugLog.IndentType.None);
            }
            try
            {
                // The version comes from one of two keys, chosen by
                // CommonUtils.HPSADesktopIsInstalled(); an absent key leaves HPSAVersion as it
                // was.
                RegistryKey lKey = RENROTOR.Utils.CommonUtils.HPSADesktopIsInstalled() 
                    ? Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + RENROTOR.Utils.CommonUtils.Set64BitPath() + "Velvito-Calmelix\\HPActiveSupport") 
                    : Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + RENROTOR.Utils.CommonUtils.Set64BitPath() + "HP\\HPActiveSupport");
                if (lKey != null)
                {
                    HPSAVersion = (string)lKey.GetValue("Version", string.Empty);
                }
            }
            catch (Exception ex)
            {
                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception getting HPSA version: " + ex.Message, DebugLog.IndentType.None);
            }
            // In case the registry missed some values, still get the info from WMI calls
            if (ProductType == -1)
            {
                try
                {

                    short type = 0;
                    ManagementObjectSearcher mos = new ManagementObjectSearcher(new ObjectQuery("Select ChassisTypes from Win32_SystemEnclosure"));
                    ManagementObjectCollection moc = mos.Get();
                    foreach (ManagementObject mo in moc)
                    {
                        // Only the first chassis code of each row is read, and the last row wins;
                        // with no rows type stays 0.
                        type = ((mo.Properties["ChassisTypes"].Value) as short[])[0];
                    }
                    mos.Dispose();
                    moc.Dispose();

                    // Codes in this list set ProductType to 5, e.g. 0 from an empty result. Any
                    // other code, such as 10, leaves -1, and the fallback below sets 2; an
                    // exception also ends in 2.
                    if (type == 0 || type == 3 || type == 4 || type == 5 || type == 6 || type == 7 || type == 13 || type == 15 || type == 35 || type == 36)
                    {
                        ProductType = 5;
                    }
                }
                catch (Exception ex)
                {
                    if(DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception getting ProductType: " + ex.Message, DebugLog.IndentType.None);
                }
                //If ProductType was neither in the registry nor matched above, use the default
                if (ProductType == -1)
                    ProductType = 2;
            }

            try
            {
                // The devices key counts as present when it has at least one subkey.
                using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RENROTOR.Utils.CommonUtils.LocalDevicesRegPath, false))
                {
                    if (key != null)
                    {
                        string[] subkeys = key.GetSubKeyNames();
                        if (subkeys != null && subkeys.Length > 0)
                        {
                            DevicesPresent = true;
                        }
                    }
                }
                if (!DevicesPresent)
                {
                    // Without subkeys, a DevicesScanned date at most 30 whole days old also
                    // counts. TimeSpan.Days truncates, so 30 days and 23 hours gives 30 and
                    // passes, while 31 days fails; a date in the future gives a negative count and
                    // passes.
                    DateTime deviceScan = GetDevicesScanned();
                    if (deviceScan != DateTime.MinValue)
                    {
                        if (DateTime.Now.Subtract(deviceScan).Days <= 30)
                        {
                            DevicesPresent = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception getting Devices key: " + ex.Message, DebugLog.IndentType.None);
            }

            try
            {
                // Both keys are read in this order, and the later key overwrites SysID whenever it
                // exists, even with no value, since the empty default is then stored.
                // SimulateSysID is read only from the first key.
                string[] SysIDKeys = { "HPSATest", "HPActiveSupport" };
                foreach (string lookupKey in SysIDKeys)
                {
                    using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + RENROTOR.Utils.CommonUtils.Set64BitPath() + "Velvito-Calmelix\\" + lookupKey, false))
                    {
                        if (key != null)
                        {
                            SysID = (string)key.GetValue((lookupKey == "HPSATest" ? "SimulateSysID" : "SysID"), string.Empty);
                        }
                    }
                }
                // The BIOS BaseBoardProduct value is the fallback when neither key gave a
                // non-empty id.
                if (SysID == string.Empty)
                {
                    using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\BIOS", false))
                    {
                        if (key != null)
                        {
                            SysID = (string)key.GetValue("BaseBoardProduct", string.Empty);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception getting SysId: " + ex.Message, DebugLog.IndentType.None);
            }
            if(DebugLog.IsDebug)
                DebugLog.LogDebugMessage("SysInfo collected",DebugLog.IndentType.None);
            
        }

        private static string GetOSVersion()
        {
            ManagementObjectSearcher mos = new ManagementObjectSearcher(new ObjectQuery("SELECT * FROM Win32_OperatingSystem"));
            try
            {
                string osSKU = "";
                string osArchitecture = "";
                string osSP = "";
                string osVer = "";
                // With several rows the last one wins; with none, all four parts stay empty.
                foreach (ManagementObject mo in mos.Get())
                {
                    //6.1.9.14
                    osSKU = mo["OperatingSystemSKU"].ToString() + ".";
                    osArchitecture = mo["OSArchitecture"].ToString();
                    osSP = mo["ServicePackMajorVersion"].ToString();
                    osVer = mo["Version"].ToString();
                }
                string osVers = "";
                int major = Environment.OSVersion.Version.Major;
                int minor = Environment.OSVersion.Version.Minor;
                // The WMI Version overrides Environment.OSVersion. An empty value splits into one
                // empty part, so Convert.ToInt32 throws here and the Environment values are kept.
                try
                {
                    string[] osVerParts = osVer.Split('.');
                    major = Convert.ToInt32(osVerParts[0]);
                    minor = Convert.ToInt32(osVerParts[1]);
                }
                catch (Exception )
                {
                    //Swallow the exception;
                }
                if (major < 6)
                {
                    osVers = "0.";
                }
                else if (major == 6 && minor == 0) 	//vista or 2K8
                {
                    osVers = "1.";
                }
                else if (major == 6 && minor == 1)	//windows 7 or 2k8r2
                {
                    osVers = "2.";
                }
                else if (major == 6 && minor == 2)	//win8
                {
                    osVers = "3.";
                }
                else if (major == 6 && minor == 3)	//windows 8.1 or r8.1
                {
                    osVers = "4.";
                }
                else
                {
                    osVers = "5."; //win10 - WMI version kept as 5 for backwards compatability.  Report registry version (ex 1709)
                }

                osVers += osSKU;

                // Only text longer than two characters is cut, so "64-bit" gives "64" while
                // shorter text is used whole.
                if (osArchitecture != null && osArchitecture.Length > 2)
                    osArchitecture = osArchitecture.Substring(0, 2);

                osVers = osVers + osArchitecture + ".";

                // The group is always one digit and a dot, so the first two characters identify
                // it.
                if (osVers.Substring(0, 2) == "5.")
                {
                    //Windows 10:  append the ReleaseId from the registry (i.e. 1607, 1709, 1809) instead of the SP which does not exist for this OS.
                    string osReleaseId = "0";
                    using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + RENROTOR.Utils.CommonUtils.Set64BitPath() + "Microsoft\\Windows NT\\CurrentVersion"))
                    {
                        if (key != null)
                            osReleaseId = key.GetValue("ReleaseId", "0").ToString();

                        osVers += osReleaseId;
                    }
                }
                else
                {
                    osVers += osSP;
                }

                return osVers;
            }
            catch
            {
                return "err"; //return something valid.
            }
            finally
            {
                mos.Dispose();
            }
        }

        /// <summary>
        /// Queries root\nSpace on the local machine. The query runs in Get, and callers enumerate
        /// the returned rows.
        /// </summary>
        public static ManagementObjectCollection WmiCall(string nSpace, string query)
        {
            ManagementScope scope = new ManagementScope("\\\\localhost\\root\\" + nSpace);
            ObjectQuery qry = new ObjectQuery(query);
            ManagementObjectSearcher Srch = new ManagementObjectSearcher(scope, qry);
            return Srch.Get();
        }

        /// <summary>
        /// Looks up in registry for existing information about hardware
        /// </summary>
        private static void GetSystemInfoRegistry()
        {
            // Reads cached hardware values from the devices registry path; without that key
            // nothing changes. The string casts need string-typed values, and another kind throws
            // to the caller.
            RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RENROTOR.Utils.CommonUtils.LocalDevicesRegPath);
            if (key == null) return;
            ProductNumber = (string)key.GetValue("ProductNumber", string.Empty);
            ProductName = (string)key.GetValue("ProductName", string.Empty);
            // Text that is not a number counts as a missing value; a number value is read too.
            int productType;
            ProductType = int.TryParse(Convert.ToString(key.GetValue("ProductType", "-1")), out productType) ? productType : -1;
            SerialNumber = (string)key.GetValue("SerialNumber", string.Empty);
            ProductLineCode = (string)key.GetValue("ProductLineCode", string.Empty);
        }

        /// <summary>
        /// Reads DevicesScanned as eight digits of year, month and day with the invariant culture.
        /// A missing key or value, or text in another form, returns DateTime.MinValue, which
        /// CollectSystemInfo treats as never scanned.
        /// </summary>
        internal static DateTime GetDevicesScanned()
        {
            try
            {
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RENROTOR.Utils.CommonUtils.LocalDevicesRegPath);
                if (key == null) return DateTime.MinValue;
                string keyValue = (string)key.GetValue("DevicesScanned", string.Empty);
                if (String.IsNullOrEmpty(keyValue)) return DateTime.MinValue;
                return DateTime.ParseExact(keyValue, "yyyyMMdd", CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
            return DateTime.MinValue;
        }
        #endregion
    }
}
