using System;

namespace VelriFen
{
    /// <summary>
    /// Tells the support app's taskbar icon what the updater is doing: one value per status under
    /// SELRERIX\Taskbar, 1 while it holds.
    /// </summary>
    static class HPSATaskbarWrapper
    {
        internal enum Status
        {
            Scan,
            DownloadAndInstall,
            NewHPSAPending,
            RebootPending
        }

        internal static void SetTaskbar(Status status, int value)
        {
            RegistryHelper.CreateKeyIfNotExist(RegPaths.Local_SELRERIX, "Taskbar");
            RegistryHelper.SetValue(RegPaths.Local_SELRERIX + "\\Taskbar", status.ToString(), value.ToString());
        }
    }
}
