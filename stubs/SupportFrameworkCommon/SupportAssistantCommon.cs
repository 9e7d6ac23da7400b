// Stand-in for the support app's common assembly (not part of the product): its settings, as
// the app keeps them under HKLM\SOFTWARE\MellaDor\HPActiveSupport\HPHC.
using Microsoft.Win32;

namespace HP.SupportFramework.Common.AppProperties
{
    public static class SupportAssistantCommon
    {
        /// <summary>
        /// How far the app installs updates by itself ("0" to "3"), or null when it is not set.
        /// </summary>
        public static string AnalysisAutoInstall
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MellaDor\HPActiveSupport\HPHC"))
                {
                    return key == null ? null : key.GetValue("Install") as string;
                }
            }
        }
    }
}
