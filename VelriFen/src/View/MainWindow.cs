/*
 * Hosts the updater's single window, which swaps one screen at a time into a panel to guide a
 * visible user, or a hidden silent run, through an update check. On load, Init checks the network
 * and then either starts a background check or goes straight to the download-and-install screen.
 * DoWork picks one status code, and RunWorkerCompleted turns it into a message screen or, when
 * silent, acts on it at once by closing, upgrading or starting the install. The silent flag is a
 * lock-guarded static, so ShowWindow can turn a silent run into a manual one, and OnFormClosing
 * decides whether a close hides the window, is refused, or cancels whichever updater is active.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using VelriFen.OldDORDALIOUpgrade;
using VelriFen.Utilities;
using IXVEVO.SupportFramework.Common.Utilities;
using System.Drawing;

namespace VelriFen.View
{
	public class MainWindow : System.Windows.Forms.Form
	{
		/// <summary>
		/// Created anew each time Init starts a check; DoWork runs off the UI thread and its
		/// completed handler decides what screen follows.
		/// </summary>
		private BackgroundWorker _bgWorker;
		/// <summary>
		/// Stays null until DoWork reaches the branch that calls InitUpdateJobs; several handlers
		/// test it for null to choose between this job list and _upgraderdownloader.
		/// </summary>
		private UpdateJobs _updateJobs;
		/// <summary>
		/// Created with the window, so it is never null and serves as the fallback target for
		/// cancel and reinstall when no job list exists.
		/// </summary>
		private UpgradeUpdater _upgraderdownloader = new UpgradeUpdater();
		/// <summary>
		/// Static, so every instance shares it; read and written through IsSilent or under LOCK in
		/// ShowWindow.
		/// </summary>
		private static bool _silent;
		/// <summary>
		/// Set by ShowWindow; OnFormClosing reads it to turn the first close after that into a
		/// hide, then clears it.
		/// </summary>
		private bool _fromSilentToManul;
		private static object LOCK = new object();

		#region Constructor

		public MainWindow(bool silent = false)
		{
			InitializeComponent();
			// IsSilent is static, so this also sets the flag seen by any other MainWindow
			// instance.
			IsSilent = silent;			
			// Set before the handle exists: changing it later recreates the handle, which hangs under Mono
			ShowInTaskbar = !silent;
			MaximizeBox = false;

			if (SharedCommon.IsBidirectionalLanguage)
			{
				// RightToLeftLayout mirrors the form only when RightToLeft is Yes, so both are set
				// together.
				RightToLeft = RightToLeft.Yes;
				RightToLeftLayout = true;
			}

			// Hiding and the update check run from Load, once the window has a handle, rather than
			// in the constructor.
			Load += MainWindow_Load;
		}

		#endregion

		#region Private Methods
		/// <summary>
		/// Hide the window
		/// </summary>
		private void HideWindow()
		{
			// Minimizing and dropping the taskbar entry before hiding keeps the window out of
			// sight in every form.
			WindowState = FormWindowState.Minimized;
			ShowInTaskbar = false;
			Visible = false;
		}

		/// <summary>
		/// Check if the user wants to exit the app
		/// </summary>
		/// <param name="e"></param>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			base.OnFormClosing(e);
			// While the first check screen is still up and no download-and-install is flagged, the
			// close goes through without cancelling either updater.
			if ( (SharedCommon.ShowCheckForUpdate) && (!SharedCommon.IsDownloadAndInstall))
			{
				return;
			}
			// On a system shutdown both refusal branches are skipped and the close falls through
			// to cancelling the updater.
			if (e.CloseReason != CloseReason.WindowsShutDown)
			{
				// A window brought up from a silent run by ShowWindow is hidden once, not closed,
				// while a download-and-install runs and Stop was not clicked; clearing the flag
				// lets the next close proceed.
				if (_fromSilentToManul && !SharedCommon.IsStopButtonClicked && SharedCommon.IsDownloadAndInstall)
				{
					if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("VelriFen is still running in background");
					}
					HideWindow();
					_fromSilentToManul = false;
					e.Cancel = true;
					return;
				}
				else if (SharedCommon.IsInstallInProgress)
				{
                    // Bidirectional languages get right-aligned, right-to-left reading in the
                    // message box.
                    if (SharedCommon.IsBidirectionalLanguage)
                        MessageBox.Show(Localization.Instance.GetTranslationFromKey("NoCloseMessage"), Localization.Instance.GetTranslationFromKey("NoCloseTitle"), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                    else
                        MessageBox.Show(Localization.Instance.GetTranslationFromKey("NoCloseMessage"), Localization.Instance.GetTranslationFromKey("NoCloseTitle"));
                    e.Cancel = true;
					return;
				}
			}

            // Cancel goes to the job list if DoWork created one, else to the upgrade updater.
            if (_updateJobs != null)
            {
                _updateJobs.OnUpdateCanceled();
            }
            else
            {
                _upgraderdownloader.OnUpdateCanceled();
            }
		}

		
		/// Windows.Forms throws an error when trying to change visible value at this point.
		/// Handle the Form Load event in your main form like this:
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MainWindow_Load(object sender, EventArgs e)
		{
			if (IsSilent)
			{
				// Hidden before Init places any screen, so a silent run shows nothing.
				HideWindow();
			}	
			Init();
			if (!IsSilent)
			{
				// Only visible runs pull the window in front of other windows.
				WindowForeground.BringToFront(this);
			}
		}
		
		/// <summary>
		/// Property to set and get if the app is silent
		/// </summary>
		public static bool IsSilent
		{
			get {
					// The lock pairs with ShowWindow, which clears the same field under LOCK
					// together with its visibility changes.
					lock(LOCK) {
						return _silent;
					}
				}
			set {
					lock(LOCK) {
						_silent = value;
					}
				}
		}

		/// <summary>
		/// Show HPSAUpdater Window
		/// </summary>
		public void ShowWindow()
		{
			// Turns a silent run into a manual one: RunWorkerCompleted then shows screens and
			// waits for buttons, and OnFormClosing hides rather than closes on the first close
			// during a download-and-install.
			lock(LOCK) 
			{
				_silent = false;
				Visible = true;
				WindowState = FormWindowState.Normal;
				ShowInTaskbar = true;
				SharedCommon.ManulMode = true;
				_fromSilentToManul = true;
			}
		}

		/// <summary>
		/// Show the specific user control in the panel 
		/// </summary>
		/// <param name="ctrl">The user control</param>
		public void NavigateToUC(UserControl ctrl)
		{
			// Clearing first keeps at most one screen in the panel.
			panel_main.Controls.Clear();
			panel_main.Controls.Add(ctrl);
		}
		#endregion
		
		#region Silent Update
		/// <summary>
		/// retry is true only from the Retry button; if the network is still down then, it returns
		/// and the existing message screen stays.
		/// </summary>
		private void Init(bool retry = false)
		{
			if (!SharedCommon.IsNetworkAvailable)
			{
				if (retry)
				{
					return;
				}
				else
				{
					// On the first call the panel is still empty, so adding directly shows only
					// this message.
					MessageBoxUC uc = new MessageBoxUC();
					uc.ShowErrorTip = true;
					uc.AddMessageLink(Localization.Instance.GetTranslationFromKey("InternetIssue"));					
					uc.AddMessageLink(uc.GetNoNetworkText(), "IXVEVO Network Check");					
					uc.SetButtons(Localization.Instance.GetTranslationFromKey("Retry"), Localization.Instance.GetTranslationFromKey("UPGClose"));
					uc.Button1Clicked += new EventHandler(uc_ButtonRetryClicked);
					uc.Button2Clicked += new EventHandler(uc_ButtonCloseClicked);
					panel_main.Controls.Add(uc);
				}
			}
			else
			{
				if (SharedCommon.ShowCheckForUpdate)
				{
					// This branch and the last one start the same check; only the last also sets
					// the taskbar scan status, which RunWorkerCompleted resets to 0.
					NavigateToUC(new CheckForUpdateUC(SharedCommon.InstallAdditionalUpdates));
					_bgWorker = new BackgroundWorker();
					_bgWorker.DoWork += new DoWorkEventHandler(_bgWorker_DoWork);
					_bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_bgWorker_RunWorkerCompleted);
					_bgWorker.RunWorkerAsync();
				}
				else if (SharedCommon.InstallDownloaded)
				{
					// Skips the check and marks the upgrader as needed so the install screen works
					// with it.
					_upgraderdownloader._updateNeeded = true;
					NavigateToUC(new DownloadAndInstallUC(_upgraderdownloader, this));
				}
				else
				{

					HPSATaskbarWrapper.SetTaskbar(HPSATaskbarWrapper.Status.Scan, 1);

					NavigateToUC(new CheckForUpdateUC(SharedCommon.InstallAdditionalUpdates));
					_bgWorker = new BackgroundWorker();
					_bgWorker.DoWork += new DoWorkEventHandler(_bgWorker_DoWork);
					_bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_bgWorker_RunWorkerCompleted);
					_bgWorker.RunWorkerAsync();
				}
			}
		}

		/// <summary>
		/// The first matching test wins; for example, when ApplyUpdates is true the result is
		/// PendingUpgradePackage and IsUpdateNeeded is never called.
		/// </summary>
		private void _bgWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			// Only the very first check looks for a newly downloaded updater.
			if (SharedCommon.ShowCheckForUpdate && Program.NewUpdaterDownloaded())
			{
				e.Result = StatusCodeEnum.UpdaterDownladed;
				return;
			}
			
			if(UpgradeUtils.ApplyUpdates)
			{
				e.Result = StatusCodeEnum.PendingUpgradePackage;
			}
			else if (!SharedCommon.InstallAdditionalUpdates && _upgraderdownloader.IsUpdateNeeded())
			{
				e.Result = StatusCodeEnum.UpgradePackage;
			}			
			else if (SharedCommon.IsHPSA8OrHigher)
			{
				this.InitUpdateJobs();
				bool isUpdateNeeded = _updateJobs.IsUpdateNeeded();
				if(!isUpdateNeeded)
				{
					// When no job reports a need, available resources still count as an update.
					StatusCodeEnum resourceStatusCode = ExecuteCommand.DownloadResources(true);

					if(resourceStatusCode == StatusCodeEnum.C_ResourcesAvailable)
					{
						isUpdateNeeded = true;
					}

				}
				e.Result = isUpdateNeeded ? StatusCodeEnum.UpdateNeeded : StatusCodeEnum.NoUpdates;
			}
			else
			{
				e.Result = StatusCodeEnum.NoUpdates;
			}
		}

		/// <summary>
		/// Jobs are added in order: patch updater with false, SSF updater, patch updater with true.
		/// </summary>
		private void InitUpdateJobs()
		{
			_updateJobs = new UpdateJobs();			

			_updateJobs.AddJob(new PatchUpdater(false));
			_updateJobs.AddJob(new SSFUpdater(false));
			_updateJobs.AddJob(new PatchUpdater(true));
		}

		/// <summary>
		/// The Retry button here reopens the install screen through
		/// uc_ButtonReInstallUpdatesClicked.
		/// </summary>
		public void ShowHPSAWebSite()
		{
			MessageBoxUC uc = new MessageBoxUC();
			uc.ShowErrorTip = true;
			uc.AddMessageLink(Localization.Instance.GetTranslationFromKey("StepsFailed"));
			uc.AddMessageLink(Localization.Instance.GetTranslationFromKey("DownloadHPSA"), "IXVEVO Support Assistant");
			uc.SetButtons(Localization.Instance.GetTranslationFromKey("Retry"), Localization.Instance.GetTranslationFromKey("UPGClose"));
			uc.Button1Clicked += new EventHandler(uc_ButtonReInstallUpdatesClicked);
			uc.Button2Clicked += new EventHandler(uc_ButtonCloseClicked);
			NavigateToUC(uc);
		}

		private void _bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			var result = (StatusCodeEnum)e.Result;

			// Clearing ShowCheckForUpdate ends the first-check state, so later closes go through
			// OnFormClosing's remaining checks.
			if (SharedCommon.ShowCheckForUpdate)
			{
				if (result == StatusCodeEnum.UpdaterDownladed)
				{
					Close();
					Program.PostNewUpdaterDownloaded();
					return;
				}
				else
				{
					SharedCommon.ShowCheckForUpdate = false;
				}
			}

			HPSATaskbarWrapper.SetTaskbar(HPSATaskbarWrapper.Status.Scan, 0);

            MessageBoxUC messageBoxUC = new MessageBoxUC();

			// A server failure in either updater is checked before the status code and overrides
			// it.
			if (_upgraderdownloader.serverFail || (_updateJobs != null && _updateJobs.serverFail))
			{
				messageBoxUC.ShowErrorTip = true;
				messageBoxUC.AddMessageLink(Localization.Instance.GetTranslationFromKey("ServerFail"));
				messageBoxUC.AddMessageLink(Localization.Instance.GetTranslationFromKey("DownloadHPSA"), "IXVEVO Support Assistant");
				messageBoxUC.SetButtons(null, Localization.Instance.GetTranslationFromKey("Close"));
				Report.PostIISLog(StatusCodeEnum.NoUpdates, 
                                  Convert.ToInt16(SharedCommon.NeededUpdates), 
                                  Convert.ToInt16(SharedCommon.AppliedUpdates), 
                                  SharedCommon.ErrorText);
				if (IsSilent)
				{
					uc_ButtonCloseClicked(this, new EventArgs());
				}
				else
				{
					messageBoxUC.Button2Clicked += new EventHandler(uc_ButtonCloseClicked);
				}
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Server fail when check for update");
				}
			}			
			else if (result == StatusCodeEnum.UpgradePackage)
			{
				UpgradeXMLParser xmlData = new UpgradeXMLParser();

				// An empty title falls back to localized text; otherwise the window grows 20
				// pixels each way for the title and description from the XML data.
				if (string.IsNullOrEmpty(xmlData.NewHPSATitle))
				{
					messageBoxUC.AddMessage(Localization.Instance.GetTranslationFromKey("HPSAAvailable"));
					messageBoxUC.AddMessage(Localization.Instance.GetTranslationFromKey("HPSACurrentVersion") + " " + SharedCommon.HPSAVersion, 15, 14);
                    messageBoxUC.AddMessage(Localization.Instance.GetTranslationFromKey("NewHPSAAvailableVersion") + " " + _upgraderdownloader.serVer, 3, 14);
				}
				else
				{
					this.Height += 20;
					this.Width += 20;

					messageBoxUC.AddMessage(xmlData.NewHPSATitle);
					messageBoxUC.AddMessage(xmlData.NewHPSADescription, 3);
					messageBoxUC.AddMessage(Localization.Instance.GetTranslationFromKey("HPSACurrentVersion") + " " + SharedCommon.HPSAVersion, 20, 14);
					messageBoxUC.AddMessage(xmlData.NewHPSAVersion + " " + _upgraderdownloader.serVer, 3, 14);
					messageBoxUC.Dock = System.Windows.Forms.DockStyle.Fill;
				}
				messageBoxUC.AddMessage(Localization.Instance.GetTranslationFromKey("DownLoadAndInstall"),20);
				messageBoxUC.SetButtons(Localization.Instance.GetTranslationFromKey("COMMON_Yes"), Localization.Instance.GetTranslationFromKey("COMMON_No"));

				if (IsSilent)
				{
					// Silent upgrades run only when AutoUpgradeAllowed and AutoInstall is above 1;
					// with AutoInstall 1 the taskbar shows a pending upgrade and the window
					// closes, after an HPWC download on HPSA7.
					if ((!UpgradeUpdater.AutoUpgradeAllowed || SharedCommon.AutoInstall <= 1))
					{
						if (UpgradeUtils.IsHPSA7)
						{
							var hpwcUpdater = new HPWCUpdater();
							if (hpwcUpdater.IsUpdateNeeded())
							{
								hpwcUpdater.Download();
							}
						}

						HPSATaskbarWrapper.SetTaskbar(HPSATaskbarWrapper.Status.NewHPSAPending, 1);
						Close();
					}
					else
					{
						uc_ButtonUpgradeClicked(this, new EventArgs());
					}
					return;
				}
				else
				{
					HPSATaskbarWrapper.SetTaskbar(HPSATaskbarWrapper.Status.NewHPSAPending, 1);
					messageBoxUC.Button1Clicked += new EventHandler(uc_ButtonUpgradeClicked);
					messageBoxUC.Button2Clicked += new EventHandler(uc_ButtonCloseClicked);
				}
			}			
			else if (result == StatusCodeEnum.UpdateNeeded)
			{
				messageBoxUC.AddMessage(Localization.Instance.GetTranslationFromKey("PendingUpdatesDetected"), 25);
				messageBoxUC.AddMessage(Localization.Instance.GetTranslationFromKey("PendingUpdatesDetected2"), 8);
				messageBoxUC.SetButtons(Localization.Instance.GetTranslationFromKey("COMMON_Yes"), Localization.Instance.GetTranslationFromKey("COMMON_No"));
				if (IsSilent)
				{
					// Silent installs need AutoInstall of 1 or more, one less than upgrades:
					// AutoInstall 1 installs updates but does not upgrade.
					if(SharedCommon.AutoInstall <= 0)
					{
						if (DebugLog.IsDebug)
						{
							DebugLog.LogDebugMessage("Install value equal to 1, don't download and install the updates when it is silent.");
						}
						Close();
					}
					else
					{
						uc_ButtonUpdateClicked(this, new EventArgs());
					}
					return;
				}
				else
				{
					messageBoxUC.Button1Clicked += new EventHandler(uc_ButtonUpdateClicked);
					messageBoxUC.Button2Clicked += new EventHandler(uc_ButtonCloseClicked);
				}
			}
			else if (result == StatusCodeEnum.PendingUpgradePackage)
			{
				// A pending upgrade package runs without asking, silent or not.
				uc_ButtonUpgradeClicked(this, new EventArgs());
			}
			else
			{
				messageBoxUC.AddMessage(Localization.Instance.GetTranslationFromKey("HPSAUpToDate"), 25);
				messageBoxUC.AddMessage(Localization.Instance.GetTranslationFromKey("HPSACurrentVersion") + " " + SharedCommon.HPSAVersion, 8);
				messageBoxUC.SetButtons(null, Localization.Instance.GetTranslationFromKey("COMMON_OK"));
				Report.PostIISLog(
                    StatusCodeEnum.NoUpdates, 
                    Convert.ToInt16(SharedCommon.NeededUpdates), 
                    Convert.ToInt16(SharedCommon.AppliedUpdates), 
                    SharedCommon.ErrorText);
				
				if (IsSilent)
				{
					// When up to date, HPSA7 with AutoInstall 1 or more still downloads an HPWC
					// update if one is needed.
					if (UpgradeUtils.IsHPSA7 && SharedCommon.AutoInstall >= 1)
					{						
						var hpwcUpdater = new HPWCUpdater();
						if (hpwcUpdater.IsUpdateNeeded())
						{
							hpwcUpdater.Download();
						}
					}

					uc_ButtonCloseClicked(this, new EventArgs());
					return;
				}
				else
				{
					// Only Button2 is wired, since SetButtons was given null for the first button.
					messageBoxUC.Button2Clicked += new EventHandler(uc_ButtonOKClicked);
				}
			}

			// Reached by visible runs and by branches that did not return.
			NavigateToUC(messageBoxUC);
		}		
		
		private void uc_ButtonRetryClicked(object sender, EventArgs e)
		{
			Init(true);
		}

		private void uc_ButtonReInstallUpdatesClicked(object sender, EventArgs e)
		{
			// Reinstall targets the job list when DoWork created one, else the upgrader.
			if (_updateJobs != null)
			{
				NavigateToUC(new DownloadAndInstallUC(_updateJobs, this));
			}
			else
			{
				NavigateToUC(new DownloadAndInstallUC(_upgraderdownloader, this));
			}
		}

		private void uc_ButtonUpgradeClicked(object sender, EventArgs e)
		{
			// The upgrade runs on the UI thread before the status is reset and the window closes.
			var _Upgrade = new UpgradeEngine();
			_Upgrade.ExecuteUpgrade();
            Report.CurrentStatus = (int)StatusCodeEnum.None;			
			Close();
		}

		private void uc_ButtonUpdateClicked(object sender, EventArgs e)
		{
			// Reached only after an UpdateNeeded result, which requires InitUpdateJobs to have
			// run, so _updateJobs is set.
			NavigateToUC(new DownloadAndInstallUC(_updateJobs, this));
		}

		private void uc_ButtonCloseClicked(object sender, EventArgs e)
		{
			Close();
		}

		private void uc_ButtonOKClicked(object sender, EventArgs e)
		{
			if (SharedCommon.InstallAdditionalUpdates)
			{
				// With InstallAdditionalUpdates set, OK also launches the HPSA executable with
				// these arguments before closing.
				SharedCommon.RunProcess(SharedCommon.HPSAExecutablePath, false, "/p 9", -1, true);
			}
			Close();
		}
		#endregion


        #region *** Windows Form Designer generated code *** 2008-09-12

        /// <summary>
        /// Holds the one screen NavigateToUC shows.
        /// </summary>
        private System.Windows.Forms.Panel panel_main;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes designer components, then the form itself.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {

            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainWindow));
            this.panel_main = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            //
            // panel_main
            //
            this.panel_main.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel_main.ForeColor = System.Drawing.Color.Black;
            this.panel_main.Location = new System.Drawing.Point(0, 0);
            this.panel_main.Name = "panel_main";
            this.panel_main.Size = new System.Drawing.Size(640, 298);
            this.panel_main.TabIndex = 0;
            //
            // MainWindow
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;

            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(640, 298);
            this.Controls.Add(this.panel_main);
            this.ForeColor = System.Drawing.Color.Black;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(600, 300);

            this.Name = "MainWindow";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "IXVEVO Support Assistant - Updater";
            this.ResumeLayout(false);

        }
        #endregion

        #endregion

    }
}
