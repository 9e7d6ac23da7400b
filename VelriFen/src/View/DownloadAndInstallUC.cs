/*
 * Shows a five-step progress list for downloading and installing an update package, and runs the
 * steps on a BackgroundWorker that the constructor starts. The worker method reports each step as
 * a two-digit progress code. The progress handler turns each code into a pass or fail icon and a
 * moved highlight row through UpdateRow and the CellPaint handler. Download progress events from
 * the update engine set the progress bar through Invoke. After a good install the worker may call
 * itself again with a fresh updater, and the passes share the control's status, recursion depth
 * and resource flag. When the worker ends, the completion handler logs the final status and then
 * either exits the application or asks the main window to show its website.
 */
namespace VelriFen.View
{
    using VelriFen.OldDORDALIOUpgrade;
    using VelriFen.Properties;
    using VelriFen.Utilities;
    using IXVEVO.SupportFramework.Common.Utilities;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Drives a five-row step list (network, download, close, install, clean up) from a
    /// BackgroundWorker. Each row gets a pass or fail icon in column 2, and the row after the last
    /// reported step is highlighted.
    /// </summary>
    public class DownloadAndInstallUC : UserControl
    {
        /// <summary>
        /// DoWork reports every step through this one instance, nested passes included, so all
        /// progress reaches the same ProgressChanged handler.
        /// </summary>
        private BackgroundWorker _bgWorker;
        private IContainer components;
        /// <summary>
        /// True when the engine given to the constructor is an UpgradeUpdater. Unlike the local
        /// isUpgrade in DoWork, it does not depend on IsHPSA8OrHigher. It alone picks the timeout
        /// code, sets the Upgrade flags and decides on the upgrade failure popup.
        /// </summary>
        private bool _isUpgrade;
        /// <summary>
        /// The job for the outer DoWork pass and the target of OnUpdateCanceled when Stop is
        /// clicked. Nested passes use their own SSFUpdater or null instead.
        /// </summary>
        private UpdateBase _updateEngine;
        /// <summary>
        /// Used only in the completion handler, to show the website when a failure popup is wanted
        /// and the window stays open.
        /// </summary>
        private MainWindow _mainWindow;
        /// <summary>
        /// Row of table_steps that CellPaint highlights. It starts at 1 because row 0 is the first
        /// step shown as in progress, and UpdateRow moves it to the reported step plus one.
        /// </summary>
        private int Grow = 1;
        /// <summary>
        /// Set by the outer pass when the install ends as Pass or Reboot. The completion handler
        /// then exits the application instead of leaving the window open.
        /// </summary>
        private bool _autoCloseWindow;
        /// <summary>
        /// Starts false and only DoWork's finally block sets it. The Stop handler reads it to
        /// decide whether to post a Cancel log.
        /// </summary>
        private bool _finishInstall;
        /// <summary>
        /// Logged by the completion handler. It keeps ExitWithoutRun when no branch assigns it. For
        /// example, with no network, hasError is set before any status is written, so the initial
        /// value is what gets logged.
        /// </summary>
        private StatusCodeEnum _status = StatusCodeEnum.ExitWithoutRun;
        /// <summary>
        /// Set only on the failure paths of the outer pass or in the catch block. The completion
        /// handler acts on it only when the application is not exiting.
        /// </summary>
        private bool _showFailedPopup;
        /// <summary>
        /// Recursion depth of DoWork. The follow-up check only recurses while this is below 3, so
        /// at most two nested passes run after the first.
        /// </summary>
        private int _stackDeep = 1;
        /// <summary>
        /// Computed only for non-upgrade engines and stays false for an upgrade. The silent Pass
        /// and Reboot branches use it to decide on the /CriticalUpdate launch.
        /// </summary>
        private bool _isHPSALowerThan8_8;
        /// <summary>
        /// Set after a successful install when DownloadResources(true) reports
        /// C_ResourcesAvailable. The next DoWork pass then fetches resources again, even when there
        /// is no new package.
        /// </summary>
        private bool _recheckResource;
        /// <summary>
        /// Wait animation in the right-hand column, hidden by the completion handler once the work
        /// has ended.
        /// </summary>
        private PictureBox pictureBox_waiting;
        private TableLayoutPanel tableLayoutPanel1;
        private SolutionsFrameworkService.HPDIA.Controls.HPButton hpButtonStop;
        private TableLayoutPanel table_steps;
        /// <summary>
        /// Column 0 icons of the step list. Their images are set once in InitializeComponent and
        /// never change.
        /// </summary>
        private PictureBox pictureBox_Internet;
        private PictureBox pictureBox_Download;
        private PictureBox pictureBox_Close;
        private PictureBox pictureBox_Install;
        private PictureBox pictureBox_Start;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private Label label5;
        /// <summary>
        /// Column 2 status icons, one per row, from pictureBox0 in row 0 to pictureBox4 in row 4.
        /// UpdateRow shows them and swaps their image to the fail icon.
        /// </summary>
        private PictureBox pictureBox4;
        private PictureBox pictureBox3;
        private PictureBox pictureBox2;
        private PictureBox pictureBox1;
        private PictureBox pictureBox0;
        /// <summary>
        /// Holds label2 and the progress bar in row 1, column 1, so the download row carries both
        /// its text and the bar.
        /// </summary>
        private FlowLayoutPanel flowLayoutDownloading;
        private SolutionsFrameworkService.HPDIA.Controls.HPProgressBar dtProgressBar;

        /// <summary>
        /// The control starts working as soon as it is constructed. Everything StartWork reads must
        /// therefore be assigned above the call at the end.
        /// </summary>
        public DownloadAndInstallUC(UpdateBase updaterBase, MainWindow mainWindow)
        {
            // Builds the controls first, because everything below sets their fonts and texts.
            this.InitializeComponent();
            // Only an UpgradeUpdater shows the download progress bar, records Upgrade in
            // NeededUpdates, and takes the upgrade branches in DoWork.
            this._isUpgrade = updaterBase is UpgradeUpdater;
            this._updateEngine = updaterBase;
            this._mainWindow = mainWindow;
            // Cleared again in the completion handler, so it covers the span from construction to
            // the end of the worker.
            SharedCommon.IsDownloadAndInstall = true;
            if (!this._isUpgrade)
            {
                this.dtProgressBar.Visible = false;
            }
            // On IsHPSA7 the designer font is replaced with Segoe UI at the same sizes, for the
            // button and all five labels.
            if (UpgradeUtils.IsHPSA7)
            {
                this.hpButtonStop.Font = new Font("Segoe UI", (float) 9.75f, FontStyle.Bold);
                this.label1.Font = new Font("Segoe UI", (float) 9.749999f, FontStyle.Regular, GraphicsUnit.Point, 0);
                this.label2.Font = new Font("Segoe UI", (float) 9.749999f, FontStyle.Regular, GraphicsUnit.Point, 0);
                this.label3.Font = new Font("Segoe UI", (float) 9.749999f, FontStyle.Regular, GraphicsUnit.Point, 0);
                this.label4.Font = new Font("Segoe UI", (float) 9.749999f, FontStyle.Regular, GraphicsUnit.Point, 0);
                this.label5.Font = new Font("Segoe UI", (float) 9.749999f, FontStyle.Regular, GraphicsUnit.Point, 0);
            }
            // The designer texts are overwritten with localized ones. label5, the clean-up row,
            // uses the UPGStatus7 key.
            this.hpButtonStop.Text = Localization.Instance.GetTranslationFromKey("Stop");
            this.label1.Text = Localization.Instance.GetTranslationFromKey("UPGStatus1");
            this.label2.Text = Localization.Instance.GetTranslationFromKey("UPGStatus2");
            this.label3.Text = Localization.Instance.GetTranslationFromKey("UPGStatus3");
            this.label4.Text = Localization.Instance.GetTranslationFromKey("UPGStatus4");
            this.label5.Text = Localization.Instance.GetTranslationFromKey("UPGStatus7");
            // Hooked once here. UpdateRow's Refresh raises CellPaint for every cell, and the
            // handler fills only the cells in row Grow.
            this.table_steps.CellPaint += new TableLayoutCellPaintEventHandler(this.table_steps_CellPaint);
            if (this._isUpgrade)
            {
                // Copies the patch version into the report before any work starts.
                Report.HpsaOld = SharedCommon.HPSAPatchVersion;
                // NeededUpdates is OR-ed, so flags already set elsewhere stay. AppliedUpdates gets
                // the matching Upgrade flag only after a Pass or Reboot.
                SharedCommon.NeededUpdates |= UpdateType.Upgrade;
            }
            else
            {
                this._isHPSALowerThan8_8 = (new Version(SharedCommon.HPSAVersion) < new Version("8.8.0.0")) && (new Version(SharedCommon.HPSAPatchVersion) < new Version("8.8.0.0"));
            }
            // The last step, so the fonts, texts and CellPaint handler are in place before the
            // worker reports its first progress.
            this.StartWork();
        }

        private void _bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a thread-pool thread. The outer pass always gets the constructor's engine
            // with ssfOnly false, and every nested pass runs inside this one call.
            this.DoWork(this._updateEngine, false);
        }

        /// <summary>
        /// The progress value encodes a step, not a percentage. The tens digit minus one is the
        /// row, and the units digit is 0 for pass and 1 for fail: 40 means row 3 passed, and 0x29
        /// (41) means row 3 failed. Any other value is ignored, so a new code needs a case here.
        /// </summary>
        private void _bgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // BackgroundWorker raises this on the context where RunWorkerAsync was called, which
            // is why UpdateRow sets controls directly without Invoke.
            switch (e.ProgressPercentage)
            {
                case 10:
                    this.UpdateRow(0, true);
                    return;

                case 11:
                    this.UpdateRow(0, false);
                    return;

                case 20:
                    this.UpdateRow(1, true);
                    return;

                case 21:
                    this.UpdateRow(1, false);
                    return;

                case 30:
                    this.UpdateRow(2, true);
                    return;

                // 0x1f is 31, so row 2 (closing) failed.
                case 0x1f:
                    this.UpdateRow(2, false);
                    return;

                case 40:
                    this.UpdateRow(3, true);
                    return;

                case 0x29:
                    this.UpdateRow(3, false);
                    return;

                case 50:
                    this.UpdateRow(4, true);
                    return;

                // 0x33 is 51, so row 4 (clean-up) failed. Here break and return end the handler
                // alike.
                case 0x33:
                    this.UpdateRow(4, false);
                    break;
            }
        }

        /// <summary>
        /// Runs after DoWork, including nested passes, has returned. The result is logged once here
        /// with the final _status and update flags.
        /// </summary>
        private void _bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cleared first, before the log and before any exit.
            SharedCommon.IsDownloadAndInstall = false;
            this.hpButtonStop.Text = Localization.Instance.GetTranslationFromKey("UPGClose");
            this.pictureBox_waiting.Visible = false;
            // The update flag enums are passed to the log as 16-bit numbers, together with the
            // final _status.
            Report.PostIISLog(this._status, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
            // Silent runs, and any run whose install passed or needed a reboot, close the
            // application instead of leaving the window open.
            if (MainWindow.IsSilent || this._autoCloseWindow)
            {
                // Only a silent run on IsHPSA7 checks HPWCUpdater before exiting. Download runs on
                // this handler's thread, so the exit waits until it returns.
                if (UpgradeUtils.IsHPSA7 && MainWindow.IsSilent)
                {
                    HPWCUpdater hpwcUpdater = new HPWCUpdater();
                    if (hpwcUpdater.IsUpdateNeeded())
                    {
                        hpwcUpdater.Download();
                    }
                }
                Application.Exit();
            }
            else if (this._showFailedPopup)
            {
                // Shown only for an interactive run that did not auto-close and whose outcome
                // asked for the failure popup.
                this._mainWindow.ShowHPSAWebSite();
            }
        }

        /// <summary>
        /// Runs on the worker thread and reports every step through ReportProgress, so the rows are
        /// updated on the UI thread. With ssfOnly set, it is a nested pass: it skips killing
        /// HPSF.exe, and only the outer call does the final reporting, restarts the service and
        /// picks what to launch.
        /// </summary>
        private void DoWork(UpdateBase updateJob, bool ssfOnly = false)
        {
            try
            {
                // Once set, hasError stays true for the rest of the pass. Each later step then
                // reports its fail code instead of running.
                bool hasError = false;
                // With no network, both the network row and the download row are marked failed,
                // and every later step is then marked failed without running.
                if (!SharedCommon.IsNetworkAvailable)
                {
                    this._bgWorker.ReportProgress(11);
                    hasError = true;
                }
                // This check follows the network test, so the download row fails with 21 here only
                // when the network row has just failed with 11.
                if (hasError)
                {
                    this._bgWorker.ReportProgress(21);
                }
                else
                {
                    // Stays Success when there is no job, so a resources-only pass always reports
                    // the download row as passed.
                    StatusCodeEnum downloadStatus = StatusCodeEnum.Success;
                    if (updateJob != null)
                    {
                        // The handler is added to the job before Download, so progress events
                        // reach the bar while it runs. A nested pass subscribes on its own new
                        // job.
                        updateJob.OnDownloadProgressChanged += new UpdateBase.WebDownloadEventHandler(this.updateJob_OnDownloadProgressChanged);
                        downloadStatus = updateJob.Download();
                    }
                    // Resources flagged by the previous pass are fetched after the package
                    // download and before the status check. This runs even when updateJob is null.
                    if (this._recheckResource)
                    {
                        ExecuteCommand.DownloadResources(false);
                    }
                    // FileNotSigned reports 0x15 (21, row 1 failed) and records FileNotSigned. Any
                    // status other than Success, Net45RequireReboot or FileNotSigned also reports
                    // 21 but records DownloadFailure.
                    if (downloadStatus == StatusCodeEnum.FileNotSigned)
                    {
                        this._bgWorker.ReportProgress(0x15);
                        this._status = StatusCodeEnum.FileNotSigned;
                        hasError = true;
                    }
                    else if ((downloadStatus == StatusCodeEnum.Success) || (downloadStatus == StatusCodeEnum.Net45RequireReboot))
                    {
                        // 20 means row 1 passed. Net45RequireReboot counts as a good download
                        // here.
                        this._bgWorker.ReportProgress(20);
                        // A download that ended without a final 100 event is topped up, so the bar
                        // ends full.
                        if (this.dtProgressBar.Value != 100)
                        {
                            // DoWork runs on the worker thread, so the bar is set on the UI thread.
                            this.dtProgressBar.Invoke(new MethodInvoker(delegate {
                                this.dtProgressBar.Value = 100;
                            }));
                        }
                    }
                    else
                    {
                        this._bgWorker.ReportProgress(0x15);
                        this._status = StatusCodeEnum.DownloadFailure;
                        hasError = true;
                    }
                }
                // Only an upgrade from a version where IsHPSA8OrHigher holds counts as isUpgrade.
                // That flag decides on the service restart, the follow-up checks and the protocol
                // launch below.
                bool isUpgrade = this._isUpgrade && SharedCommon.IsHPSA8OrHigher;
                // With an UpgradeUpdater and IsHPSA8OrHigher false, _isUpgrade is true but
                // isUpgrade is false. Such a pass restarts the service and may recurse like a
                // patch run. The shared UpgradeTo9 flag is rewritten on every pass.
                SharedCommon.UpgradeTo9 = isUpgrade;
                if (hasError)
                {
                    this._bgWorker.ReportProgress(0x1f);
                }
                else if (!ssfOnly && !SharedCommon.KillTask("HPSF.exe", true, true))
                {
                    // The service is stopped even when the task could not be ended, and row 2 is
                    // marked failed. hasError stays unset, so the install step still runs.
                    ServiceUtil.StopService();
                    this._bgWorker.ReportProgress(0x1f);
                }
                else
                {
                    ServiceUtil.StopService();
                    this._bgWorker.ReportProgress(30);
                }
                // Runs whether or not an earlier step failed.
                ExecuteCommand.ClearTempFileIfExist();
                // NoInstall remains when hasError skips the install. This sends the outer pass
                // into the failure popup branches at the end.
                InstallStatus installStatus = InstallStatus.NoInstall;
                if (hasError)
                {
                    this._bgWorker.ReportProgress(0x29);
                }
                else
                {
                    // From here until the outer pass ends, the Stop button is disabled and
                    // IsInstallInProgress is set.
                    SharedCommon.IsInstallInProgress = true;
                    // This runs on the worker thread, so SetStopButton takes its Invoke branch.
                    this.SetStopButton(false);
                    if (updateJob != null)
                    {
                        // Install runs on this worker thread and blocks it until it returns.
                        installStatus = updateJob.Install();
                    }
                    else
                    {
                        // A pass with no package, started only to re-fetch resources, counts as a
                        // passed install.
                        installStatus = InstallStatus.Pass;
                    }
                    if ((installStatus == InstallStatus.Pass) || (installStatus == InstallStatus.Reboot))
                    {
                        if (!isUpgrade)
                        {
                            // Runs on every good non-upgrade pass, so _recheckResource is
                            // overwritten each time and is false after a pass that finds no
                            // resources.
                            StatusCodeEnum fEnum = ExecuteCommand.DownloadResources(true);
                            this._recheckResource = fEnum == StatusCodeEnum.C_ResourcesAvailable;
                        }
                        // Rechecks after a good install, at most to _stackDeep 3. RecheckSSF is
                        // cleared before the check so that a nested pass does not loop on it. Each
                        // nested pass first marks row 0 as passed again, which hides the icons in
                        // rows 1 to 3 and starts the step list over.
                        if ((!isUpgrade && (this._stackDeep < 3)) && (SSFUpdater.RecheckSSF || this._recheckResource))
                        {
                            // First good pass raises _stackDeep from 1 to 2 and recurses. A good
                            // nested pass raises it to 3. A pass that then sees 3 takes the else
                            // branch below and reports 40.
                            this._stackDeep++;
                            SSFUpdater ssfUpdater = new SSFUpdater(false);
                            SSFUpdater.RecheckSSF = false;
                            // IsUpdateNeeded decides between a package pass and a resources-only
                            // pass with a null job.
                            if (ssfUpdater.IsUpdateNeeded())
                            {
                                this._bgWorker.ReportProgress(10);
                                // The nested pass redraws rows 1 to 3 and closes only its own job.
                                // This outer call then continues below with the clean-up row and
                                // the final decisions.
                                this.DoWork(ssfUpdater, true);
                            }
                            else if (this._recheckResource)
                            {
                                this._bgWorker.ReportProgress(10);
                                this.DoWork(null, true);
                            }
                            else
                            {
                                // Neither a package nor resources are pending, so the install row
                                // passes here without another pass.
                                this._bgWorker.ReportProgress(40);
                                this._status = StatusCodeEnum.Success;
                            }
                        }
                        else
                        {
                            if (isUpgrade && !MainWindow.IsSilent)
                            {
                                // Pauses 0x1770 ms (6000 ms) on the worker thread before the
                                // install is marked done.
                                Thread.Sleep(0x1770);
                            }
                            this._bgWorker.ReportProgress(40);
                            this._status = StatusCodeEnum.Success;
                        }
                    }
                    else if (installStatus == InstallStatus.Timeout)
                    {
                        // 0x29 is 41, so row 3 (install) failed.
                        this._bgWorker.ReportProgress(0x29);
                        // The timeout code depends on _isUpgrade, not on isUpgrade.
                        this._status = this._isUpgrade ? StatusCodeEnum.InstallUpgradeTimeout : StatusCodeEnum.InstallTimeout;
                    }
                    else if (installStatus == InstallStatus.ExtractFailuare)
                    {
                        this._bgWorker.ReportProgress(0x29);
                        this._status = StatusCodeEnum.ExtractFailuare;
                    }
                    else
                    {
                        this._bgWorker.ReportProgress(0x29);
                        this._status = StatusCodeEnum.InstallFailure;
                    }
                }
                // A nested pass only closes its own job. The outer job's Close result decides the
                // clean-up row.
                if (ssfOnly)
                {
                    if (updateJob != null)
                    {
                        updateJob.Close();
                    }
                }
                else
                {
                    // Cleared before Close and the follow-up launches. The Stop button stays
                    // disabled until SetStopButton(true) below.
                    SharedCommon.IsInstallInProgress = false;
                    // updateJob is the engine passed to the constructor here, and it must not be
                    // null for the outer pass.
                    if (!updateJob.Close())
                    {
                        this._bgWorker.ReportProgress(0x33);
                    }
                    else
                    {
                        this._bgWorker.ReportProgress(50);
                    }
                    // The service stopped earlier is restarted only when there was no error and
                    // this was not an upgrade counted by isUpgrade.
                    if (!hasError && !isUpgrade)
                    {
                        ServiceUtil.StartService();
                    }
                    this.SetStopButton(true);
                    // Only Pass and Reboot reach the success branches. Every other status,
                    // NoInstall included, falls to one of the last two branches.
                    if (installStatus == InstallStatus.Pass)
                    {
                        if (this._isUpgrade)
                        {
                            // _isUpgrade, not isUpgrade, decides the Applied flag, so every
                            // upgrade engine records it.
                            SharedCommon.AppliedUpdates |= UpdateType.Upgrade;
                        }
                        this._autoCloseWindow = true;
                        // A counted upgrade opens the app protocol, and only when the run is
                        // interactive. An uncounted upgrade starts a new updater process. A patch
                        // run launches the executable with /p 9 when interactive, or with
                        // /CriticalUpdate when silent.
                        if (isUpgrade)
                        {
                            if (!MainWindow.IsSilent)
                            {
                                try
                                {
                                    // Opens the app through its registered protocol. A failure to
                                    // start it is ignored, because the install itself has already
                                    // passed.
                                    new Process { 
                                        StartInfo = { 
                                            UseShellExecute = true,
                                            FileName = "HPSupportAssistant://"
                                        }
                                    }.Start();
                                }
                                catch
                                {
                                }
                            }
                        }
                        else if (this._isUpgrade)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("Successfully download ans install HPSA upgrade, start a new updater process to check additional updates", DebugLog.IndentType.None);
                            }
                            // Starts a second updater process to look for further updates after
                            // the upgrade. ManulMode adds /m to its arguments.
                            HPSATaskbarWrapper.SetTaskbar(HPSATaskbarWrapper.Status.NewHPSAPending, 0);
                            if (SharedCommon.ManulMode)
                            {
                                SharedCommon.RunProcess(SharedCommon.FrameworkPath + @"Modules\VelriFen.exe", false, "/u /m /p", -1, true, false, "");
                            }
                            else
                            {
                                SharedCommon.RunProcess(SharedCommon.FrameworkPath + @"Modules\VelriFen.exe", false, "/u /p", -1, true, false, "");
                            }
                        }
                        else
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("Successfully download and install updates", DebugLog.IndentType.None);
                            }
                            if (!MainWindow.IsSilent)
                            {
                                SharedCommon.RunProcess(SharedCommon.HPSAExecutablePath, false, "/p 9", -1, true, false, "");
                            }
                            else if (MainWindow.IsSilent && (SharedCommon.HPSAPatchInstalled && this._isHPSALowerThan8_8))
                            {
                                SharedCommon.RunProcess(SharedCommon.HPSAExecutablePath, false, "/CriticalUpdate", -1, true, false, "");
                            }
                        }
                    }
                    else if (installStatus == InstallStatus.Reboot)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Successfully download and install, reboot required", DebugLog.IndentType.None);
                        }
                        if (this._isUpgrade)
                        {
                            SharedCommon.AppliedUpdates |= UpdateType.Upgrade;
                        }
                        this._autoCloseWindow = true;
                        // Silent runs only: the same /CriticalUpdate launch as in the Pass branch,
                        // made before the taskbar states and the reboot prompt.
                        if ((MainWindow.IsSilent && SharedCommon.HPSAPatchInstalled) && this._isHPSALowerThan8_8)
                        {
                            SharedCommon.RunProcess(SharedCommon.HPSAExecutablePath, false, "/CriticalUpdate", -1, true, false, "");
                            if (!SharedCommon.ForceUpdate)
                            {
                                // Waits 0x2710 ms (10000 ms) after the /CriticalUpdate launch,
                                // unless ForceUpdate is set.
                                Thread.Sleep(0x2710);
                            }
                        }
                        HPSATaskbarWrapper.SetTaskbar(HPSATaskbarWrapper.Status.NewHPSAPending, 0);
                        HPSATaskbarWrapper.SetTaskbar(HPSATaskbarWrapper.Status.RebootPending, 1);
                        // With ForceUpdate, the taskbar still shows reboot pending, but no reboot
                        // prompt is launched.
                        if (!SharedCommon.ForceUpdate)
                        {
                            SharedCommon.RunProcess(SharedCommon.HPSAExecutablePath, false, "/reboot", -1, true, false, "");
                        }
                    }
                    else if (this._isUpgrade)
                    {
                        // Upgrade failures leave NewHPSAPending at 1 and request the failure
                        // popup.
                        HPSATaskbarWrapper.SetTaskbar(HPSATaskbarWrapper.Status.NewHPSAPending, 1);
                        this._showFailedPopup = true;
                    }
                    else
                    {
                        // For a patch failure, the popup depends on PatchUpdater.ShowFailedPopup.
                        this._showFailedPopup = PatchUpdater.ShowFailedPopup;
                    }
                }
            }
            catch (Exception exception)
            {
                // Whichever step threw, row 3 is reported failed and row 4 passed. Any status set
                // before the exception is overwritten with InstallFailure.
                this._bgWorker.ReportProgress(0x29);
                this._status = StatusCodeEnum.InstallFailure;
                this._bgWorker.ReportProgress(50);
                // The outer pass hands the Stop button back, which the failed step may have left
                // disabled.
                if (!ssfOnly)
                {
                    SharedCommon.IsInstallInProgress = false;
                    this.SetStopButton(true);
                }
                if (this._isUpgrade)
                {
                    HPSATaskbarWrapper.SetTaskbar(HPSATaskbarWrapper.Status.NewHPSAPending, 1);
                    this._showFailedPopup = true;
                }
                else
                {
                    this._showFailedPopup = PatchUpdater.ShowFailedPopup;
                }
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Download and install: exception: " + exception.Message, DebugLog.IndentType.None);
                }
            }
            finally
            {
                // Set even on failure, so Stop no longer posts a Cancel log once the work has
                // ended. The job is closed again here after the Close calls above.
                this._finishInstall = true;
                if (updateJob != null)
                {
                    updateJob.Close();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container. Child controls are released by the base Dispose.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Before the work ends, this logs a Cancel result and, for an upgrade, leaves the new
        /// version marked pending. The application exits either way.
        /// </summary>
        private void hpButtonStop_Click(object sender, EventArgs e)
        {
            // An upgrade stopped early leaves NewHPSAPending at 1, the same value the failure
            // paths set.
            if (!this._finishInstall)
            {
                if (this._isUpgrade)
                {
                    HPSATaskbarWrapper.SetTaskbar(HPSATaskbarWrapper.Status.NewHPSAPending, 1);
                }
                Report.PostIISLog(StatusCodeEnum.Cancel, Convert.ToInt16(SharedCommon.NeededUpdates), Convert.ToInt16(SharedCommon.AppliedUpdates), SharedCommon.ErrorText, "", "");
            }
            SharedCommon.IsStopButtonClicked = true;
            // Runs whether or not the work has finished. The worker itself is not cancelled, and
            // the application exits right after.
            this._updateEngine.OnUpdateCanceled();
            Application.Exit();
        }

        /// <summary>
        /// Lays out a 620 by 288 control. A two-column outer table puts the step list in its first
        /// column across all four rows. The 250 px second column holds the wait animation in the
        /// auto-sized row 1 and the Stop button in the 40 px bottom row. The step list has a 70 px
        /// icon column, a filling label column and a 35 px status column over five 20% rows. Status
        /// icons 1 to 4 start hidden, while pictureBox0 starts visible with the OK image.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.pictureBox_waiting = new PictureBox();
            this.hpButtonStop = new SolutionsFrameworkService.HPDIA.Controls.HPButton();
            this.table_steps = new TableLayoutPanel();
            this.pictureBox4 = new PictureBox();
            this.pictureBox3 = new PictureBox();
            this.pictureBox2 = new PictureBox();
            this.pictureBox1 = new PictureBox();
            this.pictureBox_Internet = new PictureBox();
            this.pictureBox_Download = new PictureBox();
            this.pictureBox_Close = new PictureBox();
            this.pictureBox_Install = new PictureBox();
            this.pictureBox_Start = new PictureBox();
            this.label1 = new Label();
            this.label3 = new Label();
            this.label4 = new Label();
            this.label5 = new Label();
            this.pictureBox0 = new PictureBox();
            this.flowLayoutDownloading = new FlowLayoutPanel();
            this.label2 = new Label();
            this.dtProgressBar = new SolutionsFrameworkService.HPDIA.Controls.HPProgressBar();
            this.tableLayoutPanel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox_waiting).BeginInit();
            this.table_steps.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox4).BeginInit();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox3).BeginInit();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox2).BeginInit();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox1).BeginInit();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox_Internet).BeginInit();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox_Download).BeginInit();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox_Close).BeginInit();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox_Install).BeginInit();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox_Start).BeginInit();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox0).BeginInit();
            this.flowLayoutDownloading.SuspendLayout();
            base.SuspendLayout();
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250f));
            this.tableLayoutPanel1.Controls.Add(this.pictureBox_waiting, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.hpButtonStop, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this.table_steps, 0, 0);
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
            this.tableLayoutPanel1.ForeColor = Color.Black;
            this.tableLayoutPanel1.Location = new Point(0, 0);
            this.tableLayoutPanel1.Margin = new Padding(0, 3, 3, 3);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 4;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            this.tableLayoutPanel1.Size = new Size(0x26c, 0x120);
            this.tableLayoutPanel1.TabIndex = 2;
            this.pictureBox_waiting.Image = Resources.wait_animation;
            this.pictureBox_waiting.InitialImage = Resources.wait_animation;
            this.pictureBox_waiting.Location = new Point(440, 0x4a);
            this.pictureBox_waiting.Margin = new Padding(70, 3, 3, 3);
            this.pictureBox_waiting.Name = "pictureBox_waiting";
            this.pictureBox_waiting.Size = new Size(100, 100);
            this.pictureBox_waiting.SizeMode = PictureBoxSizeMode.StretchImage;
            this.pictureBox_waiting.TabIndex = 0;
            this.pictureBox_waiting.TabStop = false;
            this.hpButtonStop.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            this.hpButtonStop.AutoSize = true;
            this.hpButtonStop.BackColor = Color.FromArgb(0, 150, 214);
            this.hpButtonStop.Cursor = Cursors.Hand;
            this.hpButtonStop.Font = new Font("IXVEVO Simplified", 9.75f, FontStyle.Bold);
            this.hpButtonStop.IsRedButton = false;
            this.hpButtonStop.Location = new Point(0x215, 0xfb);
            this.hpButtonStop.Margin = new Padding(3, 3, 12, 15);
            this.hpButtonStop.Name = "hpButtonStop";
            this.hpButtonStop.Size = new Size(0x4b, 0x16);
            this.hpButtonStop.TabIndex = 3;
            this.hpButtonStop.UseVisualStyleBackColor = false;
            this.hpButtonStop.Click += new EventHandler(this.hpButtonStop_Click);
            this.table_steps.ColumnCount = 3;
            this.table_steps.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70f));
            this.table_steps.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            this.table_steps.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 35f));
            this.table_steps.Controls.Add(this.pictureBox4, 2, 4);
            this.table_steps.Controls.Add(this.pictureBox3, 2, 3);
            this.table_steps.Controls.Add(this.pictureBox2, 2, 2);
            this.table_steps.Controls.Add(this.pictureBox1, 2, 1);
            this.table_steps.Controls.Add(this.pictureBox_Internet, 0, 0);
            this.table_steps.Controls.Add(this.pictureBox_Download, 0, 1);
            this.table_steps.Controls.Add(this.pictureBox_Close, 0, 2);
            this.table_steps.Controls.Add(this.pictureBox_Install, 0, 3);
            this.table_steps.Controls.Add(this.pictureBox_Start, 0, 4);
            this.table_steps.Controls.Add(this.label1, 1, 0);
            this.table_steps.Controls.Add(this.label3, 1, 2);
            this.table_steps.Controls.Add(this.label4, 1, 3);
            this.table_steps.Controls.Add(this.label5, 1, 4);
            this.table_steps.Controls.Add(this.pictureBox0, 2, 0);
            this.table_steps.Controls.Add(this.flowLayoutDownloading, 1, 1);
            this.table_steps.Dock = DockStyle.Fill;
            this.table_steps.Location = new Point(1, 20);
            this.table_steps.Margin = new Padding(1, 20, 1, 25);
            this.table_steps.Name = "table_steps";
            this.table_steps.RowCount = 5;
            this.tableLayoutPanel1.SetRowSpan(this.table_steps, 4);
            this.table_steps.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
            this.table_steps.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
            this.table_steps.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
            this.table_steps.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
            this.table_steps.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
            this.table_steps.Size = new Size(0x170, 0xf3);
            this.table_steps.TabIndex = 4;
            this.pictureBox4.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            this.pictureBox4.BackColor = Color.Transparent;
            this.pictureBox4.Image = Resources.Action_OK;
            this.pictureBox4.Location = new Point(0x159, 0xd0);
            this.pictureBox4.Margin = new Padding(3, 3, 3, 15);
            this.pictureBox4.Name = "pictureBox4";
            this.pictureBox4.Size = new Size(20, 20);
            this.pictureBox4.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox4.TabIndex = 0x11;
            this.pictureBox4.TabStop = false;
            this.pictureBox4.Visible = false;
            this.pictureBox3.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            this.pictureBox3.BackColor = Color.Transparent;
            this.pictureBox3.Image = Resources.Action_OK;
            this.pictureBox3.Location = new Point(0x159, 0x9d);
            this.pictureBox3.Margin = new Padding(3, 3, 3, 15);
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.Size = new Size(20, 20);
            this.pictureBox3.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox3.TabIndex = 0x10;
            this.pictureBox3.TabStop = false;
            this.pictureBox3.Visible = false;
            this.pictureBox2.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            this.pictureBox2.BackColor = Color.Transparent;
            this.pictureBox2.Image = Resources.Action_OK;
            this.pictureBox2.Location = new Point(0x159, 0x6d);
            this.pictureBox2.Margin = new Padding(3, 3, 3, 15);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new Size(20, 20);
            this.pictureBox2.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox2.TabIndex = 15;
            this.pictureBox2.TabStop = false;
            this.pictureBox2.Visible = false;
            this.pictureBox1.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            this.pictureBox1.BackColor = Color.Transparent;
            this.pictureBox1.Image = Resources.Action_OK;
            this.pictureBox1.Location = new Point(0x159, 0x3d);
            this.pictureBox1.Margin = new Padding(3, 3, 3, 15);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(20, 20);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 14;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Visible = false;
            this.pictureBox_Internet.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            this.pictureBox_Internet.BackColor = Color.Transparent;
            this.pictureBox_Internet.Image = Resources.globe_250x250_767676;
            this.pictureBox_Internet.Location = new Point(30, 8);
            this.pictureBox_Internet.Margin = new Padding(3, 3, 10, 10);
            this.pictureBox_Internet.Name = "pictureBox_Internet";
            this.pictureBox_Internet.Size = new Size(30, 30);
            this.pictureBox_Internet.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox_Internet.TabIndex = 0;
            this.pictureBox_Internet.TabStop = false;
            this.pictureBox_Download.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            this.pictureBox_Download.BackColor = Color.Transparent;
            this.pictureBox_Download.Image = Resources.updates_250x250_767676;
            this.pictureBox_Download.Location = new Point(30, 0x38);
            this.pictureBox_Download.Margin = new Padding(3, 3, 10, 10);
            this.pictureBox_Download.Name = "pictureBox_Download";
            this.pictureBox_Download.Size = new Size(30, 30);
            this.pictureBox_Download.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox_Download.TabIndex = 1;
            this.pictureBox_Download.TabStop = false;
            this.pictureBox_Close.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            this.pictureBox_Close.BackColor = Color.Transparent;
            this.pictureBox_Close.Image = Resources.Glyphs_X;
            this.pictureBox_Close.Location = new Point(30, 0x68);
            this.pictureBox_Close.Margin = new Padding(3, 3, 10, 10);
            this.pictureBox_Close.Name = "pictureBox_Close";
            this.pictureBox_Close.Size = new Size(30, 30);
            this.pictureBox_Close.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox_Close.TabIndex = 5;
            this.pictureBox_Close.TabStop = false;
            this.pictureBox_Install.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            this.pictureBox_Install.BackColor = Color.Transparent;
            this.pictureBox_Install.Image = Resources.gears_250x250_767676;
            this.pictureBox_Install.Location = new Point(30, 0x98);
            this.pictureBox_Install.Margin = new Padding(3, 3, 10, 10);
            this.pictureBox_Install.Name = "pictureBox_Install";
            this.pictureBox_Install.Size = new Size(30, 30);
            this.pictureBox_Install.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox_Install.TabIndex = 6;
            this.pictureBox_Install.TabStop = false;
            this.pictureBox_Start.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            this.pictureBox_Start.BackColor = Color.Transparent;
            this.pictureBox_Start.Image = Resources.Glyphs_Print_dark;
            this.pictureBox_Start.Location = new Point(30, 0xcb);
            this.pictureBox_Start.Margin = new Padding(3, 3, 10, 10);
            this.pictureBox_Start.Name = "pictureBox_Start";
            this.pictureBox_Start.Size = new Size(30, 30);
            this.pictureBox_Start.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox_Start.TabIndex = 7;
            this.pictureBox_Start.TabStop = false;
            this.label1.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            this.label1.AutoSize = true;
            this.label1.BackColor = Color.Transparent;
            this.label1.Font = new Font("IXVEVO Simplified", 9.749999f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label1.Location = new Point(0x49, 0x11);
            this.label1.Margin = new Padding(3, 0, 3, 15);
            this.label1.Name = "label1";
            this.label1.Size = new Size(0x7c, 0x10);
            this.label1.TabIndex = 8;
            this.label1.Text = "Contacting IXVEVO server";
            this.label3.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            this.label3.AutoSize = true;
            this.label3.BackColor = Color.Transparent;
            this.label3.Font = new Font("IXVEVO Simplified", 9.749999f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label3.Location = new Point(0x49, 0x71);
            this.label3.Margin = new Padding(3, 0, 3, 15);
            this.label3.Name = "label3";
            this.label3.Size = new Size(0xa9, 0x10);
            this.label3.TabIndex = 10;
            this.label3.Text = "Closing IXVEVO Support Assistant";
            this.label4.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            this.label4.AutoSize = true;
            this.label4.BackColor = Color.Transparent;
            this.label4.Font = new Font("IXVEVO Simplified", 9.749999f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label4.Location = new Point(0x49, 0xa1);
            this.label4.Margin = new Padding(3, 0, 3, 15);
            this.label4.Name = "label4";
            this.label4.Size = new Size(0x69, 0x10);
            this.label4.TabIndex = 11;
            this.label4.Text = "Installing updates";
            this.label5.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            this.label5.AutoSize = true;
            this.label5.BackColor = Color.Transparent;
            this.label5.Font = new Font("IXVEVO Simplified", 9.749999f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label5.Location = new Point(0x49, 0xd4);
            this.label5.Margin = new Padding(3, 0, 3, 15);
            this.label5.Name = "label5";
            this.label5.Size = new Size(150, 0x10);
            this.label5.TabIndex = 12;
            this.label5.Text = "Removing temporary files";
            this.pictureBox0.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            this.pictureBox0.BackColor = Color.Transparent;
            this.pictureBox0.Image = Resources.Action_OK;
            this.pictureBox0.Location = new Point(0x159, 13);
            this.pictureBox0.Margin = new Padding(3, 3, 3, 15);
            this.pictureBox0.Name = "pictureBox0";
            this.pictureBox0.Size = new Size(20, 20);
            this.pictureBox0.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox0.TabIndex = 13;
            this.pictureBox0.TabStop = false;
            this.flowLayoutDownloading.BackColor = Color.Transparent;
            this.flowLayoutDownloading.Controls.Add(this.label2);
            this.flowLayoutDownloading.Controls.Add(this.dtProgressBar);
            this.flowLayoutDownloading.Dock = DockStyle.Fill;
            this.flowLayoutDownloading.Location = new Point(70, 0x30);
            this.flowLayoutDownloading.Margin = new Padding(0);
            this.flowLayoutDownloading.Name = "flowLayoutDownloading";
            this.flowLayoutDownloading.Size = new Size(0x107, 0x30);
            this.flowLayoutDownloading.TabIndex = 0x12;
            this.label2.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            this.label2.AutoSize = true;
            this.label2.BackColor = Color.Transparent;
            this.label2.Font = new Font("IXVEVO Simplified", 9.749999f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label2.Location = new Point(3, 12);
            this.label2.Margin = new Padding(3, 12, 3, 6);
            this.label2.Name = "label2";
            this.label2.Size = new Size(0x99, 0x10);
            this.label2.TabIndex = 9;
            this.label2.Text = "Downloading new updates";
            this.dtProgressBar.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            this.dtProgressBar.Location = new Point(3, 0x24);
            this.dtProgressBar.Margin = new Padding(3, 2, 2, 0);
            this.dtProgressBar.Maximum = 100;
            this.dtProgressBar.Minimum = 0;
            this.dtProgressBar.Name = "dtProgressBar";
            this.dtProgressBar.Size = new Size(0x106, 11);
            this.dtProgressBar.TabIndex = 10;
            this.dtProgressBar.Value = 0;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            base.Controls.Add(this.tableLayoutPanel1);
            base.Name = "DownloadAndInstallUC";
            base.Size = new Size(0x26c, 0x120);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox_waiting).EndInit();
            this.table_steps.ResumeLayout(false);
            this.table_steps.PerformLayout();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox4).EndInit();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox3).EndInit();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox2).EndInit();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox1).EndInit();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox_Internet).EndInit();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox_Download).EndInit();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox_Close).EndInit();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox_Install).EndInit();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox_Start).EndInit();
            ((System.ComponentModel.ISupportInitialize) this.pictureBox0).EndInit();
            this.flowLayoutDownloading.ResumeLayout(false);
            this.flowLayoutDownloading.PerformLayout();
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Sets Enabled only when called off the UI thread, which is how DoWork calls it.
        /// </summary>
        private void SetStopButton(bool enabled)
        {
            if (this.hpButtonStop.InvokeRequired)
            {
                // Invoke blocks the worker until the UI thread has set Enabled.
                this.hpButtonStop.Invoke(new MethodInvoker(delegate {
                    this.hpButtonStop.Enabled = enabled;
                }));
            }
        }

        public void StartWork()
        {
            this._bgWorker = new BackgroundWorker();
            // Cancellation is enabled, but DoWork never checks CancellationPending. Stop ends the
            // whole application instead.
            this._bgWorker.WorkerSupportsCancellation = true;
            this._bgWorker.WorkerReportsProgress = true;
            this._bgWorker.DoWork += new DoWorkEventHandler(this._bgWorker_DoWork);
            this._bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this._bgWorker_RunWorkerCompleted);
            this._bgWorker.ProgressChanged += new ProgressChangedEventHandler(this._bgWorker_ProgressChanged);
            // RunWorkerAsync returns at once. DoWork then runs on a pool thread while the
            // constructor finishes.
            this._bgWorker.RunWorkerAsync();
        }

        private void table_steps_CellPaint(object sender, TableLayoutCellPaintEventArgs e)
        {
            if (e.Row == this.Grow)
            {
                // Labels and icons have transparent backgrounds, so this fill shows behind them
                // across the whole row.
                e.Graphics.FillRectangle(Brushes.LightBlue, e.CellBounds);
            }
        }

        /// <summary>
        /// step is the row, 0 to 4. A failed step swaps the OK icon for the fail icon. Icons are
        /// never swapped back to OK, so a failed row stays failed through nested passes. Row 0
        /// clears rows 1 to 3 so that a nested pass can redraw them. Row 4 is not cleared.
        /// </summary>
        private void UpdateRow(int step, bool ok)
        {
            // Code 41 calls this with step 3 and ok false. pictureBox3 then shows the fail image,
            // and Grow becomes 4, which highlights the clean-up row.
            switch (step)
            {
                case 0:
                    this.pictureBox0.Visible = true;
                    if (this.pictureBox1.Visible)
                    {
                        this.pictureBox1.Visible = false;
                    }
                    if (this.pictureBox2.Visible)
                    {
                        this.pictureBox2.Visible = false;
                    }
                    if (this.pictureBox3.Visible)
                    {
                        this.pictureBox3.Visible = false;
                    }
                    if (!ok)
                    {
                        this.pictureBox0.Image = Resources.Action_Fail;
                    }
                    break;

                case 1:
                    this.pictureBox1.Visible = true;
                    if (!ok)
                    {
                        this.pictureBox1.Image = Resources.Action_Fail;
                    }
                    break;

                case 2:
                    this.pictureBox2.Visible = true;
                    if (!ok)
                    {
                        this.pictureBox2.Image = Resources.Action_Fail;
                    }
                    break;

                case 3:
                    this.pictureBox3.Visible = true;
                    if (!ok)
                    {
                        this.pictureBox3.Image = Resources.Action_Fail;
                    }
                    break;

                case 4:
                    this.pictureBox4.Visible = true;
                    if (!ok)
                    {
                        this.pictureBox4.Image = Resources.Action_Fail;
                    }
                    break;
            }
            // Highlights the next row as the one in progress. After row 4 this is 5, which matches
            // no cell, so the highlight disappears.
            this.Grow = step + 1;
            // Refresh repaints at once, so the highlight has moved before the progress handler
            // returns.
            this.table_steps.Refresh();
        }

        private void updateJob_OnDownloadProgressChanged(object sender, DownloadProgressChanged e)
        {
            // The download engine supplies a value within the bar's range of 0 to 100, off the UI
            // thread.
            this.dtProgressBar.Invoke(new MethodInvoker(delegate {
                this.dtProgressBar.Value = e.ProgressPercentage;
            }));
        }
    }
}
