/*
 * Runs an upgrade by copying the updater executable and its .config file into the updater temp
 * folder and launching that copy. The constructor fixes both temp destinations. ExecuteUpgrade
 * calls CopyToTemp first and launches only when it reports success. The command-line switches
 * depend on UpgradeUtils.IsHPSA7 and then on manual, forced or silent mode. ExecuteUpgrade returns
 * true once a launch was issued and never reads the process result.
 */
using System;
using System.IO;
using VelriFen.Utilities;
using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen
{
    class UpgradeEngine
    {
        string updaterInTemp;
        string updaterInTempConfig;

        public UpgradeEngine()
        {
            string tempPath = PathUtil.GetUpdaterTempPath("");
            updaterInTemp = Path.Combine(tempPath, SharedCommon.UpdaterName);
            updaterInTempConfig = Path.Combine(tempPath,SharedCommon.UpdaterName+".config");
           
        }

        public bool ExecuteUpgrade()
        {
            if (CopyToTemp())
            {
                if (UpgradeUtils.IsHPSA7)
                {
                    if (SharedCommon.ManulMode)
                    {
                        SharedCommon.RunProcess(updaterInTemp, false, "/a /i", -1, true, true, "");                    
                    }
                    else if (SharedCommon.ForceUpdate)
                    {
                        SharedCommon.RunProcess(updaterInTemp, false, "/a /i /silent /a", -1, true, true, "");
                    }                       
                    else
                    {
                        SharedCommon.RunProcess(updaterInTemp, false, "/a /i /silent", -1, true, true, "");
                    }
                }
                else
                {
                    // The /m switch is added whenever manual mode is on or the main window is not
                    // silent.
                    if (SharedCommon.ManulMode || !View.MainWindow.IsSilent)
                    {
                        SharedCommon.RunProcess(updaterInTemp, false, "/u /m /i", -1, true, true, "");
                    }
                    else
                    {                        
                        SharedCommon.RunProcess(updaterInTemp, false, "/u /i", -1, true, true, "");
                    }
                }

                return true;
            }
            return false;
        }

        private bool CopyToTemp()
        {
            // Prefers the file at Program.newUpdater when it exists, else the installed updater at
            // SharedCommon.UpdaterPath plus UpdaterName. The .config is taken from next to
            // whichever one is chosen.
            string newUpdater = File.Exists(Program.newUpdater) ? Program.newUpdater : (SharedCommon.UpdaterPath + SharedCommon.UpdaterName);
            try
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Copy latest updater to temp folder to execute", DebugLog.IndentType.None);

                File.Copy(newUpdater, updaterInTemp, true);
                File.Copy(newUpdater + ".config", updaterInTempConfig, true);
            }
            catch (Exception ex)
            {
                SharedCommon.ErrorText = ex.Message;
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("downloadConfig: exception: " + ex.Message, DebugLog.IndentType.None);
                // A failed copy still counts as success if an updater from an earlier run is
                // already in temp, so that existing copy is launched; ErrorText keeps the failure
                // message.
                return File.Exists(updaterInTemp);
            }

            return true;
        }
    }
}
