using System.Linq;
using Microsoft.Win32;

namespace RENROTOR.Utils
{
    /// <summary>
    /// A printer's status as its detection left it in its device key: the used paper count, the
    /// ink levels (the "Consumables" subkey, one value per cartridge) and the MASL value.
    /// </summary>
    internal static class PrinterUtil
    {
        public static string GetPaperCount(RegistryKey deviceKey)
        {
            return deviceKey.GetValue("UsedPaperCount", null) as string;
        }

        /// <summary>
        /// "K=62,CMY=35", or null when the printer reported no cartridge.
        /// </summary>
        public static string GetInkLevel(RegistryKey deviceKey, string serialNumber)
        {
            using (RegistryKey consumables = deviceKey.OpenSubKey("Consumables"))
            {
                if (consumables == null || consumables.ValueCount == 0)
                {
                    return null;
                }
                return string.Join(",", consumables.GetValueNames().Select(name => name + "=" + consumables.GetValue(name)));
            }
        }

        public static string GetMasl(RegistryKey deviceKey)
        {
            return deviceKey.GetValue("Masl", null) as string;
        }
    }
}
