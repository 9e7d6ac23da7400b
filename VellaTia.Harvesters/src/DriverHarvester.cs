/*
 * Finds the installed print driver for the printer at a product instance URI and passes that
 * driver's registry path to RegistryHarvester, yielding whatever files it returns. It scans the
 * printers under the local machine's Print\Printers key and picks the first whose stored address
 * contains the URI host. It then reads that printer's driver name and searches each print
 * environment for a driver key of that name, trying Version-3 before Version-4. If any step finds
 * nothing, the sequence ends with no files.
 */
namespace VellaTia.Harvesters
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Win32;
    using VellaTia.Common;

    public class DriverHarvester : IHarvester
    {
        public string SourceName
        {
            get { return "driver"; }
        }

        public IEnumerable<HarvestedFile> HarvestFiles(string productInstance, IEnumerable<TemplateFile> templateFiles)
        {
            Uri url;

            try
            {
                url = new Uri(productInstance);
            }
            catch (UriFormatException)
            {
                yield break;
            }

            var baseRegKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers");
            if (baseRegKey == null)
            {
                yield break;
            }

            RegistryKey printerRegKey = null;
            RegistryKey driverRegKey = null;
            var addressRegHive = string.Empty;
            var addressRegName = string.Empty;
            const string DriverNameRegHive = "DsSpooler";
            foreach (var printerKeyName in baseRegKey.GetSubKeyNames())
            {
                // Each printer's subkey is opened here, and it is kept only when its address
                // matches.
                driverRegKey = baseRegKey.OpenSubKey(printerKeyName);

                addressRegHive = string.Empty;
                addressRegName = string.Empty;
                // The scheme decides which subkey and value hold the printer's address: the device
                // instance id for usb, or an address value under PrinterDriverData for http or
                // https. Any other scheme leaves both names empty.
                switch (url.Scheme.ToUpperInvariant())
                {
                    case "USB":
                        addressRegHive = "PnPData";
                        addressRegName = "DeviceInstanceId";
                        break;
                    case "HTTP":
                    case "HTTPS":
                        addressRegHive = "PrinterDriverData";
                        addressRegName = "HPEWSIPAddress";
                        break;
                }

                try
                {
                    // The match is a case-insensitive substring test, so host printer1 matches a
                    // stored value PRINTER1.local. A missing subkey or value throws, and that
                    // printer is skipped.
                    if (driverRegKey.OpenSubKey(addressRegHive).GetValue(addressRegName).ToString().ToUpperInvariant().Contains(url.Host.ToUpperInvariant()))
                    {
                        // The matched key stays open for the driver-name lookup below. Each
                        // non-matching key is closed before the next printer is tried.
                        printerRegKey = driverRegKey;
                        break;
                    }
                } 
                catch (Exception)
                {
                    // Null reference exceptions can occur if the chosen registry key doesn't contain our expected subkeys
                }

                // not the printer at the host
                driverRegKey.Close();
            }

            if (printerRegKey == null)
            {
                yield break;
            }

            const string DriverName = "driverName";
            var driverModuleVersion = string.Empty;
            try
            {
                // The driverName value under the printer's DsSpooler subkey names the driver whose
                // key is searched for next.
                driverModuleVersion = printerRegKey.OpenSubKey(DriverNameRegHive).GetValue(DriverName).ToString();
            }
            catch (Exception)
            {
                yield break;
            }

            // Openning TOP-level to serach for specific driver version
            var driverVersionRegKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Environments");
            if (driverVersionRegKey == null)
            {
                yield break;
            }

            RegistryKey driverVersionModRegKey = null;
            // Each subkey here is a print environment. The first environment that holds a driver
            // key with the matched name is used.
            foreach (var driverVersion in driverVersionRegKey.GetSubKeyNames())
            {
                try
                {
                    // First try V3 version for driver
                    driverVersionModRegKey = driverVersionRegKey.OpenSubKey(string.Format(@"{0}\Drivers\Version-3\{1}", driverVersion, driverModuleVersion));

                    // Next try V4 version for driver
                    if (driverVersionModRegKey == null)
                    {
                        driverVersionModRegKey = driverVersionRegKey.OpenSubKey(string.Format(@"{0}\Drivers\Version-4\{1}", driverVersion, driverModuleVersion));
                    }

                    if (driverVersionModRegKey != null)
                    {
                        break;
                    }
                }
                catch
                {
                    // If an open attempt throws, Version-4 is still tried for the same environment
                    // before the loop moves on.
                    try
                    {
                        driverVersionModRegKey = driverVersionRegKey.OpenSubKey(string.Format(@"{0}\Drivers\Version-4\{1}", driverVersion, driverModuleVersion));
                        if (driverVersionModRegKey != null)
                        {
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            if (driverVersionModRegKey == null)
            {
                yield break;
            }

            var registryHarvester = new RegistryHarvester();
            // RegistryKey.Name begins with the hive name, as in
            // HKEY_LOCAL_MACHINE\SYSTEM\...\Version-3\X. The text after the first backslash is
            // therefore the path below the hive, and it is passed on with no template files.
            foreach (var file in registryHarvester.HarvestFiles(driverVersionModRegKey.Name.Substring(driverVersionModRegKey.Name.IndexOf(@"\", System.StringComparison.InvariantCulture) + 1), null))
            {
                yield return file;
            }
        }
    }
}
