using System;
using IXVEVO.SupportFramework.Common.Utilities;

namespace IXVEVO.SUDFClient.Common
{
    /// <summary>
    /// This PC's operating system, as Windows records it under SOFTWARE\Microsoft\Windows NT\CurrentVersion.
    /// </summary>
    internal static class OSInformation
    {
        private const string CurrentVersionKey = @"Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// e.g. "Windows 10 Pro".
        /// </summary>
        internal static string OSProductName
        {
            get { return Convert.ToString(RegistryHelper.GetLMSoftwareKeyValue(CurrentVersionKey, "ProductName")); }
        }

        /// <summary>
        /// e.g. "Windows 10".
        /// </summary>
        internal static string OSVersionName
        {
            get
            {
                object major = RegistryHelper.GetLMSoftwareKeyValue(CurrentVersionKey, "CurrentMajorVersionNumber");
                return major == null ? string.Empty : "Windows " + major;
            }
        }

        /// <summary>
        /// e.g. "2009".
        /// </summary>
        internal static string ReleaseID
        {
            get { return Convert.ToString(RegistryHelper.GetLMSoftwareKeyValue(CurrentVersionKey, "ReleaseId")); }
        }

        /// <summary>
        /// "64" or "32".
        /// </summary>
        internal static string Architecture
        {
            get { return Environment.Is64BitOperatingSystem ? "64" : "32"; }
        }
    }
}
