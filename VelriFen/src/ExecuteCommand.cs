/*
 * Runs one command-line mode and turns its outcome into an integer status code, usually after
 * sending it through Report.PostIISLog. The -l path checks for the 4.5-or-higher runtime and, if
 * it is missing, downloads and quietly runs its installer. It then downloads, extracts and runs
 * the HPSALight setup, counting retries in HPSALightStatus and rescheduling itself through
 * TaskScheduleManager. The -f path checks, downloads and installs patch and SSF updates with the
 * service stopped, -r refreshes resources, and -u checks for upgrades or shows MainWindow. State
 * is shared through the static SharedCommon and Report members, and Execute's finally block
 * removes tasks and registry keys after every mode.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using VelriFen.FenraNix;
using VelriFen.Utilities;
using VelriFen.View;
using VelriFen.WelriTo;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace VelriFen
{
    /// <summary>
    /// Holds the mode given at construction; Execute runs it, and the private fields carry results
    /// from the -l handler to Execute's cleanup.
    /// </summary>
    class ExecuteCommand
    {
        /// <summary>
        /// Mode
        /// </summary>
        private Mode mode;

        /// <summary>
        /// Set only after HPSALight setup succeeds in Execute_l; Execute's finally block reads it
        /// to remove the 'Install HPSA' scheduled task, so failed runs keep that task for a retry.
        /// </summary>
        private bool deleteInstallHPSALightTask;

        /// <summary>
        /// Created only when Execute_l reaches the silent install path; its RetryCount caps
        /// reinstall attempts at three.
        /// </summary>
        private HPSALightStatus lStatus;

        public ExecuteCommand(Mode m)
        {
            this.mode = m;
        }

        /// <summary>
        /// One instance serves every handler and Execute's cleanup, so all task checks, creations
        /// and deletions go through it.
        /// </summary>
        TaskScheduleManager taskMgr = new TaskScheduleManager();


        /// <summary>
        /// Execute it
        /// </summary>
        /// <returns>return status code</returns>
        public int Execute()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Main: Begin execute command", DebugLog.IndentType.None);

            try
            {
                // A Mode value outside the five cases leaves the switch and, after the finally
                // block, returns Success.
                switch (mode)
                {
                    case Mode.t:
                        return Execute_t();
                    case Mode.f:
                        return Execute_f();
                    case Mode.r:
                        return Execute_r();
                    case Mode.u:
                        return Execute_u();
                    case Mode.l:
                        return Execute_l();
                }
            }
            catch (Exception ex)
            {
                // An exception from any handler is logged and reported as UnKnownException; it is
                // not rethrown.
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception when executing command: " + ex.Message, DebugLog.IndentType.None);
                    DebugLog.LogDebugMessage("Exception when executing command: " + ex.StackTrace, DebugLog.IndentType.None);
                }
                SharedCommon.ErrorText = ("<ExecuteCommand_Execute>:" + ex.Message) + "/n" + ex.StackTrace;
                // The value returned by PostIISLog becomes the exit code, and the needed and
                // applied update flags are sent as 16-bit numbers.
                return Report.PostIISLog(StatusCodeEnum.UnKnownException, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
            }
            finally
            {
                // Runs after every mode, including early returns and exceptions. The install key
                // read by InstallHPSA is removed once the runtime-download flow has run, except
                // when the run ended on a privilege problem, in which case the key stays in place.
                if (SharedCommon.Net45DownloadAndInstall
                    && (Report.CurrentStatus != (int)StatusCodeEnum.PrivilegeIssue))
                {
                    DeleteInstallHPSAKeys();
                }
                // A logon run that finds the system restarted removes the LastUpdaterRunTime stamp
                // written before the reboot and removes the logon task, so it is not left
                // scheduled.
                if (SharedCommon.IsLogonTask && SharedCommon.IsSystemRestarted())
                {
                    RegistryHelper.DeleteValue(RegPaths.Local_SELRERIX, "LastUpdaterRunTime", false);
                    if (taskMgr.DoesHPSATaskExist("IXVEVO Support Solutions Framework Updater – Install HPSA Logon Task"))
                    {
                        taskMgr.DeleteTask("IXVEVO Support Solutions Framework Updater – Install HPSA Logon Task");
                    }
                }
                // deleteInstallHPSALightTask is true only after a successful HPSALight install, so
                // the retry task survives failed attempts.
                if (deleteInstallHPSALightTask
                    && taskMgr.DoesHPSATaskExist("IXVEVO Support Solutions Framework Updater – Install HPSA"))
                {
                    taskMgr.DeleteTask("IXVEVO Support Solutions Framework Updater – Install HPSA");
                }
            }

            return (int)StatusCodeEnum.Success;
        }

        /// <summary>
        /// Execute -t mode
        /// </summary>
        /// <returns>return status code</returns>
        public int Execute_t()
        {
            // Registers the updater task first. The result is posted only when the run is manual,
            // AutoInstall is 1 or more, or CIPOptin is "1". Example: with ManulMode false,
            // AutoInstall 0 and CIPOptin "0", the method returns Success without posting anything.
            taskMgr.CreateUpdaterTask();
            if (!SharedCommon.ManulMode
                && (SharedCommon.AutoInstall < 1) && (SharedCommon.CIPOptin != "1"))
            {
                //Not need to report back when silent
                return (int)StatusCodeEnum.Success;
            }
            return Report.PostIISLog(StatusCodeEnum.Success, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
        }

        /// <summary>
        /// Execute -l mode
        /// </summary>
        /// <returns>return status code</returns>
        public int Execute_l()
        {
            // result collects the outcome of the silent install path and is posted and returned at
            // the end; each failure branch overwrites it.
            StatusCodeEnum result = StatusCodeEnum.Success;
            // A logon-triggered run before any restart stops at once with RebootWait. The logon
            // task stays in place, because Execute's cleanup removes it only after a restart.
            if (SharedCommon.IsLogonTask && !SharedCommon.IsSystemRestarted())
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("User log on without reboot, exit now", DebugLog.IndentType.None);
                return (int)StatusCodeEnum.RebootWait;
            }

            //check reboot time
            if (SharedCommon.ManulMode)
            {
                // RestartTrigger holds "day-hour" of the restart request; a manual run that starts
                // more than a day after that switches to silent install.
                var rebootTime = RegistryHelper.GetValueAsString(RegPaths.Local_SELRERIX, "RestartTrigger", false, null);
                if (!string.IsNullOrEmpty(rebootTime))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Last reboot time: " + rebootTime, DebugLog.IndentType.None);
                    try
                    {
                        string[] tempStr = rebootTime.Split('-');
                        int rebootDay = int.Parse(tempStr[0]);
                        int rebootHour = int.Parse(tempStr[1]);
                        // Only the day of the month is stored, so a restart in the month before
                        // counts the days of that month too. Malformed values are swallowed by the
                        // empty catch.
                        int days = DateTime.Now.Day - rebootDay;
                        if (days < 0)
                        {
                            DateTime lastMonth = DateTime.Now.AddMonths(-1);
                            days += DateTime.DaysInMonth(lastMonth.Year, lastMonth.Month);
                        }
                        // When the restart was exactly one day ago, the run only counts as late
                        // once the current hour passes the stored hour. Example: "31-10" read on
                        // the 1st at 15:00, after a 31-day month, gives days = 1 - 31 + 31 = 1,
                        // and 15 > 10, so ManulMode turns false; at 09:00 the same day the run
                        // stays manual.
                        if (days > 1
                            || (days == 1 && DateTime.Now.Hour > rebootHour))
                        {
                            SharedCommon.ManulMode = false;
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Reboot happens after 24 hours, change to silent install.", DebugLog.IndentType.None);
                        }
                    }
                    catch
                    { }
                }

                // The value is deleted whether or not it parsed, so this check applies only to the
                // first manual run after the restart request.
                RegistryHelper.DeleteValue(RegPaths.Local_SELRERIX, "RestartTrigger", false);
            }

            // The result is kept because it decides both this early exit and whether the runtime
            // download below is skipped.
            bool is45orHigherInstalled = NetVersion.Is45orHigherInstalled();
            if (is45orHigherInstalled)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage(".Net Framework 4.5 already exist in OS", DebugLog.IndentType.None);

                // In the runtime-download flow, a runtime that is already present ends the run
                // here. A normal run returns Success, and a logon run goes on to InstallHPSA with
                // the path and arguments stored in the registry.
                if (SharedCommon.Net45DownloadAndInstall)
                {
                    if (!SharedCommon.IsLogonTask)
                        return (int)StatusCodeEnum.Success;
                    else
                        return InstallHPSA();
                }
            }

            //Main UI mode execute here
            if (SharedCommon.ManulMode)
            {
                // The setup window runs on this thread until it closes, and Report.CurrentStatus
                // is returned afterwards.
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new SSFSetupWindow()
                    {
                        Text = "IXVEVO Support Solutions Framework " + Localization.Instance.GetTranslationFromKey("Setup"),
                    });
                }
                finally
                {
                    // Temp files are removed even if the window throws; the service start is
                    // skipped when the runtime-download flag is set.
                    PathUtil.DeleteTempFolder("");
                    if (!SharedCommon.Net45DownloadAndInstall)
                        ServiceUtil.StartService();
                }
                return Report.CurrentStatus;
            }

            //HPSA silent install mode start from here
            lStatus = new HPSALightStatus();
            // A stored retry count of three or more ends the silent path: the retry task and the
            // HPSAInstallRetry value are removed, and Success is returned without posting.
            if (lStatus.RetryCount >= 3)
            {
                if (taskMgr.DoesHPSATaskExist("IXVEVO Support Solutions Framework Updater – Install HPSA"))
                {
                    taskMgr.DeleteTask("IXVEVO Support Solutions Framework Updater – Install HPSA");
                }
                RegistryHelper.DeleteValue(RegPaths.Local_SELRERIX, "HPSAInstallRetry", false);
                return (int)StatusCodeEnum.Success;
            }

            // alreadyInstalledHPSA becomes true once the runtime is known to be present, either
            // found already or installed with exit code 0. Only then is the HPSALight install
            // below attempted.
            bool alreadyInstalledHPSA = false;
            string tempPath = PathUtil.GetUpdaterTempPath("");
            //install .Net Framework 4.5 if it's not exist
            if (!is45orHigherInstalled)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Downloand And Install .Net Framework 4.5", DebugLog.IndentType.None);
                // NeededUpdates is a set of flags, and |= adds the runtime bit without clearing
                // other bits; AppliedUpdates gets the same bit only when the install works.
                SharedCommon.NeededUpdates |= UpdateType.Net45Install;
                if (WebUtil.DownloadFileFromServer("https://go.microsoft.com/fwlink/?LinkId=225702", (tempPath + "NetFramework45.exe"), false))
                {
                    // Runs the downloaded installer with "/q /norestart"; its exit code picks one
                    // of three branches: reboot needed, failure or success.
                    int installCodeNet45 = SharedCommon.RunProcess((tempPath + "NetFramework45.exe"), true, "/q /norestart", 0, false, true, "");
                    // A required reboot ends this run. The retry task is replaced by a logon task
                    // running "/l /logon", unless this is the runtime-download flow.
                    // LastUpdaterRunTime is stamped in invariant culture (Execute's cleanup
                    // removes it after the restart), and the reboot result is posted.
                    if (installCodeNet45 == (int)StatusCodeEnum.RebootNeeded)
                    {
                        result = StatusCodeEnum.Net45RequireReboot;
                        if (taskMgr.DoesHPSATaskExist("IXVEVO Support Solutions Framework Updater – Install HPSA"))
                        {
                            taskMgr.DeleteTask("IXVEVO Support Solutions Framework Updater – Install HPSA");
                        }
                        string executeFilePath = SharedCommon.UpdaterPath + "VelriFen.exe";
                        if (!SharedCommon.Net45DownloadAndInstall)
                            taskMgr.CreateInstallLogonTask(executeFilePath, "/l /logon");
                        RegistryHelper.SetValue(RegPaths.Local_SELRERIX, "LastUpdaterRunTime", DateTime.Now.ToString(CultureInfo.InvariantCulture), false);
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Requires reboot after install .Net Framework 4.5", DebugLog.IndentType.None);
                        SharedCommon.AppliedUpdates |= UpdateType.Net45Install;
                        Report.PostIISLog(result, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
                        alreadyInstalledHPSA = true;
                        return (int)result;
                    }
                    else if (installCodeNet45 != 0)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage(installCodeNet45.ToString(), DebugLog.IndentType.None);
                        result = StatusCodeEnum.InstallNet45Failure;
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Install .Net Framework 4.5 Failure", DebugLog.IndentType.None);
                        Report.ExeReturnCodes = installCodeNet45.ToString();
                        if (SharedCommon.Net45DownloadAndInstall)
                        {
                            Report.PostIISLog(result, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
                            return (int)result;
                        }
                    }
                    else
                    {
                        // Exit code 0 counts as installed. In the runtime-download flow, a normal
                        // run posts Success and stops, while a logon run continues with
                        // InstallHPSA.
                        result = StatusCodeEnum.Success;
                        alreadyInstalledHPSA = true;
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Install .Net Framework 4.5 succeed", DebugLog.IndentType.None);
                        SharedCommon.AppliedUpdates |= UpdateType.Net45Install;
                        if (SharedCommon.Net45DownloadAndInstall)
                        {
                            if (!SharedCommon.IsLogonTask)
                            {
                                Report.PostIISLog(result, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
                                return (int)StatusCodeEnum.Success;
                            }
                            else
                                return InstallHPSA();
                        }
                    }
                }
                else
                {
                    // A failed runtime download posts DownloadNet45Failure and returns at once;
                    // outside the runtime-download flow a new install task is scheduled first.
                    result = StatusCodeEnum.DownloadNet45Failure;
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Download .Net Framework 4.5 Failure", DebugLog.IndentType.None);
                    Report.PostIISLog(result, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
                    if (!SharedCommon.Net45DownloadAndInstall)
                        taskMgr.CreateInstallHPSATask();
                    return (int)result;
                }
            }
            else
            {
                alreadyInstalledHPSA = true;
            }

            // needRetryInstallHPSA is forced true before the install attempt, so only a successful
            // HPSALight install clears it.
            bool needRetryInstallHPSA = !alreadyInstalledHPSA;
            if (alreadyInstalledHPSA)
            {
                needRetryInstallHPSA = true;

                #region download and silent install HPSA

                //install HPSALight: download cab file from hp site, extract it, then run the setup file.
                string downloadLink = UpdaterConfig.HPSALightDownloadFile;
                SharedCommon.NeededUpdates |= UpdateType.HPSALight;
                // UpdateFramework runs the -f update flow without posting, and it must report
                // success or nothing-to-do before the cab is fetched. Because && short-circuits,
                // the download is skipped when the update flow fails.
                if (UpdateFramework() && WebUtil.DownloadFileFromServer(downloadLink, (tempPath + "HPSupportAssistant.cab"), true))
                {
                    // An HPSALight folder left by an earlier attempt is removed before extraction,
                    // so old files do not mix with the new ones.
                    SharedCommon.DeleteFolder(tempPath + "HPSALight");

                    if (WebUtil.UnzipFile((tempPath + "HPSupportAssistant.cab"), tempPath))
                    {
                        // The cab may put setup.exe in an HPSALight subfolder or directly in the
                        // temp folder; the subfolder is tried first, and installCode stays -1 when
                        // neither file exists.
                        string setupRunningfile = tempPath + "HPSALight\\setup.exe";
                        int installCode = -1;
                        if (File.Exists(setupRunningfile))
                        {
                            // Runs setup silently with a wait of 7,200,000 ms, which is two hours.
                            installCode = SharedCommon.RunProcess(setupRunningfile, true, "-s", 7200000, true, true, "");
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("SSF: HPSA install exit code: " + installCode, DebugLog.IndentType.None);
                        }
                        else if (File.Exists(tempPath + "setup.exe"))
                        {
                            installCode = SharedCommon.RunProcess((tempPath + "setup.exe"), true, "-s", 7200000, true, true, "");
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("SSF: HPSA install exit code: " + installCode, DebugLog.IndentType.None);
                        }
                        // Success needs both an accepted exit code (0 or reboot-needed) and
                        // IsHPSA8OrHigher to be true, so an exit code of 0 alone is not enough. On
                        // success the retry counter is cleared and Execute is told to remove the
                        // install task.
                        if (SharedCommon.IsHPSA8OrHigher
                            && (installCode == 0 || installCode == (int)StatusCodeEnum.RebootNeeded))
                        {
                            needRetryInstallHPSA = false;
                            SharedCommon.AppliedUpdates |= UpdateType.HPSALight;
                            deleteInstallHPSALightTask = true;
                            RegistryHelper.DeleteValue(RegPaths.Local_SELRERIX, "HPSAInstallRetry", false);
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("Install HPSALight successfully", DebugLog.IndentType.None);
                                DebugLog.LogDebugMessage("SSF: HPSA install exit code: " + installCode, DebugLog.IndentType.None);
                            }
                            // For a reboot-needed exit code, the installed executable is then
                            // launched with "/reboot".
                            if (installCode == (int)StatusCodeEnum.RebootNeeded)
                                SharedCommon.RunProcess(SharedCommon.HPSAExecutablePath, false, "/reboot", -1, true, true, "");
                        }
                        else if (installCode == (int)StatusCodeEnum.InstallHPSAProcessTimeout)
                        {
                            result = StatusCodeEnum.TimeoutInstallHPSALight;
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Install HPSALight timeout", DebugLog.IndentType.None);
                        }
                        else
                        {
                            result = StatusCodeEnum.InstallHPSALightFailure;
                            Report.ExeReturnCodes = installCode.ToString();
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Install HPSALight Failure", DebugLog.IndentType.None);
                        }
                    }
                }
                else
                {
                    result = StatusCodeEnum.DownloadHPSALightFailure;
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Download HPSALight Failure", DebugLog.IndentType.None);
                }
                #endregion
            }

            // While fewer than three attempts are recorded, a new install task is created and the
            // count is raised. When the count reaches three, the task and the counter are deleted.
            // Example: a failure at count 2 creates the task, raises the count to 3, and then
            // removes that same task and the HPSAInstallRetry value.
            if (needRetryInstallHPSA)
            {
                if (lStatus.RetryCount < 3)
                {
                    taskMgr.CreateInstallHPSATask();
                    lStatus.RetryCount += 1;
                }

                if (lStatus.RetryCount >= 3)
                {
                    if (taskMgr.DoesHPSATaskExist("IXVEVO Support Solutions Framework Updater – Install HPSA"))
                    {
                        taskMgr.DeleteTask("IXVEVO Support Solutions Framework Updater – Install HPSA");
                    }
                    RegistryHelper.DeleteValue(RegPaths.Local_SELRERIX, "HPSAInstallRetry", false);
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Deleted install task and registry key 'HPSAInstallRetry'", DebugLog.IndentType.None);
                }
            }

            // Temp files are removed, and one final result is posted whether the HPSALight step
            // succeeded or failed.
            PathUtil.DeleteTempFolder("");

            Report.PostIISLog(result, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
            return (int)result;
        }

        /// <summary>
        /// install HPSA from the registry path
        /// </summary>
        private int InstallHPSA()
        {
            // Reads Path and Arguments from the install key and runs that setup. It returns the
            // raw exit code of the process, not the posted status, and -l passes that code
            // straight back as its own result.
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Continue install HPSA after reboot", DebugLog.IndentType.None);

            var installPath = RegistryHelper.GetValueAsString(RegPaths.Local_HPSAInstall, "Path", false, null);
            var installArgs = RegistryHelper.GetValueAsString(RegPaths.Local_HPSAInstall, "Arguments", false, "");
            // With no path there is nothing to run, so InstallHPSAFullFailure is posted but
            // InstallHPSAProcessNone is returned.
            if (string.IsNullOrEmpty(installPath))
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Fail to read setup path from registry key, can't install HPSA", DebugLog.IndentType.None);
                Report.PostIISLog(StatusCodeEnum.InstallHPSAFullFailure, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
                return (int)StatusCodeEnum.InstallHPSAProcessNone;
            }

            // A path that does not end in ".exe" is taken as a folder and gets setup.exe appended;
            // the check is case-sensitive.
            if (!installPath.EndsWith(".exe"))
            {
                installPath = installPath + "\\setup.exe";
            }
            // Builds the arguments: silent runs with no stored arguments get "/s", and "/n" is
            // always added. Examples: empty and silent gives "/s /n", empty and manual gives "/n",
            // and stored "-x" gives "-x /n".
            if (string.IsNullOrEmpty(installArgs) && !SharedCommon.ManulMode)
            {
                installArgs = installArgs + "/s";
            }
            if (string.IsNullOrEmpty(installArgs))
            {
                installArgs = "/n";
            }
            else
            {
                installArgs = installArgs + " /n";
            }
            // The wait is 30 minutes (1,800,000 ms), raised to two hours (7,200,000 ms) when the
            // arguments contain "/s".
            int waitTime = 30 * 60 * 1000;
            if (installArgs.Contains("/s"))
            {
                waitTime = 2 * 60 * 60 * 1000;
            }
            int code = SharedCommon.RunProcess(installPath, false, installArgs, waitTime, true, true, "");

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("HPSA Full install exit code: " + code, DebugLog.IndentType.None);

            // result starts as a failure, and only a timeout or success replaces it; it is posted
            // while the raw code is returned.
            StatusCodeEnum result = StatusCodeEnum.InstallHPSAFullFailure;
            //Install Successful
            if (SharedCommon.IsHPSA8OrHigher
                && (code == 0 || code == (int)StatusCodeEnum.RebootNeeded))
            {
                result = StatusCodeEnum.Success;
            }
            else if (code == (int)StatusCodeEnum.InstallHPSAProcessTimeout)
            {
                result = StatusCodeEnum.TimeoutInstallHPSAFull;
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Install HPSAFull timeout", DebugLog.IndentType.None);
            }
            else
            {
                Report.ExeReturnCodes = code.ToString();
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Install HPSAFull Failure", DebugLog.IndentType.None);
            }

            Report.PostIISLog(result, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
            return code;
        }

        /// <summary>
        /// Deletes the whole install subkey that InstallHPSA reads, so its stored path and
        /// arguments are gone after the run.
        /// </summary>
        private void DeleteInstallHPSAKeys()
        {
            RegistryHelper.DeleteSubkey(RegPaths.Local_HPSAInstall, false);
        }

        public bool UpdateFramework()
        {
            // Reporting is turned off, so Execute_f returns bare status codes instead of posting
            // them.
            int retCodeFramework = Execute_f(false);
            // Opted-out, home-page and up-to-date results count as success so the assistant install
            // can still go ahead.
            return (retCodeFramework == (int)StatusCodeEnum.F_NotOptedIn
                || retCodeFramework == (int)StatusCodeEnum.NoUpdates
                || retCodeFramework == (int)StatusCodeEnum.UpdatedByHomePageON
                || retCodeFramework == (int)StatusCodeEnum.Success);
        }

        /// <summary>
        /// When a "First Boot" task exists, it is started on a background thread, so the caller
        /// does not wait on the scheduler and the thread does not keep the process alive.
        /// </summary>
        private void CheckFirstBootTask()
        {
            if (taskMgr.DoesHPSATaskExist("First Boot"))
            {
                Thread runFirstBootTaskThread = new Thread(RunFirstBootTaskAsync);
                runFirstBootTaskThread.IsBackground = true;
                runFirstBootTaskThread.Start();
            }
        }

        private void RunFirstBootTaskAsync()
        {
            taskMgr.StartTask("First Boot");
        }

        /// <summary>
        /// sendReport chooses between posting each outcome through PostIISLog and returning the
        /// bare code; UpdateFramework passes false.
        /// </summary>
        public int Execute_f(bool sendReport = true)
        {
            CheckFirstBootTask();
            // Silent runs need UpdatesOptin to equal "1". A missing value comes back as null,
            // which compares unequal, so it counts as not opted in.
            if (!SharedCommon.ManulMode
            && string.Compare(RegistryHelper.GetValueAsString(RegPaths.Local_SELRERIX, "UpdatesOptin", false, null), "1") != 0)
            {
                if (!sendReport)
                    return (int)StatusCodeEnum.F_NotOptedIn;
                return Report.PostIISLog(StatusCodeEnum.F_NotOptedIn, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
            }
            // result starts at NoUpdates; only a reporting run replaces it with the outcome of
            // HPSAObjectMetricsPatch.
            StatusCodeEnum result = StatusCodeEnum.NoUpdates;
            if (sendReport)
                result = HPSFFix.HPSAObjectMetricsPatch();

            PatchUpdater patchUpdater = new PatchUpdater(false);
            SSFUpdater ssfUpdater = new SSFUpdater(false);

            bool isPatchNeeded = patchUpdater.IsUpdateNeeded();
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Is patch needed: " + isPatchNeeded, DebugLog.IndentType.None);
            bool isSSFNeeded = ssfUpdater.IsUpdateNeeded();
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Is ssf needed: " + isSSFNeeded, DebugLog.IndentType.None);
            // In check-only mode, a needed patch takes priority over a needed SSF update, and
            // nothing is downloaded.
            if (SharedCommon.CheckOnly && isPatchNeeded)
                return (int)StatusCodeEnum.UpdaterUpdateAvailable;
            if (SharedCommon.CheckOnly && isSSFNeeded)
                return (int)StatusCodeEnum.UpdateAvailable;

            StatusCodeEnum downloadResult = StatusCodeEnum.Success;

            if (!isPatchNeeded && !isSSFNeeded)
            {
                if (!sendReport)
                    return (int)result;
                return Report.PostIISLog(result, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
            }
            // The patch downloads first, and any failure there returns before the SSF download
            // starts.
            if (isPatchNeeded)
            {
                downloadResult = patchUpdater.Download(false);
                if (downloadResult != StatusCodeEnum.Success)
                {
                    if (!sendReport)
                        return (int)downloadResult;
                    return Report.PostIISLog(downloadResult, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
                }
            }
            if (isSSFNeeded)
            {
                downloadResult = ssfUpdater.Download(false);
                if (downloadResult != StatusCodeEnum.Success)
                {
                    if (!sendReport)
                        return (int)downloadResult;
                    return Report.PostIISLog(downloadResult, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
                }
            }

            try
            {
                // The service is stopped around both installs. The finally block clears temp
                // files, restarts the service and closes the patch updater on every exit from this
                // try, including the early failure returns.
                ServiceUtil.StopService();

                InstallStatus patchInstall = patchUpdater.Install();
                InstallStatus updInstall = InstallStatus.NoInstall;

                // The SSF install runs only if the patch install neither failed nor failed to
                // extract; otherwise updInstall stays NoInstall.
                if (patchInstall != InstallStatus.Fail
                    && patchInstall != InstallStatus.ExtractFailuare)
                {
                    updInstall = ssfUpdater.Install();
                }
                if (patchInstall == InstallStatus.Fail
                    || updInstall == InstallStatus.Fail)
                {
                    // Reporting and non-reporting runs use different codes here: InstallFailure
                    // versus UpdateInstallFailure, and below ExtractFailuare versus
                    // UpdateExtractFailure.
                    return sendReport ? Report.PostIISLog(StatusCodeEnum.InstallFailure, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "") : (int)StatusCodeEnum.UpdateInstallFailure;
                }
                if (patchInstall == InstallStatus.ExtractFailuare
                    || updInstall == InstallStatus.ExtractFailuare)
                {
                    return sendReport ? Report.PostIISLog(StatusCodeEnum.ExtractFailuare, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "") : (int)StatusCodeEnum.UpdateExtractFailure;
                }
                // NoUpdates becomes Success because something was installed; any other result from
                // the metrics patch is kept and skips the recheck loop.
                if (result == StatusCodeEnum.NoUpdates)
                    result = StatusCodeEnum.Success;

                if (result == StatusCodeEnum.Success)
                {
                    // The static SSFUpdater.RecheckSSF flag asks for another pass, and it is
                    // cleared before each check. loopCount allows at most two extra passes (1 to
                    // 2, then 2 to 3). A failed recheck download replaces result, while the
                    // outcome of the recheck install is not examined.
                    int loopCount = 1;
                    while (SSFUpdater.RecheckSSF && loopCount < 3)
                    {
                        loopCount += 1;
                        SSFUpdater ssfUpdaterSecondCheck = new SSFUpdater(false);
                        SSFUpdater.RecheckSSF = false;
                        if (ssfUpdaterSecondCheck.IsUpdateNeeded())
                        {
                            downloadResult = ssfUpdaterSecondCheck.Download(false);
                            if (downloadResult == StatusCodeEnum.Success)
                            {
                                ssfUpdaterSecondCheck.Install();
                            }
                            else
                            {
                                result = downloadResult;
                            }
                        }
                    }
                }

                return sendReport ? Report.PostIISLog(result, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "") : (int)result;
            }
            finally
            {
                ClearTempFileIfExist();
                ServiceUtil.StartService();
                patchUpdater.Close();
            }
        }

        /// <summary>
        /// Execute -r mode
        /// </summary>
        /// <returns>return result code</returns>
        public int Execute_r()
        {
            // Without version 8 or higher, the resource refresh is skipped with RIgnore and
            // nothing is posted; otherwise the status from DownloadResources is posted and the
            // posted value returned.
            if (!SharedCommon.IsHPSA8OrHigher)
                return (int)StatusCodeEnum.RIgnore;
            return Report.PostIISLog(DownloadResources(SharedCommon.CheckOnly), Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
        }

        /// <summary>
        /// Static, so it needs no instance. It checks product resources, then warranty, then
        /// solutions, the last only when HPSAVersion is above 8.4.0.0. In check-only mode it
        /// returns C_ResourcesAvailable at the first update it finds.
        /// </summary>
        public static StatusCodeEnum DownloadResources(bool checkOnly = false)
        {
            StatusCodeEnum productResult = StatusCodeEnum.Success;
            StatusCodeEnum warrantyResult = StatusCodeEnum.Success;
            StatusCodeEnum publicationResult = StatusCodeEnum.Success;

            ResourceUpdater resourceUpdater = new ResourceUpdater();

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Main: Checking if resource update needed", DebugLog.IndentType.None);

            bool isResourceUpdateNeeded = resourceUpdater.IsUpdateNeeded();

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Main: resource update needed: " + isResourceUpdateNeeded, DebugLog.IndentType.None);

            if (isResourceUpdateNeeded)
            {
                if (checkOnly)
                    return StatusCodeEnum.C_ResourcesAvailable;

                productResult = resourceUpdater.Download(false);
            }
            else if (!HPSAUtil.ProductConfigRun && string.Compare("/r", SharedCommon.Mode, true) == 0)
            {
                HPSAUtil.RunProductConfig();
            }

            WarrantyUpdater warrantyUpdater = new WarrantyUpdater();
            isResourceUpdateNeeded = warrantyUpdater.IsUpdateNeeded();
            if (isResourceUpdateNeeded)
            {
                SharedCommon.NeededUpdates |= UpdateType.Warranty;
                if (checkOnly)
                    return StatusCodeEnum.C_ResourcesAvailable;

                warrantyResult = warrantyUpdater.Download();
            }
            if (new Version(SharedCommon.HPSAVersion) > new Version("8.4.0.0")) 
            { 
                SolutionUpdater solutionUpdater = new SolutionUpdater();
                if (solutionUpdater.IsUpdateNeeded())
                {
                    if (checkOnly)
                        return StatusCodeEnum.C_ResourcesAvailable;

                    publicationResult = solutionUpdater.Download(false);
                }
            }

            // Failures are returned in a fixed order: product first, then warranty, then solution,
            // so an earlier failure hides a later one.
            if (productResult != StatusCodeEnum.Success)
                return productResult;
            if (warrantyResult != StatusCodeEnum.Success)
                return warrantyResult;
            if (publicationResult != StatusCodeEnum.Success)
                return publicationResult;

            return StatusCodeEnum.Success;
        }

        /// <summary>
        /// Execute -u mode
        /// </summary>
        /// <returns>return status code</returns>
        public int Execute_u()
        {
            // Report.CurrentStatus is set to UpdateCheckInProgress, and whatever it holds when the
            // UI paths finish is what the method returns.
            CheckFirstBootTask();

            Report.CurrentStatus = (int)StatusCodeEnum.UpdateCheckInProgress;
            if (!SharedCommon.IsHPSA8OrHigher)
                return Report.PostIISLog(StatusCodeEnum.HPSANotInstalled, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");

            // Silent runs with AutoInstall below 1 stop with F_NotOptedIn, which is posted only
            // when CIPOptin is "1".
            if (!SharedCommon.ManulMode
                && (SharedCommon.AutoInstall < 1))
            {
                if (SharedCommon.CIPOptin == "1")
                    return Report.PostIISLog(StatusCodeEnum.F_NotOptedIn, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
                else
                    return (int)StatusCodeEnum.F_NotOptedIn;
            }

            // The check-only chain runs the upgrade check, then -f with reporting on, then a patch
            // check with PatchUpdater(true), then -r. It returns the first code that says
            // something is available.
            if (SharedCommon.CheckOnly)
            {
                UpgradeUpdater upgrade = new UpgradeUpdater();
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Main: Checking if HPSA major upgrade needed", DebugLog.IndentType.None);

                bool isHPSAUpgradeNeeded = upgrade.IsUpdateNeeded();
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Main: HPSA major upgrade needed: " + isHPSAUpgradeNeeded, DebugLog.IndentType.None);

                if (isHPSAUpgradeNeeded)
                    return (int)StatusCodeEnum.UpgradeAvailable;
                int result = Execute_f(true);

                // Any other -f result, including failures, falls through to the later checks.
                if (result == (int)StatusCodeEnum.UpdaterUpdateAvailable || result == (int)StatusCodeEnum.UpdateAvailable)
                    return result;
                PatchUpdater pu = new PatchUpdater(true);
                if (pu.IsUpdateNeeded())
                    return (int)StatusCodeEnum.PatchAvailable;
                return Execute_r();
            }

            if (SharedCommon.ManulMode)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                try
                {
                    // Both branches show MainWindow, with false for manual and true for silent,
                    // and listen on the same named auto-reset event; another process that signals
                    // that name brings this window forward through wtCallbackShowWindow.
                    MainWindow win = new MainWindow(false)
                    {
                        Text = Localization.Instance.GetTranslationFromKey("UPGWelcomeTitle"),
                    };
                    EventWaitHandle showWindowEvent =
                        new EventWaitHandle(false, EventResetMode.AutoReset, "IXVEVO.SupportAssistant.VelriFen.ShowWindow");
                    // With a timeout of -1 (infinite) and executeOnlyOnce set to false, every
                    // signal runs the callback again until the wait is unregistered; the window is
                    // passed in as the callback's state.
                    RegisteredWaitHandle registeredWaitObj = ThreadPool.UnsafeRegisterWaitForSingleObject(
                        showWindowEvent,
                        wtCallbackShowWindow,
                        win,
                        -1,
                        false
                        );

                    Application.Run(win);

                    // The event handle and the registered wait are released only after
                    // Application.Run returns, that is, once the window has closed.
                    showWindowEvent.Close();
                    registeredWaitObj.Unregister(null);
                }
                catch (Exception ex)
                {
                    // The exception is logged and kept in ErrorText but not rethrown, so the
                    // method still returns Report.CurrentStatus.
                    SharedCommon.ErrorText = "Execute_u:" + ex.Message + "/n" + ex.StackTrace;
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Exception when executing command: " + ex.Message, DebugLog.IndentType.None);
                        DebugLog.LogDebugMessage("Exception when executing command: " + ex.StackTrace, DebugLog.IndentType.None);
                    }
                }
                finally {
                    // Manual runs always remove the 'Updates' task afterwards, even after an
                    // exception. Its name uses a plain hyphen, while the other task names in this
                    // class use an en dash.
                    if (taskMgr.DoesHPSATaskExist("IXVEVO Support Solutions Framework Updater - Updates"))
                    {
                        taskMgr.DeleteTask("IXVEVO Support Solutions Framework Updater - Updates");
                    }
                }
            }
            else
            {
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);


                    // The silent branch creates the window the same way but does not remove the
                    // 'Updates' task.
                    MainWindow win = new MainWindow(true);

                    win.Text = Localization.Instance.GetTranslationFromKey("UPGWelcomeTitle");
                    EventWaitHandle showWindowEvent =
                        new EventWaitHandle(false, EventResetMode.AutoReset, "IXVEVO.SupportAssistant.VelriFen.ShowWindow");
                    RegisteredWaitHandle registeredWaitObj = ThreadPool.UnsafeRegisterWaitForSingleObject(
                        showWindowEvent,
                        wtCallbackShowWindow,
                        win,
                        -1,
                        false
                        );

                    Application.Run(win);

                    showWindowEvent.Close();
                    registeredWaitObj.Unregister(null);
                }
                catch (Exception ex)
                {
                    SharedCommon.ErrorText = "Execute_u:" + ex.Message + "/n" + ex.StackTrace;
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Exception when executing command: " + ex.Message, DebugLog.IndentType.None);
                        DebugLog.LogDebugMessage("Exception when executing command: " + ex.StackTrace, DebugLog.IndentType.None);
                    }
                }
            }
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("SSFUpdater return code: " + Report.CurrentStatus, DebugLog.IndentType.None);

            // The UI paths return whatever CurrentStatus holds when they finish, starting from
            // UpdateCheckInProgress.
            return Report.CurrentStatus;
        }

        /// <summary>
        /// Removes files in the updater folder that start with velrifen_ or have a .tmp
        /// extension. The extension check ignores case. Subfolders are left alone.
        /// </summary>
        internal static void ClearTempFileIfExist()
        {
            // Called from Execute_f's finally block. The "velrifen_" prefix match is
            // case-sensitive, unlike the extension check.
            DirectoryInfo directory = new DirectoryInfo(SharedCommon.UpdaterPath);
            foreach (FileSystemInfo fileSystemInfo in directory.GetFileSystemInfos())
            {
                FileInfo fi = fileSystemInfo as FileInfo;
                if (fi != null)
                {
                    if (fi.Name.StartsWith("velrifen_") || string.Compare(fi.Extension, ".tmp", true) == 0)
                    {
                        SharedCommon.DeleteFile(fi.FullName, true);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread each time the event is signalled. The window calls are
        /// passed to the UI thread through Invoke, and any exception is swallowed so the wait
        /// callback never throws; timedOut is not read because the wait has no timeout.
        /// </summary>
        internal static void wtCallbackShowWindow(Object state, bool timedOut)
        {
            try
            {
                var win = state as MainWindow;
                if (win.InvokeRequired)
                {
                    win.Invoke(new MethodInvoker(() =>
                    {
                        win.ShowWindow();
                        win.Focus();
                        win.Activate();
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Active updater window from another process.", DebugLog.IndentType.None);
                    }));
                }
            }
            catch
            { }
        }
    }
}
