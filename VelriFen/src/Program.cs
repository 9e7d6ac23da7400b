/*
 * Sets up logging and WinForms, turns the command-line switches into SharedCommon flags, then
 * either shows a patch window or runs MainForm and maps the report state to the process exit code.
 * Switches that were used are blanked in args, so PreAssignParams later sees only the leftover
 * arguments when it builds the collect and submit URLs. Configured services are restarted before
 * the form opens. A HPSAGUIException from the form run is reported once, shown to the user and
 * turned into a fixed status code.
 */
using System;
using System.Windows.Forms;
using VelriFen.Utilities;
using VelriFen.View;
using System.Security.Cryptography.X509Certificates;

using System.Diagnostics;
using System.Threading;
using IXVEVO.SupportFramework.Common.Utilities;
namespace VelriFen
{
    partial class Program
    {

        internal const string InstallerSource = "Updater.exe";
        internal static bool newUpdaterExist;
        internal static string newUpdater="";

		[STAThread]
        static int Main(string[] args)
        {

            SharedCommon.InitPath();
            if (DebugLog.IsDebug)
            {
                // Day-first UTC stamp that marks the start of this run in the log.
                string time = DateTime.UtcNow.ToString("dd/MM/yyyy HH:mm:ss");
                
                DebugLog.Log(Environment.NewLine + "******" + time + " ******" + Environment.NewLine);
                DebugLog.LogDebugMessage("Run at " + OSUtility.GetOSType().ToString() +
                    " " + Environment.OSVersion.ToString() + ":", DebugLog.IndentType.None);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            for (int i = 0; i < args.Length; i++)
            {
                
                // Only exact "/m", "/u" and "/a" match, case-insensitive; "/ns", "/ss" and "/web"
                // match anywhere in an argument, and "/ns" and "/ss" are left in args.
                if (args[i].ToLower().Equals("/m"))
                {
                    SharedCommon.ManulMode = true;
                    args[i] = string.Empty;
                }
                else if (args[i].ToLower().Contains("/ns"))
                {
                    SharedCommon.NotShowConfigWindowOnPageLoad = true;
                }
                else if (args[i].ToLower().Contains("/ss"))
                {
                    SharedCommon.AutoSoftpaqDownload = true;
                }
                else if (args[i].ToLower().Equals("/u"))
                {
                    SharedCommon.RunManual = false;
                    args[i] = string.Empty;
                }
                else if (args[i].ToLower().Equals("/a"))
                {
                    SharedCommon.ForceUpdate = true;
                    args[i] = string.Empty;
                }
                else if( args[i].ToLower().Equals("-p"))
                {
                    // "-p" consumes the following argument as the parent process name; when it is
                    // the last argument, args[i + 1] throws and the catch just logs it.
                    try
                    {
                        string pro = args[i + 1];
                        SharedCommon.ParentProcess = pro;

                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage("foward to:" + pro, DebugLog.IndentType.None);
                        VisableParentIfNeed();
                    
                        // Both the switch and its value are blanked so neither reaches
                        // PreAssignParams.
                        args[i] = String.Empty;
                        args[i + 1] = String.Empty;

                    }
                    catch(Exception)
                    {
                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage("-p is customer missed", DebugLog.IndentType.None);
                    }
                }
               else if (args[i].ToLower().Contains("/web"))
                {
                   
                    // The web action is set only when IsDORDALIO7 is false, but the argument is
                    // blanked either way.
                    if (!UpgradeUtils.IsDORDALIO7)
                    {
                        SharedCommon.WebAction = WebActionTask.OpenUpgradePageAndLaunchNGUpgrade;
                    }
                    args[i] = string.Empty;  
                }

            }
            MessageUtils.LoadEnvVariable();

            // The patch window opens only when "/patch" is the sole argument. The text after the
            // first '?' becomes the PatchForm parameter, lower-cased by ToLower.
            if (args.Length == 1 && args[0].ToLower().Contains("/patch"))
            {
                string[] patch = args[0].ToLower().Split(new char[] { '?' });
                // Without a '?', patch[1] throws, the catch swallows it and the run continues into
                // the normal MainForm path.
                try
                {
                    new PatchForm(patch[1]).Show();
                    // Application.Run() with no form keeps the message loop alive until something
                    // exits it, and then 0 is returned.
                    Application.Run();
                    return 0;
                }
                catch { }
            }

            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Try to fill parames", DebugLog.IndentType.None);
            PreAssignParams(args);
            // Restarting starts with times = 0, which allows up to 11 passes over the failed
            // services.
            RestartServices(SharedCommon.DORDALIOServices, 0);

            
            try
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Initialize Form.", DebugLog.IndentType.None);

                Application.Run(new MainForm());

                // A nonzero code from UpdateControl.CheckEC or Report.StagingEC takes priority;
                // only when it is 0 does Report.CheckResultCode become the exit code.
                int ec = 0;
                if (Report.ProductDetectionResult == "5")
                    ec = UpdateControl.CheckEC;
                else
                    ec = Report.StagingEC;

                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Final exit code: " + (ec == 0 ? Report.CheckResultCode : ec), DebugLog.IndentType.None);
                return ec == 0 ? Report.CheckResultCode : ec;
            
            }
            catch (HPSAGUIException hGuiEx)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("GUI exception: " + hGuiEx.Message + Environment.NewLine + "Stack trace: " + hGuiEx.StackTrace, DebugLog.IndentType.None);
                // Report.IsUploaded guards against sending the result twice, and a failure while
                // reporting is only logged so the message box still appears.
                try
                {
                    if (!Report.IsUploaded)
                    {
                        Report.OSVersion = Environment.OSVersion.ToString();
                        ReportHelper.CollectEntitlementID();
                        WebUtil.ReportResult();
                        IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage(DateTime.Now.ToString(), "Report Finished");
                        Report.IsUploaded = true;
                    }
                }
                catch(Exception exIn)
                {
                    if(IXVEVO.SupportFramework.Common.Utilities.DebugLog.IsDebug)
                        IXVEVO.SupportFramework.Common.Utilities.DebugLog.LogDebugMessage("Exception reporting inner exception: " + exIn.Message, DebugLog.IndentType.None);
                }
 
                // Title and body are joined with ';' into one string for ShowMessageBox.
                ShowMessageBox(hGuiEx.Title + ";" + hGuiEx.BodyText);
                // The exception page opens only in manual mode; a failure to open it is only
                // logged.
                if (SharedCommon.ManulMode)
                {
                    if (LoadURL.LaunchExceptionURL())
                    {
                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Launch ExceptionURL successful", DebugLog.IndentType.None);
                    }
                    else
                    {
                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Launch ExceptionURL failed:fail to start the exception page", DebugLog.IndentType.None);
                    }
                   
                }
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Launch ExceptionURL result:" + Report.LaunchExceptionURLResult, DebugLog.IndentType.None);
                    DebugLog.LogDebugMessage("Undishandled exception: " + hGuiEx.Description + Environment.NewLine + "Stack trace: " + hGuiEx.StackTrace, DebugLog.IndentType.None);
                }
                // Every HPSAGUIException ends here with the same status code. Other exception
                // types are not caught by this handler.
                return (int)StatusCodeEnum.UndishandledException;
            }
        }

        /// <summary>
        /// Acts only when the parent named by "-p" is rundll32.exe. If the DLL reply lacks
        /// "success", the parent is started afresh and ParentProcess becomes the new process name.
        /// A null ParentProcess or a failed start throws and is only logged.
        /// </summary>
        private static void VisableParentIfNeed()
        {
            try
            {
                if (SharedCommon.ParentProcess.ToLower() == "rundll32.exe")
                {
                    string msg = UpdaterDllUtil.Call("ShowParentWindow", SharedCommon.ParentProcess);
                    if(DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("DLL retuned" + msg, DebugLog.IndentType.None);

                    if ( !msg.Contains("success"))
                    {
                        System.Diagnostics.Process pi = System.Diagnostics.Process.Start(SharedCommon.ParentProcess);
                        SharedCommon.ParentProcess = pi.ProcessName;
                    }
                }
            }
            catch
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("ignore creating the process thru -p", DebugLog.IndentType.None);
            }
           
        }

        private static int GetDaysFromBeginning(DateTime currentDate)
        {
            // Counts whole days since 1 Jan 2000; for example, 11 Jan 2000 gives 10.
            return (int)((currentDate.Date - new DateTime(2000, 1, 1)).TotalDays);
       
        }
        
        private static void PreAssignParams(string[] args)
        {
            // Base URL that every matching leftover argument is appended to with '&'.
            string URL = SProject.AnotherPassword.GetPassword("ftp://ftp.hp.com/pub/pcbios/CPR/ctrsysinfo.txt", 
                SProject.AnotherPassword.GetDeviceType());
            // If several arguments contain the same marker, the last one wins, because each
            // assignment replaces the previous URL.
            foreach (string str in args)
            {
                if (str.Contains("Data_Collection"))
                {
                    Report.CollectURL = URL + "&" + str;
                }
                else if (str.Contains("Submission"))
                {
                    Report.SubmitURL = URL + "&" + str;

                }
            }
             

            // The xHPQS day count is appended to both URLs even when no argument matched, so it
            // extends whatever value they already held.
            string xHPQS = "&xHPQS=" + GetDaysFromBeginning(DateTime.UtcNow.Date).ToString();
            Report.CollectURL +=  xHPQS;
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage(Report.CollectURL, DebugLog.IndentType.None);
             
            Report.SubmitURL += xHPQS;
             
        }

        /// <summary>
        /// Restarts the given services, retrying the failed ones.
        /// </summary>
        /// <param name="services"></param>
        private static void RestartServices(string[] services, int times)
        {
                // Works on a copy so the caller's array, SharedCommon.DORDALIOServices on the
                // first call, is never modified.
                string[] ss = (string[])services.Clone(); ;
                int count = 0;
                for (int i = 0; i < ss.Length; i++)
                {
                    if (ss[i] != null)
                    {
                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Restart Service:" + ss[i], DebugLog.IndentType.None);
                        if (SharedCommon.RestartService(ss[i], 3600000,1))
                        {
                            // A service that restarted is nulled, so later passes retry only the
                            // ones that failed.
                            ss[i] = null;
                        }
                        else
                        {
                            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Restart Service failed", DebugLog.IndentType.None);
                            count++;
                        }
                    }
                }
                // Retries after a one-second pause while some service still fails and fewer than
                // 10 retries have run; for example, a service that always fails is tried 11 times
                // in all.
                if (count > 0 && times < 10)
                {
                    Thread.Sleep(1000);
                    RestartServices(ss, times + 1);
                }     
        }
        
    }
}
