// Stand-in for the framework's privileged service (not part of the product), which keeps the
// device registry under HKLM\SOFTWARE\MellaDor\HPActiveSupport\Devices. Device detection runs
// DetectionInterop's DetectSync and records each printer found, with the status its LEDM pages
// give (ink levels, used paper); files are encrypted with a key of this stand-in's own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using DetectionInterop;
using Microsoft.Win32;

namespace HP.SupportFramework.ServiceManager.Interfaces
{
    public class ServiceInterface
    {
        private const string DevicesKey = @"SOFTWARE\MellaDor\HPActiveSupport\Devices";
        private static readonly byte[] FileKey = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("service stand-in file key"));

        public static ServiceInterface Instance { get; } = new ServiceInterface();

        /// <summary>
        /// Detects the printers and records them; printers recorded before that are not found
        /// now are no longer active. "OK", or "Error" when the detection failed.
        /// </summary>
        public object StartDeviceDetections(int timeout, string mode)
        {
            DeviceCollectionClass devices = new DeviceDetectionClass { MaximumTimeOut = timeout }.DetectSync();
            if (devices == null)
            {
                return "Error";
            }
            using (RegistryKey all = Registry.LocalMachine.CreateSubKey(DevicesKey))
            {
                foreach (string serial in all.GetSubKeyNames())
                {
                    using (RegistryKey known = all.OpenSubKey(serial, true))
                    {
                        if (known.GetValue("DetectMethod") != null)
                        {
                            known.SetValue("Active", "False");
                        }
                    }
                }
                foreach (DeviceClass device in devices.DeviceList)
                {
                    using (RegistryKey key = all.CreateSubKey(device.SerialNumber))
                    {
                        key.SetValue("ProductNumber", device.ModelNumber ?? string.Empty);
                        key.SetValue("ProductName", device.ModelName ?? string.Empty);
                        key.SetValue("SerialNumber", device.FullSerialNumber ?? string.Empty);
                        key.SetValue("DetectMethod", device.DetectMethod ?? string.Empty);
                        key.SetValue("ProductType", "1");
                        key.SetValue("Active", "True");
                        key.SetValue("Location", device.IpAddress ?? string.Empty);
                        RecordStatus(key, device.IpAddress);
                    }
                }
            }
            return "OK";
        }

        public void AddOrModifyDeviceProperty(string serialNumber, string name, string value, RegistryValueKind kind)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(DeviceKey(serialNumber)))
            {
                key.SetValue(name, value, kind);
            }
        }

        public void DeleteDevicesFromRegistry(List<string> serialNumbers)
        {
            serialNumbers.ForEach(serial => Registry.LocalMachine.DeleteSubKeyTree(DeviceKey(serial), false));
        }

        public void DeleteDeviceProperty(List<string> serialNumbers, List<string> names)
        {
            foreach (string serial in serialNumbers)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DeviceKey(serial), true))
                {
                    names.ForEach(name => key?.DeleteValue(name, false));
                }
            }
        }

        /// <summary>
        /// Drops the actions queued for the signed-in profile.
        /// </summary>
        public void RemoveProfileActions()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\MellaDor\HPActiveSupport\HPSF\ProfileActions", false);
        }

        public void SetAnalysisInstallLevel(string level)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Hewlett-Packard\HPActiveSupport\HPHC"))
            {
                key.SetValue("Install", level);
            }
        }

        public void SaveAsEncryptedFile(string text, string path)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = FileKey;
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                File.WriteAllBytes(path, aes.IV.Concat(cipher).ToArray());
            }
        }

        public string DecryptFile(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            using (Aes aes = Aes.Create())
            {
                aes.Key = FileKey;
                aes.IV = data.Take(16).ToArray();
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16));
            }
        }

        private static string DeviceKey(string serialNumber)
        {
            return string.IsNullOrEmpty(serialNumber) ? DevicesKey : DevicesKey + "\\" + serialNumber;
        }

        /// <summary>
        /// The cartridges' levels (subkey Consumables) and the used paper count, from the printer's
        /// LEDM pages.
        /// </summary>
        private static void RecordStatus(RegistryKey key, string address)
        {
            XDocument consumables = Ledm(address, "/DevMgmt/ConsumableConfigDyn.xml");
            if (consumables != null)
            {
                using (RegistryKey levels = key.CreateSubKey("Consumables"))
                {
                    foreach (XElement info in consumables.Descendants().Where(e => e.Name.LocalName == "ConsumableInfo"))
                    {
                        levels.SetValue(Value(info, "ConsumableLabelCode"), Value(info, "ConsumablePercentageLevelRemaining"));
                    }
                }
            }
            XDocument usage = Ledm(address, "/DevMgmt/ProductUsageDyn.xml");
            if (usage != null)
            {
                key.SetValue("UsedPaperCount", Value(usage.Root, "TotalImpressions"));
            }
        }

        private static string Value(XElement element, string name)
        {
            return element.Descendants().Where(e => e.Name.LocalName == name).Select(e => e.Value).FirstOrDefault();
        }

        private static XDocument Ledm(string address, string path)
        {
            try
            {
                using (var client = new WebClient())
                {
                    return XDocument.Parse(client.DownloadString("http://" + address + path));
                }
            }
            catch (WebException)
            {
                return null;
            }
        }
    }
}
