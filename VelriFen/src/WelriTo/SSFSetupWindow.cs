/*
 * Drives a setup dialog that first makes sure .NET Framework 4.5 is present and then downloads and
 * installs the support assistant package, showing progress and a final status. Each stage runs on
 * a new BackgroundWorker: DoWork does the blocking download or installer run, and
 * RunWorkerCompleted, back on the UI thread, reads the result and either starts the next stage or
 * shows a fail, reboot or complete panel. Results pass through _downloadSuccess or e.Result. The
 * SharedCommon.NeededUpdates and AppliedUpdates flags record progress for the Report.PostIISLog
 * posts. While an installer runs the window will not close, and a pending reboot schedules a logon
 * task before the window goes away.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.Windows.Forms;
using System.Security.Cryptography;
using IXVEVO.SupportFramework.Common;
using IXVEVO.SupportFramework.Common.Utilities;
using VelriFen.Utilities;
using VelriFen.FenraNix;

namespace VelriFen.WelriTo
{
    internal partial class SSFSetupWindow : Form
    {
        /// <summary>
        /// Each stage creates a new worker here, so only the most recent one is referenced.
        /// </summary>
        private BackgroundWorker _bgWorker;
        /// <summary>
        /// Changed only through SetStatus; while it is true, OnFormClosing turns a close into a
        /// minimize.
        /// </summary>
        private bool _isInstallInProgress = false;
        private string _tempFolder = PathUtil.GetUpdaterTempPath("");
        /// <summary>
        /// Written by the download DoWork handlers on a worker thread and read by the matching
        /// RunWorkerCompleted handler, which runs only after DoWork has finished.
        /// </summary>
        private bool _downloadSuccess = false;
        /// <summary>
        /// Set only by ShowReboot; while it is true, closing the window or pressing the restart
        /// button registers the logon task.
        /// </summary>
        private bool _rebootNeeded = false;
        private TaskScheduleManager taskMgr = new TaskScheduleManager();

        /// <summary>
        /// Set on the worker thread when the package installer exits with RebootNeeded, and read
        /// later in the install completion handler.
        /// </summary>
        private bool _showHPSAReboot = false;
        public SSFSetupWindow()
        {
            InitializeComponent();
            if (SharedCommon.IsBidirectionalLanguage)
            {
                RightToLeft = RightToLeft.Yes;
                RightToLeftLayout = true;
            }
            buttonCancel.Text = Localization.Instance.GetTranslationFromKey("Cancel");
            this.Load += SSFSetupWindow_Load;

            Report.CurrentStatus = (int)StatusEnum.Install;
            // The downloader is shared through WebUtil, and its progress event drives the bar for
            // every download in this window.
            WebUtil.downloader = new WebDownloader(SharedCommon.ManulMode);
            WebUtil.downloader.OnDownloadProgress += new WebDownloader.WebDownloadEventHandler(downloader_OnDownloadProgress);
            // The framework stage is skipped when 4.5 or later is already installed, unless
            // Net45DownloadAndInstall mode is on; that mode downloads the framework anyway and
            // ends after the framework stage.
            if (NetVersion.Is45orHigherInstalled() && !SharedCommon.Net45DownloadAndInstall)
            {
                DownloandAndInstallHPSALight();
                // Returning here leaves the framework label and restart button text unset, because
                // this path never shows them.
                return;
            }
            label_ProgressTitle.Text = Localization.Instance.GetTranslationFromKey("DownloadingNet45");
            button_Restart.Text = Localization.Instance.GetTranslationFromKey("RestartNow");
            //update Update status
            SharedCommon.NeededUpdates = SharedCommon.NeededUpdates | UpdateType.Net45Install;


            // First framework stage: download the installer into the updater temp folder; the
            // completion handler continues from there.
            _bgWorker = new BackgroundWorker();
            _bgWorker.DoWork += _bgWorkerNetFramework_DoWork;
            _bgWorker.RunWorkerCompleted += _bgWorkerNetFramework_RunWorkerCompleted;
            _bgWorker.RunWorkerAsync();
        }

        private void SSFSetupWindow_Load(object sender, EventArgs e)
        {
            WindowForeground.BringToFront(this);
        }


        /// <summary>
        /// When a reboot is pending, the logon task is registered on every close attempt, including
        /// attempts cancelled below; any close other than a Windows shutdown is cancelled and the
        /// window minimized while an installer runs.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {

            if (_rebootNeeded)
                CreateLogonTask();
            //disable closing when installing
            if (e.CloseReason != CloseReason.WindowsShutDown && (this._isInstallInProgress))
            {
                WindowState = FormWindowState.Minimized;
                e.Cancel = true;
            }

        }


        /// <summary>
        /// Runs on the worker thread and keeps only the boolean outcome; the completion handler
        /// decides what happens next.
        /// </summary>
        private void _bgWorkerNetFramework_DoWork(object sender, DoWorkEventArgs e)
        {
            _downloadSuccess = WebUtil.DownloadFileFromServer2("https://go.microsoft.com/fwlink/?LinkId=225702", System.IO.Path.Combine(_tempFolder, "NetFramework45.exe"), false);

        }

        /// <summary>
        /// The shared downloader may raise this event off the UI thread, so the value is marshalled
        /// through Invoke; any exception from Invoke, for example once the bar's handle is gone, is
        /// swallowed and that update is dropped.
        /// </summary>
        private void downloader_OnDownloadProgress(object sender, WebDownloader.DownloadProgress e)
        {
            var progress = e.ProgressPercentage;
            try
            {
                progressBar.Invoke(new Action(() =>
                {
                    progressBar.Value = progress;
                }));
            }
            catch
            {

            }

        }
        /// <summary>
        /// A failed download shows the fail panel and posts the failure. Otherwise the bar switches
        /// to marquee because the installer reports no percentage, closing is blocked, and the
        /// silent install stage starts.
        /// </summary>
        private void _bgWorkerNetFramework_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!_downloadSuccess)
            {
                ShowInstallFail();

                Report.PostIISLog(StatusCodeEnum.DownloadNet45Failure, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
                return;
            }

            label_ProgressTitle.Text = Localization.Instance.GetTranslationFromKey("InstallingNet45");
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.Value = 0;
            progressBar.Refresh();
            SetStatus(true);
            _bgWorker = new BackgroundWorker();
            _bgWorker.DoWork += _bgWorkerInstallNet45_DoWork;
            _bgWorker.RunWorkerCompleted += _bgWorkerInstallNet45_RunWorkerCompleted;
            _bgWorker.RunWorkerAsync();
        }


        /// <summary>
        /// e.Result is the installer exit code boxed by _bgWorkerInstallNet45_DoWork. Code 0 goes
        /// on to the package stage, or in Net45DownloadAndInstall mode posts success and closes.
        /// RebootNeeded marks the framework applied, shows the restart button, and either shows the
        /// reboot panel or closes. Any other code is handled as a failure.
        /// </summary>
        private void _bgWorkerInstallNet45_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SetStatus(false);
            int installResult = (int)(e.Result);
            if (installResult == 0)
            {
                //update Update status
                SharedCommon.AppliedUpdates = SharedCommon.AppliedUpdates | UpdateType.Net45Install;
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("SSF: Install .Net Framework 4.5 sucessfully", IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                if (!SharedCommon.Net45DownloadAndInstall)
                {
                    // A new downloader is created and subscribed before the package stage, so the
                    // same progress handler keeps updating the bar.
                    WebUtil.downloader = new WebDownloader(SharedCommon.ManulMode);
                    WebUtil.downloader.OnDownloadProgress += new WebDownloader.WebDownloadEventHandler(downloader_OnDownloadProgress);
                    DownloandAndInstallHPSALight();
                }
                else
                {
                    Report.PostIISLog(StatusCodeEnum.Success, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
                    this.Close();
                }
                return;
            }
            if (installResult == (int)StatusCodeEnum.RebootNeeded)
            {
                //update Update status
                SharedCommon.AppliedUpdates = SharedCommon.AppliedUpdates | UpdateType.Net45Install;
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("SSF: install .Net Framework 4.5 requires reboot", IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                button_Restart.Visible = true;
                Report.PostIISLog(StatusCodeEnum.Net45RequireReboot, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
                if (!SharedCommon.Net45DownloadAndInstall)
                {
                    ShowReboot();
                }
                else
                {
                    // In Net45DownloadAndInstall mode the window closes at once; ShowReboot is not
                    // called, so _rebootNeeded stays false and no logon task is created.
                    this.Close();
                }
                return;
            }
            if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("SSF: Fail to install .Net Framework 4.5", IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);

            // Reached for every exit code other than 0 and RebootNeeded.
            ShowInstallFail();
            Report.PostIISLog(StatusCodeEnum.InstallNet45Failure, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");

        }

        private void _bgWorkerInstallNet45_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs the downloaded installer with its quiet and no-restart switches and returns its
            // exit code as the worker result.
            e.Result = SharedCommon.RunProcess(System.IO.Path.Combine(_tempFolder, "NetFramework45.exe"), true, "/q /norestart", 0, false, true, "");
        }
        /// <summary>
        /// Starts the package stage: resets the bar to marquee, starts the download worker, then
        /// sets the label and flags HPSALight as needed; these last steps come after RunWorkerAsync
        /// but still run on the UI thread.
        /// </summary>
        private void DownloandAndInstallHPSALight()
        {
            progressBar.Value = 0;
            progressBar.Style = ProgressBarStyle.Marquee;

            progressBar.Refresh();
            _bgWorker = new BackgroundWorker();
            _bgWorker.DoWork += _bgWorkerHPSALight_DoWork;
            _bgWorker.RunWorkerCompleted += _bgWorkerHPSALight_RunWorkerCompleted;
            _bgWorker.RunWorkerAsync();

            label_ProgressTitle.Text = Localization.Instance.GetTranslationFromKey("DownloadingHPSA");
            //update Update status
            SharedCommon.NeededUpdates = SharedCommon.NeededUpdates | UpdateType.HPSALight;
        }

        private void _bgWorkerHPSALight_DoWork(object sender, DoWorkEventArgs e)
        {
            // The package is downloaded only if ExecuteCommand.UpdateFramework returns true;
            // otherwise the stage counts as a failed download.
            Mode mode = new Mode();
            ExecuteCommand executeCmd = new ExecuteCommand(mode);
            if (executeCmd.UpdateFramework())
            {
                _downloadSuccess = WebUtil.DownloadFileFromServer2(UpdaterConfig.HPSALightDownloadFile, System.IO.Path.Combine(_tempFolder, "HPSupportAssistant.cab"), true);
            }
            else
            {
                _downloadSuccess = false;
            }

        }
        /// <summary>
        /// Works like the framework download handler: on failure it shows the fail panel and posts,
        /// otherwise it blocks closing and starts the unzip-and-install worker.
        /// </summary>
        private void _bgWorkerHPSALight_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!_downloadSuccess)
            {
                ShowInstallFail();
                Report.PostIISLog(StatusCodeEnum.DownloadHPSALightFailure, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
                return;
            }
            label_ProgressTitle.Text = Localization.Instance.GetTranslationFromKey("InstallingHPSA");
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.Value = 0;
            progressBar.Refresh();
            SetStatus(true);
            _bgWorker = new BackgroundWorker();
            _bgWorker.DoWork += _bgWorkerHPSALightInstall_DoWork;
            _bgWorker.RunWorkerCompleted += _bgWorkerHPSALightInstall_RunWorkerCompleted;
            _bgWorker.RunWorkerAsync();

        }
        /// <summary>
        /// The worker result stays true unless the installer succeeded, so true takes this branch:
        /// fail panel, a scheduled install task, removal of the HPSAInstallRetry registry value,
        /// and a failure post. False shows the complete panel, which posts success.
        /// </summary>
        private void _bgWorkerHPSALightInstall_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if ((bool)e.Result)
            {
                ShowInstallFail();
                taskMgr.CreateInstallHPSATask();
                RegistryHelper.DeleteValue(RegPaths.Local_SELRERIX, "HPSAInstallRetry");
                Report.PostIISLog(StatusCodeEnum.InstallHPSALightFailure, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
            }
            else
            {

                ShowInstallComplete();
            }

            // Closing is allowed again before the optional reboot follow-up.
            SetStatus(false);
            //if reboot is needed then start HPSA
            if (_showHPSAReboot)
            {
                // When the installer asked for a reboot, the installed assistant is started with
                // the /reboot argument.
                SharedCommon.RunProcess(SharedCommon.HPSAExecutablePath, false, "/reboot", -1, true, true, "");
            }

        }

        private void _bgWorkerHPSALightInstall_DoWork(object sender, DoWorkEventArgs e)
        {
            // Starts as true and becomes false only when IsHPSA8OrHigher holds and setup exits
            // with 0 or RebootNeeded. Every other outcome leaves it true, including an unzip
            // failure, a missing setup.exe (result stays -1) or a caught exception.
            bool downloadsuccess = true;
            try
            {
                // Clears the previous extraction folder so files left from an earlier run are not
                // picked up.
                SharedCommon.DeleteFolder(System.IO.Path.Combine(_tempFolder, "HPSALight"));
                if (WebUtil.UnzipFile(System.IO.Path.Combine(_tempFolder, "HPSupportAssistant.cab"), _tempFolder))
                {
                    // setup.exe is looked for first in the HPSALight subfolder of the extracted
                    // archive, then at the root of the temp folder.
                    var setupExe = System.IO.Path.Combine(_tempFolder, "HPSALight\\setup.exe");
                    int result = -1;
                    if (System.IO.File.Exists(setupExe))
                    {
                        result = SharedCommon.RunProcess(setupExe, true, "-s", 1800000, true, true, "");
                        if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                            IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("SSF: HPSA install exit code: " + result, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                    }
                    else if (System.IO.File.Exists(System.IO.Path.Combine(_tempFolder, "setup.exe")))
                    {
                        result = SharedCommon.RunProcess(System.IO.Path.Combine(_tempFolder, "setup.exe"), true, "-s", 1800000, true, true, "");
                        if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                            IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("SSF: HPSA install exit code: " + result, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
                    }

                    // Without IsHPSA8OrHigher the exit code is never examined, and the result
                    // stays true.
                    if (SharedCommon.IsHPSA8OrHigher)
                    {
                        if ((result == 0) || (result == (int)StatusCodeEnum.RebootNeeded))
                        {
                            // On success, the scheduled install task with this name is removed if
                            // it exists.
                            if (taskMgr.DoesHPSATaskExist("IXVEVO Support Solutions Framework Updater – Install HPSA"))
                            {
                                taskMgr.DeleteTask("IXVEVO Support Solutions Framework Updater – Install HPSA");
                            }
                            downloadsuccess = false;
                            _showHPSAReboot = (result == (int)StatusCodeEnum.RebootNeeded);
                        }
                    }
                }
            }
            catch (Exception _e)
            {
                if (IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                    IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("SSF: " + _e.Message, IXVEVO.SupportFramework.Common.Utilities.DebugLog.IndentType.None);
            }
            finally
            {
                // Set in finally so the completion handler always receives a boolean, even after
                // an exception was caught above.
                e.Result = downloadsuccess;
            }
        }

        /// <summary>
        /// true blocks closing (see OnFormClosing) and disables the Cancel button; false undoes
        /// both.
        /// </summary>
        private void SetStatus(bool installNow)
        {
            _isInstallInProgress = installNow;
            buttonCancel.Enabled = !installNow;
        }

        void buttonCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The restart happens only after ShowReboot has run: the logon task is registered first,
        /// then shutdown.exe starts. Close afterwards runs OnFormClosing, which calls
        /// CreateLogonTask again.
        /// </summary>
        private void buttonRestart_Click(object sender, EventArgs e)
        {
            if (_rebootNeeded)
            {
                CreateLogonTask();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = "shutdown.exe";
                // -r asks for a restart and -t 0 sets a zero-second delay.
                startInfo.Arguments = "-r -t 0";
                System.Diagnostics.Process.Start(startInfo);
            }
            this.Close();
        }
        /// <summary>
        /// Replaces the scheduled install task with a logon task that reruns the updater
        /// executable; the arguments depend on Net45DownloadAndInstall mode.
        /// </summary>
        private void CreateLogonTask()
        {
            TaskScheduleManager taskMgr = new TaskScheduleManager();
            if (taskMgr.DoesHPSATaskExist("IXVEVO Support Solutions Framework Updater – Install HPSA"))
            {
                taskMgr.DeleteTask("IXVEVO Support Solutions Framework Updater – Install HPSA");
            }

            var exepath = SharedCommon.UpdaterPath + "VelriFen.exe";
            if (SharedCommon.Net45DownloadAndInstall)
                taskMgr.CreateInstallLogonTask(exepath, "/net45 /m /logon");
            else
                taskMgr.CreateInstallLogonTask(exepath, "/l /m /logon");
            //to prevent duplicate trigger
            RegistryHelper.SetValue(RegPaths.Local_SELRERIX, "RestartTrigger", DateTime.Now.Day.ToString() + "-" + DateTime.Now.Hour.ToString());
            // Written in invariant culture, so the text is the same whatever the user's locale.
            // The RestartTrigger value above holds day and hour, so the 5th at 14:00 gives 5-14.
            RegistryHelper.SetValue(RegPaths.Local_SELRERIX, "LastUpdaterRunTime", DateTime.Now.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Replaces the progress label and bar with a completion message and relabels Cancel as
        /// Finish. It also flags HPSALight as applied before posting success, so the post includes
        /// that flag.
        /// </summary>
        private void ShowInstallComplete()
        {
            flowLayoutPanel1.Controls.Clear();
            Label installationCompleteLabel = new Label { AutoSize = true, Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0))), Margin = new Padding(15, 35, 10, 0) };
            installationCompleteLabel.Text = Localization.Instance.GetTranslationFromKey("InstallComplete");
            buttonCancel.Text = Localization.Instance.GetTranslationFromKey("Finish");
            //update Update status
            flowLayoutPanel1.Controls.Add(installationCompleteLabel);
            SharedCommon.AppliedUpdates = SharedCommon.AppliedUpdates | UpdateType.HPSALight;
            Report.PostIISLog(StatusCodeEnum.Success, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
        }

        /// <summary>
        /// Replaces the progress area with two localized messages and relabels Cancel as Finish; it
        /// posts nothing, so each caller posts its own failure status.
        /// </summary>
        private void ShowInstallFail()
        {
            buttonCancel.Text = Localization.Instance.GetTranslationFromKey("Finish");
            flowLayoutPanel1.Controls.Clear();
            Label installationFail = new Label { AutoSize = true, Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0))), Margin = new Padding(15, 35, 10, 0) };
            installationFail.Text = Localization.Instance.GetTranslationFromKey("SELRERIXInstallSuccess");
            Label installationFail2 = new Label { AutoSize = true, Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0))), Margin = new Padding(15, 25, 10, 0) };
            installationFail2.Text = Localization.Instance.GetTranslationFromKey("AttemptLater");
            flowLayoutPanel1.Controls.Add(installationFail);
            flowLayoutPanel1.Controls.Add(installationFail2);
        }

        /// <summary>
        /// Sets _rebootNeeded, so closing or pressing the restart button later creates the logon
        /// task, and swaps the progress area for two localized messages.
        /// </summary>
        private void ShowReboot()
        {
            _rebootNeeded = true;
            buttonCancel.Text = Localization.Instance.GetTranslationFromKey("Close");
            flowLayoutPanel1.Controls.Clear();
            Label installationFail = new Label { AutoSize = true, Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0))), Margin = new Padding(15, 35, 10, 0) };
            installationFail.Text = Localization.Instance.GetTranslationFromKey("SELRERIXInstallSuccess");
            Label installationFail2 = new Label { AutoSize = true, Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0))), Margin = new Padding(15, 25, 10, 0) };
            installationFail2.Text = Localization.Instance.GetTranslationFromKey("RestartDesc");
            flowLayoutPanel1.Controls.Add(installationFail);
            flowLayoutPanel1.Controls.Add(installationFail2);
            return;
        }


    }

}
