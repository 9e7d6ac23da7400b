/*
 * Runs the upgrade's steps in order and ends every path in one Report.PostIISLog call, whose
 * status becomes the return value. Close runs in finally on every path, including exceptions.
 */
using System;

namespace VelriFen
{
    /// <summary>
    /// Upgrades an old support app to the current one: the upgrade package the server offers is
    /// downloaded and installed, and the result reported.
    /// </summary>
    static class UpgradeToNew
    {
        internal static int Execute()
        {
            var upgrade = new UpgradeUpdater();
            try
            {
                if (!upgrade.IsUpdateNeeded())
                {
                    // When no upgrade is needed, a server-config failure reports ConfigFileError,
                    // and otherwise NoUpdates.
                    return Report.PostIISLog(upgrade.serverFail ? StatusCodeEnum.ConfigFileError : StatusCodeEnum.NoUpdates,
                        Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText);
                }
                // Upgrade is marked as needed before the download, so a download failure reports
                // it too.
                SharedCommon.NeededUpdates |= UpdateType.Upgrade;
                StatusCodeEnum download = upgrade.Download();
                if (download != StatusCodeEnum.Success)
                {
                    return Report.PostIISLog(download, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText);
                }
                InstallStatus install = upgrade.Install();
                // This default covers Fail, ExtractFailuare and NoInstall.
                StatusCodeEnum result = StatusCodeEnum.InstallFailure;
                if (install == InstallStatus.Pass || install == InstallStatus.Reboot)
                {
                    SharedCommon.AppliedUpdates |= UpdateType.Upgrade;
                    result = install == InstallStatus.Reboot ? StatusCodeEnum.RebootNeeded : StatusCodeEnum.Success;
                }
                else if (install == InstallStatus.Timeout)
                {
                    result = StatusCodeEnum.InstallUpgradeTimeout;
                }
                // The server version is reported empty when the server named none, and is compared
                // against the support app's installed version.
                return Report.PostIISLog(result, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText,
                    upgrade.serVer == null ? "" : upgrade.serVer.ToString(), SharedCommon.HPSAVersion);
            }
            finally
            {
                upgrade.Close();
            }
        }
    }
}
