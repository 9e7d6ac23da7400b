using System;

namespace VelriFen
{
    /// <summary>
    /// Tells whether the installed support app is an old one (before version 8), which this
    /// updater upgrades instead of updating.
    /// </summary>
    static class UpgradeUtils
    {
        internal static bool IsOldHPSA { get; private set; }

        /// <summary>
        /// Set when the run upgrades an old (version 7) support app: its servers are the CPSS ones.
        /// </summary>
        internal static bool IsHPSA7 { get; set; }

        /// <summary>
        /// The run installs what it finds (/a).
        /// </summary>
        internal static bool ApplyUpdates { get; set; }

        internal static void Init()
        {
            IsOldHPSA = SharedCommon.IsHPSAInstalled && new Version(SharedCommon.HPSAVersion) < new Version("8.0.0.0");
        }
    }
}
