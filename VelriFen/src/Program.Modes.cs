/*
 * Entry point of the updater. Main first normalizes the mode argument and the flag arguments into
 * SharedCommon state and sets up TLS and logging. PreUpdaterCheck then decides whether to run now
 * or postpone. After that Main takes one of four routes: the offline handling, the old-version
 * upgrade path, a self-update, or an ExecuteCommand for the mode. In a self-update,
 * NewUpdaterDownloaded fetches and installs a newer copy and PostNewUpdaterDownloaded runs it with
 * "/n" added. BatchProcess then launches a script that swaps the executable once this process has
 * exited. Exit codes are -1 for missing or conflicting arguments, -2 for no network, 100 when the
 * pre-check stops the run, and otherwise the code of the command or child process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.Management;
using IXVEVO.SupportFramework.Common.Utilities;
using System.Security.Principal;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace VelriFen
{
    internal class Program
    {
        /// <summary>
        /// Path of the downloaded updater copy. It is set in Main before any self-update step reads
        /// it.
        /// </summary>
        internal static string newUpdater;
        /// <summary>
        /// The raw arguments joined with a trailing space, so "/n" can be appended directly.
        /// </summary>
        internal static string cmdParams;
        internal static string[] CmdArgs;
        /// <summary>
        /// Filled by NewUpdaterDownloaded when an update is found; reported by
        /// PostNewUpdaterDownloaded.
        /// </summary>
        static string ServerUpdaterVersion;

        /// <summary>
        /// The first argument is the mode, for example "/u" or "-u". The remaining arguments are
        /// flags.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // With no arguments the updater exits before logging is set up.
            if (args.Length == 0)
            {
                return -1;
            }
            string mode;
            List<string> modeParams;
            ExecuteCommand command;

            // work around for security protocols for old .NET 3.5
            try
            {
                try
                {
                    // Reads the parent process. Any failure here, such as no parent or denied
                    // access, drops into the empty catch and the run goes on.
                    System.Diagnostics.Process lhadmin = ProcessExtensions.GetParentProcess(System.Diagnostics.Process.GetCurrentProcess());
                    if (lhadmin != null && lhadmin.ProcessName.ToLowerInvariant().Contains("lhadmin"))
                    {
                        Version currVer = new Version(lhadmin.MainModule.FileVersionInfo.FileVersion);
                        if (currVer < new Version("1.0.1.0"))
                        {
                            return 0;
                        }
                    }
                }
                catch { }

                // Enables TLS 1.0, 1.1 and 1.2 and disables response caching for every later web
                // request, also when the parent could not be read. Any failure here is ignored.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                    SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;

                HttpWebRequest.DefaultCachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
            }
            catch { }

            // Must come before any DebugLog.IsDebug check; every later log line depends on this
            // setup.
            DebugLog.Init(Application.ProductName, false, false);

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("============Begin " + Application.ProductName + " v" + Application.ProductVersion.ToString() + "============");
                DebugLog.LogDebugMessage(Environment.CommandLine);
            }

            CmdArgs = args;

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(WindowsIdentity.GetCurrent().Name);
            }

            // whenever the app may exit, hook up this event to dump the log
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);

            // Hyphens become slashes and case is lowered, so "-U" and "/u" select the same mode.
            // Every hyphen is replaced, not only the leading one.
            mode = args[0].Trim().Replace('-', '/').ToLowerInvariant();
            SharedCommon.Mode = mode;

            modeParams = new List<string>();

            // Flags get the same normalization, so they can be compared with the exact lowercase
            // strings below.
            if (args.Length > 1)
            {
                for (int i = 1; i < args.Length; i++)
                    modeParams.Add(args[i].Trim().Replace('-', '/').ToLowerInvariant());
            }

            // The mode sets the first value of ManulMode. The flag loop below runs afterwards and
            // can override it: "/m /silent" ends up non-manual.
            if (string.Compare("/m", mode, ignoreCase: true) == 0)
            {
                SharedCommon.ManulMode = true;
            }
            else if (string.Compare("/a", mode, ignoreCase: true) == 0)  // Install Updates
            {
                // Install Updates should work same as Check Update
                SharedCommon.ManulMode = true;
                // Need to apply updates
                UpgradeUtils.ApplyUpdates = true;
            }

            // Flags are applied in order. For ManulMode the last of "/m" and "/silent" wins; the
            // other flags only ever set their value to true.
            foreach (string s in modeParams)
            {
                if (s == "/m")
                {
                    SharedCommon.ManulMode = true;
                }
                else if (s == "/silent")
                {
                    SharedCommon.ManulMode = false;
                }
                else if (s == "/c")  // Check Only
                {
                    SharedCommon.CheckOnly = true;
                }
                else if (s == "/n")  // Not self update
                {
                    SharedCommon.NotSelfUpdate = true;
                }
                else if (s == "/i")  // Install downloaded contents
                {
                    SharedCommon.InstallDownloaded = true;
                }
                else if (s == "/p")  // Install additional update
                {
                    // "/p" is ignored unless SharedCommon reports version 8 or higher.
                    if (SharedCommon.IsHPSA8OrHigher)
                    {
                        SharedCommon.InstallAdditionalUpdates = true;
                    }
                }
                else if (s == "/logon")  // task scheduler ask only logon
                {
                    SharedCommon.IsLogonTask = true;
                }
                else if (s == "/a")  // ALL is passed in
                {
                    SharedCommon.ForceUpdate = true;
                }
            }

            // A manual run cannot also be check-only; for example "/m /c" exits with -1.
            if (SharedCommon.ManulMode && SharedCommon.CheckOnly)
            {
                return -1;
            }

            // Change the server name if needed
            HPSFFix.ChangeServerNameIfNeeded();

            // Check if this is old HPSA.
            UpgradeUtils.Init();

            // newUpdater points at the downloaded copy inside the VelriFen subfolder of UpdaterPath.
            // BatchProcess later moves it over the running executable.
            newUpdater = SharedCommon.UpdaterPath + "VelriFen\\" + SharedCommon.UpdaterName;

            // PreUpdaterCheck returns false when the run has been postponed or handed to an
            // updater that is already running.
            if (!PreUpdaterCheck(mode))
            {
                // last check failed we cannnot continue
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exit without run");
                }
                return 100;
            }

            // Without a network, every mode except "/t" stops here. Only manual "/u" still runs
            // its command, and manual "/m" or "/a" always takes the old-version upgrade path;
            // everything else returns -2.
            if (!SharedCommon.IsNetworkAvailable && string.Compare("/t", mode, ignoreCase: true) != 0)
            {
                if (SharedCommon.ManulMode)
                {
                    if (string.Compare("/u", mode, ignoreCase: true) == 0)
                    {
                        ExecuteCommand cmd2 = new ExecuteCommand(Mode.u);
                        return cmd2.Execute();
                    }
                    else if (string.Compare("/m", mode, ignoreCase: true) == 0 || string.Compare("/a", mode, ignoreCase: true) == 0)
                    {
                        // old HPSA, execute upgrade code
                        UpgradeUtils.IsHPSA7 = true;
                        return UpgradeToNew.Execute();
                    }
                }

                return -2;
            }

            // Built from the raw args, not the normalized ones, so the child updater gets the
            // original spelling.
            cmdParams = GetCommandLinePara(args);

            // The child updater is started with "/n", so this block is skipped there; that stops a
            // self-update from starting another self-update.
            if (!SharedCommon.NotSelfUpdate && !SharedCommon.InstallDownloaded)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Main: Checking if self update needed");
                }

                // && binds tighter than ||, so this reads (manual and "/u") or "/m" or "/a". When
                // self-update is allowed, "/m" and "/a" always end here and never reach the switch
                // below.
                if (SharedCommon.ManulMode && string.Compare("/u", mode, ignoreCase: true) == 0 ||
                    string.Compare("/m", mode, ignoreCase: true) == 0 ||  string.Compare("/a", mode, ignoreCase: true) == 0)
                {
                    SharedCommon.ShowCheckForUpdate = true;
                    // old HPSA, execute upgrade code
                    if (UpgradeUtils.IsOldHPSA)
                    {
                        UpgradeUtils.IsHPSA7 = true;
                        return UpgradeToNew.Execute();
                    }
                    ExecuteCommand cmd2 = new ExecuteCommand(Mode.u);
                    return cmd2.Execute();
                }

                // Check for double updater conditions
                if (NewUpdaterDownloaded())
                {
                    // A newer updater was downloaded and installed, so this process runs it and
                    // returns its exit code instead of running the mode itself.
                    int exitCode = PostNewUpdaterDownloaded();
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("============End with exit code " + exitCode + "; v" + Application.ProductVersion.ToString() + "============");
                    }
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.Flush();
                    }
                    return exitCode;
                }
            }
            command = null;
            // Only "/t", "/f", "/r", "/u", "/l" and "/net45" create a command. "/s", "/m" and "/a"
            // either take the upgrade path or fall through to exit code 0.
            switch (mode)
            {
                case "/t":
                    // "/t" is refused in manual or check-only runs.
                    if (SharedCommon.ManulMode || SharedCommon.CheckOnly)
                    {
                        return -1;
                    }
                    command = new ExecuteCommand(Mode.t);
                    break;

                case "/f":
                    command = new ExecuteCommand(Mode.f);
                    break;

                case "/r":
                    command = new ExecuteCommand(Mode.r);
                    break;

                case "/u":
                    command = new ExecuteCommand(Mode.u);
                    break;

                case "/l":
                    command = new ExecuteCommand(Mode.l);
                    break;

                // Uses the same Mode.l command as "/l"; the flag limits it to the .NET 4.5.2
                // install.
                case "/net45":
                    // Only install .NET4.5.2
                    SharedCommon.Net45DownloadAndInstall = true;
                    command = new ExecuteCommand(Mode.l);
                    break;
                case "/s":
                    // "/s" is always treated as a non-manual run, whatever flags were given.
                    SharedCommon.ManulMode = false;
                    // old HPSA, execute upgrade code
                    if (UpgradeUtils.IsOldHPSA)
                    {
                        UpgradeUtils.IsHPSA7 = true;
                        return UpgradeToNew.Execute();
                    }
                    break;
                case "/m":
                    // need to be handled before download new updater
                    // old HPSA, execute upgrade code
                    if (UpgradeUtils.IsOldHPSA)
                    {
                        UpgradeUtils.IsHPSA7 = true;
                        return UpgradeToNew.Execute();
                    }
                    break;
                case "/a":
                    // old HPSA, execute upgrade code
                    if (UpgradeUtils.IsOldHPSA)
                    {
                        UpgradeUtils.IsHPSA7 = true;
                        return UpgradeToNew.Execute();
                    }
                    break;
            }

            // A mode with no command, such as an unknown mode or "/s" on a current version, ends
            // with 0.
            if (command != null)
            {
                int exitCode = command.Execute();
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("============End with exit code " + exitCode + "; v" + Application.ProductVersion.ToString() + "============");
                }

                return exitCode;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Registered in Main, so it also runs after any return from Main. It disposes the active
        /// downloader, if there is one, to cancel the download, then flushes the debug log.
        /// </summary>
        private static void OnProcessExit(object sender, EventArgs e)
        {
            if (WebUtil.downloader != null)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Cancel the current downloading job when app exit");
                }

                try
                {
                    WebUtil.downloader.Dispose();
                }
                catch { }
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("OnProcessExit");
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.Flush();
            }
        }

        /// <summary>
        /// Marks the run as a self-update and passes the original arguments plus "/n" to the new
        /// copy: args {"-f"} give "-f /n". It reports the result, then starts the swap script,
        /// which replaces the executable after this process exits.
        /// </summary>
        internal static int PostNewUpdaterDownloaded()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Main: a new updater has been downloaded here: " + newUpdater);
            }
            int exitCode;
            SharedCommon.AppliedUpdates = UpdateType.SelfUpdate;
            exitCode = SharedCommon.RunProcess(newUpdater, false, cmdParams + "/n", 0, true, true);

            // Reports the needed and applied update types together with the server version and
            // this version.
            Report.PostIISLog(StatusCodeEnum.Success, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates),
                    SharedCommon.ErrorText, ServerUpdaterVersion, Application.ProductVersion.ToString());

            BatchProcess();
            return exitCode;
        }

        /// <summary>
        /// Returns true when the mode should run now. It returns false after postponing a scheduled
        /// task or after signalling an updater that is already running.
        /// </summary>
        private static bool PreUpdaterCheck(string mode)
        {
            // Set when a hung updater could not be killed. The running-updater checks below then
            // skip themselves, so this instance carries on instead of postponing.
            bool killVelriFen = false;
            try
            {
                // if an updater is already running but hangs, kill it now
                Process[] p = Process.GetProcessesByName("VelriFen");
                // Only processes that already report HasExited and have a thread waiting with
                // reason UserRequest are treated as hung and killed.
                foreach (Process prc in p)
                {
                    if (prc.HasExited)  // killed by OS when reboot but still showing up in process list for a mins
                    {
                        foreach (ProcessThread thread in prc.Threads)
                        {
                            if (thread.WaitReason == ThreadWaitReason.UserRequest)
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("VelriFen.exe process hangs, try to kill it now");
                                }

                                try
                                {
                                    prc.Kill();
                                }
                                catch
                                {
                                    // kill fail due to user rights? attempt to spawn updater and a 2nd instance will check what to do 
                                    killVelriFen = true;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // modes like "/l" (logon), "/r" (SA7 logon) will not do anything if no action needed
            // This means we should not do any delay.
            // Logon will be a big issue for us, if the program delay-ed each boot.
            if (mode == "/t")
            {
                // "/t" counts as not-self-update here, so the check below returns true at once.
                // Main also skips the self-update block for this mode.
                SharedCommon.NotSelfUpdate = true;
            }

            if (SharedCommon.NotSelfUpdate || SharedCommon.InstallDownloaded)
            {
                // Means hpsflogon task is running, no wait
                // When it is for selfupdate, means the new velrifen is update itself, no wait
                return true;
            }

            // Only scheduled-style runs can be postponed. Logon-type modes return true at once so
            // they never add a delay at startup.
            switch (mode)
            {
                case "/t":
                case "/l":
                case "/net45":
                    // Should kick off this mode immediately. No modes for /t
                    return true;

                case "/f":
                case "/u":
                    // Snooze only if not a manual run
                    if (!SharedCommon.ManulMode && !SharedCommon.InstallAdditionalUpdates)
                    {
                        // The grouping is (HPSF running and not the fake one) or (no failed kill
                        // and an updater running). Either case pushes UpdaterTask back one hour.
                        if (SharedCommon.isTaskRunning("HPSF") && !SharedCommon.IsFakeHPSF() || // HPSF running
                            !killVelriFen && SharedCommon.isTaskRunning("VelriFen")   // Previoud updater running
                            )
                        {
                            TaskScheduleManager taskManager = new TaskScheduleManager();
                            taskManager.PostponeTask(TaskScheduleManager.UpdaterTask, new TimeSpan(1, 0, 0));
                            return false;
                        }
                    }

                    break;

                case "/r":  // If we are asked to query SA7's logon, do it asap
                    return true;

                // Same rule as "/f" and "/u", but without the fake-HPSF test, and it postpones the
                // "Update Check" task.
                case "/s":  // Just in case snooze
                    if (!SharedCommon.ManulMode)
                    {
                        if (SharedCommon.isTaskRunning("HPSF") ||  // HPSF running
                            !killVelriFen && SharedCommon.isTaskRunning("VelriFen"))   // Previous updater running
                        {
                            TaskScheduleManager taskManager = new TaskScheduleManager();
                            taskManager.PostponeTask("Update Check", new TimeSpan(1, 0, 0));
                            return false;
                        }
                    }

                    break;

                case "/a":
                case "/m":
                    // For manual modes with an updater already running, this instance sets the
                    // named auto-reset event and exits instead of running a second copy.
                    if (!killVelriFen && SharedCommon.isTaskRunning("VelriFen"))
                    {
                        EventWaitHandle eventHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "IXVEVO.SupportAssistant.VelriFen.ShowWindow");
                        eventHandle.Set();
                        return false;
                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// Each argument is followed by one space: {"/u","/m"} gives "/u /m ", and an empty array
        /// gives "".
        /// </summary>
        private static string GetCommandLinePara(string[] args)
        {
            string cmdPara = string.Empty;
            foreach (string pare in args)
            {
                cmdPara += pare + " ";
            }
            return cmdPara;
        }

        /// <summary>
        /// Returns true only when an update is needed and both Download and Install return 0. A
        /// failed download sets selfDownloadStatus to -3, and a failed install stores
        /// SharedCommon.ErrorCode there. When no update is needed, the status is left unchanged.
        /// </summary>
        internal static bool NewUpdaterDownloaded()
        {
            //
            // check self update first
            //
            SSFUpdater updater = new SSFUpdater(true);

            // serVersion is recorded before the download is tried, so it is also available when
            // the download or install fails.
            if (updater.IsUpdateNeeded())
            {
                ServerUpdaterVersion = updater.serVersion;
                SharedCommon.NeededUpdates = UpdateType.SelfUpdate;
                if (updater.Download() == 0)
                {
                    if (updater.Install() == 0)
                    {
                        return true;
                    }
                    else
                    {
                        Report.selfDownloadStatus = (int)SharedCommon.ErrorCode;
                    }
                }
                else
                {
                    Report.selfDownloadStatus = -3;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes a script with a random name to the updater temp folder and starts it hidden with
        /// five arguments. %1 is the new updater and %2 the running executable. %3 is a unique
        /// rename name, %4 is the running executable after that rename, and %5 is where it is moved
        /// inside the temp folder. The script repeatedly renames the old executable and moves the
        /// new one over it, then removes the new copy's folder and moves the old file into temp.
        /// </summary>
        private static void BatchProcess()
        {
            try
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Main: Kicking batch script to self update");
                }

                // One echo with a 1000 ms timeout, used as a short pause between attempts.
                string ping = "ping 1.1.1.1 -n 1 -w 1000\r\n";
                // The first GetUpdaterTempPath call in this process empties the temp folder. The
                // second call below reuses the folder without wiping it.
                string fileName = Path.Combine(PathUtil.GetUpdaterTempPath(), Path.GetRandomFileName());
                fileName += ".bat";

                SharedCommon.DeleteFile(fileName);

                string input = ping;  // give the old version some time to drop locks
                input += "set /a waitCount=0\r\n";
                input += ":Reattempt\r\n";
                input += "set /a waitCount+=1\r\n";
                // Gives up after 60 attempts, so the script cannot loop forever if a move keeps
                // failing.
                input += "if %waitCount% gtr 60 goto :eof\r\n";
                input += "If EXIST %1 (\r\n";         //  Incase self-updater.exe already deleted
                input += "ren %2 %3\r\n";
                input += "move /Y %1 %2\r\n";
                input += ping;
                input += "GOTO Reattempt\r\n";
                // Once %1 is gone, the move succeeded. %~dp1 is the folder that held the new copy,
                // and the renamed old executable %4 is moved to %5.
                input += ") ELSE (rd \"%~dp1\" /s /q\r\n";
                input += "move /Y %4 %5";
                input += ")\r\n";

                // delete batch script if we are not in debug mode!
                if (!DebugLog.IsDebug)
                {
                    // %0 is the script itself, so it removes itself after the swap. It stays in
                    // place in debug mode for inspection.
                    input += "del %0\r\n";
                }

                // This host (Mono) has no cmd.exe: the same steps go to /bin/sh
                bool shell = Path.DirectorySeparatorChar == '/';
                // The shell version does the same steps with a one-second sleep. Its loop runs up
                // to 61 passes (n from 0 through 60) and leaves at the first pass where $1 no
                // longer exists.
                if (shell)
                {
                    // Switches the ".bat" name to ".sh" and turns the backslashes from GetTempPath
                    // into slashes.
                    fileName = Path.ChangeExtension(fileName, ".sh").Replace('\\', '/');
                    input = "n=0\nwhile [ $n -le 60 ]; do n=$((n+1)); sleep 1\n"
                        + "if [ -e \"$1\" ]; then mv \"$2\" \"$(dirname \"$2\")/$3\"; mv -f \"$1\" \"$2\"\n"
                        + "else rm -rf \"$(dirname \"$1\")\"; mv -f \"$4\" \"$5\"; break; fi; done\n"
                        + (DebugLog.IsDebug ? "" : "rm -f \"$0\"\n");
                }

                File.WriteAllText(fileName, input);
                Thread.Sleep(200);
                // Built from the random script name, so it is unique per run. It serves both as
                // the rename name of the old executable and as the file name inside the temp
                // folder.
                string tmpFolder = "velrifen_" + Path.GetFileNameWithoutExtension(fileName);
                string deleteFolder = Path.Combine(PathUtil.GetUpdaterTempPath(), tmpFolder);
                // Each argument is quoted, so paths with spaces reach the script as single
                // arguments.
                string parameters = "\"" + newUpdater + "\" \"" + SharedCommon.UpdaterPath + SharedCommon.UpdaterName + "\" \"" + tmpFolder + "\" \"" + SharedCommon.UpdaterPath + tmpFolder + "\" \"" + deleteFolder + "\"";

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Just about to perform self update launching batch script " + fileName + " " + parameters);
                }

                ProcessStartInfo processInfo = new ProcessStartInfo(fileName);
                processInfo.Arguments = parameters;
                // Here the script itself is not executed; /bin/sh runs it, and the arguments also
                // get their backslashes turned into slashes.
                if (shell)
                    processInfo = new ProcessStartInfo("/bin/sh", "\"" + fileName + "\" " + parameters.Replace('\\', '/'));
                processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(processInfo);

                // exiting program to be replaced and resume with new version \\
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Batch script launched. Exiting program and resume with new version for log posting");
                }
            }
            catch(Exception ex)
            {
                // A failure leaves the old executable in place. It is reported as an unknown
                // exception, and Main still returns the child's exit code.
                SharedCommon.ErrorText = "<ExecuteCommand_Execute>:" + ex.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in selfupdate batch script execution: " + ex.Message);
                }

                Report.PostIISLog(StatusCodeEnum.UnKnownException, Convert.ToInt16(SharedCommon.NeededUpdates),
                       Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
            }
        }
    }
}
