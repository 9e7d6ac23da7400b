/*
 * Reads registry values named by template file names and reports them as "Registry"
 * HarvestedFiles. The public two-argument HarvestFiles runs the iterator overload against BaseKey
 * (LocalMachine by default) and materializes it, turning any exception into null. With no
 * templates, the iterator lists every value under the key named by productInstance. Otherwise, for
 * each template it looks under SOFTWARE\Wow6432Node, then under SOFTWARE, then through the native
 * 64-bit view. Binary values become yyyyMMdd-style text through ConvertByteKeytoDateString. The
 * native helpers each open a key, query it and close the handle in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using IXVEVO.SupportFramework.Common.Utilities;
using VellaTia.Common;
using Microsoft.Win32;

namespace VellaTia.Harvesters
{
    public class RegistryHarvester :  IHarvester
    {
        /// <summary>
        /// Predefined hive handle passed to RegOpenKeyEx; GetRegHiveFromString returns it only for
        /// the name "HKEY_LOCAL_MACHINE".
        /// </summary>
        static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);

        /// <summary>
        /// Access flags for RegOpenKeyEx; the helpers combine QueryValue with WOW64_64Key to read
        /// the 64-bit view of the registry.
        /// </summary>
        public enum RegSAM
        {
            QueryValue = 0x00000001,
            SetValue = 0x00000002,
            CreateSubKey = 0x00000004,
            EnumerateSubKeys = 0x00000008,
            Notify = 0x00000010,
            CreateLink = 0x00000020,
            WOW64_32Key = 0x00000200,
            WOW64_64Key = 0x00000100,
            WOW64_Res = 0x00000300,
            Read = 0x00020019,
            Write = 0x00020006,
            Execute = 0x00020019,
            AllAccess = 0x000f003f
        }


        #region Extern calls
        [DllImport("Advapi32.dll")]
        private static extern uint RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, out int phkResult);

        [DllImport("Advapi32.dll")]
        private static extern uint RegCloseKey(int hKey);

        /// <summary>
        /// Both this import and the next bind the same RegQueryValueEx entry point and differ only
        /// in the data buffer (StringBuilder or byte array) and string marshalling. lpcbData passes
        /// the buffer size in and receives the data size back.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx")]
        public static extern int RegQueryValueExString(
            int hKey,
            string lpValueName,
            int lpReserved,
            ref RegistryValueKind lpType,
            StringBuilder lpData,
            ref uint lpcbData);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx", CharSet = CharSet.Unicode)]
        private static extern int RegQueryValueExByteArray(
            int hKey,
            string lpValueName,
            int lpReserved,
            ref RegistryValueKind lpType,
            [Out] byte[] lpData,
            ref uint lpcbData);
        #endregion
        public string SourceName
        {
            get { return "registry"; }
        }

        public RegistryKey BaseKey { get; set; }

        /// <summary>
        /// Chains to the other constructor with HKEY_LOCAL_MACHINE as the base key.
        /// </summary>
        public RegistryHarvester() : this(Registry.LocalMachine)
        {
        }

        public RegistryHarvester(RegistryKey baseKey)
        {
            BaseKey = baseKey;
        }

        /// <summary>
        /// ToList forces the whole lazy iteration inside this try, so errors raised while iterating
        /// are caught here; callers must expect null, not an empty list, on failure.
        /// </summary>
        public IEnumerable<HarvestedFile> HarvestFiles(string productInstance, IEnumerable<TemplateFile> templateFiles)
        {
            try
            {
                return HarvestFiles(productInstance, templateFiles, BaseKey).ToList();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The one StringBuilder is reused: in the no-template branch it collects all values, and
        /// in the template loop it is cleared for each template.
        /// </summary>
        public IEnumerable<HarvestedFile> HarvestFiles(string productInstance, IEnumerable<TemplateFile> templateFiles, RegistryKey root)
        {
            StringBuilder sb = new StringBuilder();
            if (templateFiles == null)
            {
                // DriverHarvester hands over a key path with no templates: every value of that key
                // is reported.
                RegistryKey driverKey = root.OpenSubKey(productInstance);
                // A missing key yields no file at all.
                if (driverKey != null)
                {
                    foreach (string name in driverKey.GetValueNames())
                    {
                        object value = driverKey.GetValue(name);
                        // Multi-string values are joined with commas, and other values are
                        // formatted as they are; e.g. A="x", B={"p","q"} gives "A: x\nB: p,q\n".
                        sb.AppendFormat("{0}: {1}\n", name, value is string[] ? string.Join(",", (string[])value) : value);
                    }
                    // RelativePath carries the opened key's full name.
                    yield return new HarvestedFile { Filename = "Registry", RelativePath = driverKey.ToString(), Text = sb.ToString() };
                }
                yield break;
            }

            // One "Registry" file is yielded per template, holding that template's values only.
            foreach (TemplateFile templateFile in templateFiles)
            {
                // Clearing here keeps each yielded file limited to its own template's lines.
                sb.Clear();
                try
                {
                    // The registry path comes from the template's FileName, not from the match, so
                    // every match of a template reads the same value and match.Name only labels
                    // the line.
                    foreach (MatchData match in templateFile.Matches.Matches)
                    {
                        // Try to get the 64 bit value here as well as the 32 bit.
                        string fileName = templateFile.FileName;
                        // Example: "Vendor\App\Ver" has its last backslash at 10, giving
                        // "SOFTWARE\Wow6432Node\Vendor\App", "SOFTWARE\Vendor\App" and value
                        // "Ver". With no backslash the index is -1, Substring throws, and the
                        // catch below ends the harvest.
                        int index = fileName.LastIndexOf('\\');
                        string str6432 = string.Format(@"SOFTWARE\Wow6432Node\{0}", fileName.Substring(0,index));
                        string str32 = string.Format(@"SOFTWARE\{0}", fileName.Substring(0,index));
                        string val = fileName.Substring(index+1, fileName.Length - index - 1);

                        // When the Wow6432Node key lacks the value, the plain key is tried.
                        RegistryKey key = root.OpenSubKey(str6432);
                        // The Wow6432Node key counts only if it actually holds the value;
                        // otherwise the plain SOFTWARE path is tried.
                        if (key != null && key.GetValue(val) != null)
                        {
                            // Binary values are decoded as dates, and all other values take the
                            // string branch.
                            if (key.GetValue(val) != null && key.GetValue(val).GetType().FullName.Equals("System.Byte[]"))
                            {
                                string convdate = ConvertByteKeytoDateString(key.GetValue(val));
                                sb.AppendFormat("{0}: {1}\n", match.Name, convdate);
                            }
                            else
                            {
                                // A non-string value such as a DWORD becomes null through "as
                                // string" and is written as an empty value ("Name: ").
                                sb.AppendFormat("{0}: {1}\n", match.Name, key.GetValue(val) as string);
                            }
                        }
                        else
                        {
                            // The key might be 32 bits
                            key = root.OpenSubKey(str32); 
                            // Once the plain key opens, its result is used even if the value is
                            // absent, which writes an empty value instead of trying the 64-bit
                            // view.
                            if (key != null)
                            {
                                if (key.GetValue(val) != null && key.GetValue(val).GetType().FullName.Equals("System.Byte[]"))
                                {
                                    string convdate = ConvertByteKeytoDateString(key.GetValue(val));
                                    sb.AppendFormat("{0}: {1}\n", match.Name, convdate);
                                }
                                else
                                {
                                    sb.AppendFormat("{0}: {1}\n", match.Name, key.GetValue(val) as string);
                                }
                            }
                            else
                            {
                                // 64 bit registry view
                                string valAsString = GetValueFrom64RegistryKey(root.Name, str32, val);
                                // "no" marks a value that none of the three lookups found.
                                if (valAsString != null)
                                {
                                    sb.AppendFormat("{0}: {1}\n", match.Name, valAsString);
                                }
                                else
                                {
                                    sb.AppendFormat("{0}: no\n", match.Name);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // One failing template ends the whole sequence: files already yielded stay,
                    // and later templates are skipped.
                    DebugLog.LogDebugMessage(string.Format("The registry harvester failed: {0}", ex), DebugLog.IndentType.Normal);
                    yield break;
                }

                if (root != null)
                {
                    // RelativePath names the root key, not the subkey the values came from.
                    var registryFile = new HarvestedFile
                    {
                        Filename = "Registry",
                        RelativePath = root.ToString(),
                        Text = sb.ToString(),
                    };

                    yield return registryFile;
                }
            }
        }

        /// <summary>
        /// Reads a value through the native API with the 64-bit view. The value type is queried
        /// first, and "Binary" values are decoded as dates while everything else is read as text. A
        /// hive name other than HKEY_LOCAL_MACHINE maps to handle 0, the open fails, and the result
        /// is null.
        /// </summary>
        private string GetValueFrom64RegistryKey(string rootRegistry, string regKeyName, string regValueName)
        {
            // get the registry key handle to pass on for queries !
            UIntPtr handle = GetRegHiveFromString(rootRegistry);
            string strValType;
            try
            {
                strValType = GetRegKey64Type(handle, regKeyName, RegSAM.WOW64_64Key, regValueName);
            }
            catch (DllNotFoundException)
            {
                // A host without advapi32 has no 64-bit view.
                return null;
            }
            // A null type means the key could not be opened.
            if (strValType != null)
            {
                if (strValType.Equals("Binary"))
                {
                    byte[] binKeyVal = GetRegKey64AsByteArray(handle, regKeyName, RegSAM.WOW64_64Key, regValueName);
                    return ConvertByteKeytoDateString(binKeyVal);                 
                }
                else
                {
                    return GetRegKey64AsString(handle, regKeyName, RegSAM.WOW64_64Key, regValueName);
                }
            }
            return null;
        }

        /// <summary>
        /// Reads bytes 0–1 as the year, 2–3 as the month and 6–7 as the day, each through
        /// BitConverter in machine byte order, and skips bytes 4–5. Example on a little-endian
        /// machine: E7 07 03 00 ?? ?? 09 00 gives 2023, 3 and 9, so the result is "20230309". Month
        /// and day are padded to two digits, the year is not. Fewer than 8 bytes, or a value that
        /// is not a byte array, throws and returns null.
        /// </summary>
        private string ConvertByteKeytoDateString(object keyValue)
        {
            try
            {
                byte[] newArray = (byte[])keyValue;
                // Byte array from 64 bit Registry.
                // Decode the byte array.
                byte[] year = new byte[] { newArray[0], newArray[1] };
                byte[] month = new byte[] { newArray[2], newArray[3] };
                byte[] day = new byte[] { newArray[6], newArray[7] };

                UInt16 iday = BitConverter.ToUInt16(day, 0);
                UInt16 imonth = BitConverter.ToUInt16(month, 0);
                UInt16 iyear = BitConverter.ToUInt16(year, 0);
                return iyear.ToString() + imonth.ToString("D2") + iday.ToString("D2");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only the local-machine hive is mapped; any other name gives 0, which the helpers pass on
        /// to RegOpenKeyEx.
        /// </summary>
        private static UIntPtr GetRegHiveFromString(string inString)
        {
            if (inString == "HKEY_LOCAL_MACHINE")
                return HKEY_LOCAL_MACHINE;
            return new UIntPtr(0);
        }


        /// <summary>
        /// Returns the name of the value's RegistryValueKind. The query's return code is ignored,
        /// so a missing value leaves the kind Unknown and returns "Unknown", not null, and the
        /// caller then takes the string path.
        /// </summary>
        private static String GetRegKey64Type(UIntPtr inHive, String inKeyName, RegSAM in32or64key, String inPropertyName)
        {
            int hKey = 0;
            try
            {
                // The key is opened for reading only, in the requested registry view; on an open
                // failure null is returned, and the finally block closes only a handle that was
                // actually set.
                uint lResult = RegOpenKeyEx(inHive, inKeyName, 0, (int)RegSAM.QueryValue | (int)in32or64key, out hKey);
                if (lResult != 0)
                {
                    return null;
                }

                RegistryValueKind resultType = RegistryValueKind.Unknown;
                uint nSize = 1024;   // limit value to 1 Kb
                StringBuilder sb = new StringBuilder(1024);
                RegQueryValueExString(hKey, inPropertyName, 0, ref resultType, sb, ref nSize);
                return resultType.ToString();
            }
            finally
            {
                if (hKey != 0)
                    RegCloseKey(hKey);
            }
        }

        /// <summary>
        /// Same open and query as GetRegKey64Type, but returns the buffer's text; if the query
        /// fails, the empty buffer gives "".
        /// </summary>
        private static String GetRegKey64AsString(UIntPtr inHive, String inKeyName, RegSAM in32or64key, String inPropertyName)
        {
            int hKey = 0;
            try
            {
                uint lResult = RegOpenKeyEx(inHive, inKeyName, 0, (int)RegSAM.QueryValue | (int)in32or64key, out hKey);
                if (lResult != 0)
                {
                    return null;
                }

                RegistryValueKind resultType = RegistryValueKind.Unknown;
                uint nSize = 1024;   // limit value to 1 Kb
                StringBuilder sb = new StringBuilder(1024);
                RegQueryValueExString(hKey, inPropertyName, 0, ref resultType, sb, ref nSize);
                return sb.ToString();
            }
            finally
            {
                if (hKey != 0)
                    RegCloseKey(hKey);
            }
        }

        /// <summary>
        /// Queries twice: the first call, with a 1000-byte buffer, leaves the data size in nSize,
        /// and the second call fills an array of exactly that size, so the returned array has no
        /// trailing padding.
        /// </summary>
        private static byte[] GetRegKey64AsByteArray(UIntPtr inHive, String inKeyName, RegSAM in32or64key, String inPropertyName)
        {
            int hKey = 0;
            try
            {
                uint lResult = RegOpenKeyEx(inHive, inKeyName, 0, (int)RegSAM.QueryValue | (int)in32or64key, out hKey);
                if (lResult != 0)
                {
                    return null;
                }

                RegistryValueKind resultType = RegistryValueKind.Unknown;
                byte[] sbb = new byte[1000];
                uint nSize = (uint)sbb.Length;   // limit value to 1 Kb
                RegQueryValueExByteArray(hKey, inPropertyName, 0, ref resultType, sbb, ref nSize);

                // actual byte array with the matching sie
                sbb = new byte[nSize];
                RegQueryValueExByteArray(hKey, inPropertyName, 0, ref resultType, sbb, ref nSize);
                return sbb;
            }
            finally
            {
                if (hKey != 0)
                    RegCloseKey(hKey);
            }
        } 

    }
}
