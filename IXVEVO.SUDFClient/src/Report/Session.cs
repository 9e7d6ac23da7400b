/*
 * Collects one scan's report values in a shared instance and, when IsOptin allows, sends them as a
 * query string. Callers set the plain properties and add errors; SUDF and OS are computed on read.
 * SendReport builds the query, then on a background task either hands it to the report executable,
 * when its signature check passes, or issues a direct GET through OnlineReport, waiting up to 12
 * seconds. A task that cannot be started also falls back to OnlineReport. Errors in the send path
 * are caught rather than thrown.
 */
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SupportFramework.Common.Security;
using IXVEVO.SupportFramework.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;
using System.Threading.Tasks;
namespace IXVEVO.SUDFClient.Report
{
    internal class Session
    {
        /// <summary>
        /// Backing field for Instance; Init replaces it, and a reference taken before that keeps
        /// the old values.
        /// </summary>
        private static Session _session;

        /// <summary>
        /// The error list is created here, so Error is never null on any instance.
        /// </summary>
        private Session()
        {
            _error = new List<string>();
        }

        /// <summary>
        /// An instance method that swaps in a fresh shared instance: after s = Session.Instance;
        /// s.Init(); the next Session.Instance read returns a new object, not s.
        /// </summary>
        public void Init()
        {
            _session = new Session();
        }

        internal static Session Instance
        {
            get
            {
                // Created on first read, so Instance never returns null.
                if (_session == null)
                {
                    _session = new Session();
                }
                return _session;
            }
        }

        internal string SessionID { get; set; }
        internal string SUDF
        {
            get
            {
                // The version of the assembly that defines Session, as four dotted parts, read on
                // every access.
                return typeof(Session).Assembly.GetName().Version.ToString();
            }
        }
        internal string Mode { get; set; }
        private string _os = null;
        internal string OS
        {
            get
            {
                // Cached only once a non-empty value is found; if the creator yields no items,
                // FirstOrDefault returns null and the lookup runs again on the next read.
                if (string.IsNullOrEmpty(_os))
                {
                    _os = new OSParamsCreator().Create().FirstOrDefault();
                }
                return _os;
            }
        }
        internal string SysId { get; set; }
        internal string UpdRes { get; set; }
        internal string MsgRes { get; set; }
        internal string UpdTime { get; set; }
        internal string MsgTime { get; set; }
        internal string UpdRec { get; set; }
        internal string MsgRec { get; set; }
        internal string UpdCount { get; set; }
        internal string MsgCount { get; set; }
        internal string ScanTime { get; set; }
        /// <summary>
        /// Filled by callers; SendReport drops duplicates and joins the rest with commas.
        /// </summary>
        private List<string> _error = null;
        internal List<string> Error
        {
            get
            {
                return _error;
            }
        }
        internal string OptinString { get; set; }
        /// <summary>
        /// Sends nothing unless IsOptin allows it. The values are appended without URL encoding, but
        /// for the error list, whose messages may hold '&amp;', '=' or '#'.
        /// </summary>
        internal void SendReport()
        {
            if (IsOptin())
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Start send IIS log");
                }
                string logUrl = "";
                logUrl = "https://reports.example/helpandsupport/sudfScan.html";

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("logUrl is： " + logUrl);
                }
                try
                {
                    StringBuilder postArgs = new StringBuilder();
                    // Starts with '?' so it can be appended straight to logUrl for the direct
                    // request; the report module receives the same string without the URL.
                    postArgs.Append("?SessionId=" + SessionID);
                    postArgs.Append("&Sudf=" + SUDF);
                    postArgs.Append("&sysId=" + SysId);
                    postArgs.Append("&OS=" + OS);
                    postArgs.Append("&Mode=" + Mode);
                    postArgs.Append("&UpdRes=" + UpdRes);
                    postArgs.Append("&MsgRes=" + MsgRes);
                    postArgs.Append("&UpdTime=" + UpdTime);
                    postArgs.Append("&MsgTime=" + MsgTime);
                    postArgs.Append("&UpdRec=" + UpdRec);
                    postArgs.Append("&MsgRec=" + MsgRec);
                    postArgs.Append("&UpdCount=" + UpdCount);
                    postArgs.Append("&MsgCount=" + MsgCount);
                    postArgs.Append("&ScanTime=" + ScanTime);
                    string error = string.Empty;
                    // Distinct keeps first-seen order: errors "A", "B", "A" build "A,B,", which
                    // becomes "A,B" once the trailing comma is removed.
                    foreach (string err in Error.Distinct())
                    {
                        error += err + ",";
                    }
                    if (error.Length > 0)
                    {
                        error = error.Remove(error.Length - 1);
                    }
                    // With no errors the Error parameter is left out entirely.
                    if (!string.IsNullOrEmpty(error))
                    {
                        postArgs.Append("&Error=" + Uri.EscapeDataString(error));
                    }

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("SendIISLog for session: " + logUrl + postArgs);
                    }

                    try
                    {
                        System.Threading.Tasks.Task task = System.Threading.Tasks.Task.Run(() =>
                        {
                            string reportExe = string.Empty;
                            reportExe = SharedCommon.ModulesDirectory + "HPSFReport.exe";
                            // The report executable is used only when its signature check passes;
                            // otherwise the task falls back to a direct request to the report URL.
                            bool isValidExecutable = WinTrust.VerifyHPSignature(reportExe);
                            if (!isValidExecutable)
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("VerifyHPSignature failed!!!");
                                }
                                OnlineReport(logUrl + postArgs.ToString());
                            }
                            else
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("DynamicInvoke!!!");
                                }
                                // Calls SendReportAsync on the ReportEngine type in that
                                // executable, passing the page name and the query string.
                                DynamicInvoke.Invoke(reportExe, "HPSFReport.ReportEngine", "SendReportAsync", new object[] { "sudfScan.html", postArgs.ToString() }, null, false, false);
                            }
                        });

                        try
                        {
                            // Waits at most 12 seconds; on timeout Wait returns false, nothing
                            // cancels the task, and SendReport carries on while the task may still
                            // be running.
                            task.Wait(12000);
                        }
                        catch (AggregateException ae)
                        {
                            // Returning true marks every inner exception as handled, so nothing is
                            // rethrown; each pass logs the aggregate's own message and stack
                            // trace.
                            ae.Handle(x =>
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("[Message]Exception when run send report task: " + ae.Message);
                                }
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("[Message]" + ae.StackTrace);
                                }
                                return true;
                            });

                        }

                    }
                    catch (Exception ex)
                    {
                        // Reached when starting or waiting on the task throws something other than
                        // AggregateException; the report is then sent directly on the calling
                        // thread.
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Exception in SendIISLog for session: " + ex.Message);
                        }
                        OnlineReport(logUrl + postArgs.ToString());
                    }
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Finish send log");
                    }
                }
                catch (Exception ex)
                {
                    // Catches any failure while building the query string, so SendReport does not
                    // throw to its caller.
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Exception in SendIISLog for session: " + ex.Message);
                    }
                }
            }
            else
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("SendIISLog for session: no Optin in");
                }
            }
        }

        /// <summary>
        /// Decides in order: an OptinString equal to "true" or "false", in any case, settles it,
        /// and any other value falls through. The registry value must be exactly "1" to opt in, but
        /// an AnalysisAutoInstall of "1", "2" or "3" returns true regardless. Example: OptinString
        /// "yes", registry "0" and AutoInstall "2" give true. Any exception gives false.
        /// </summary>
        private bool IsOptin()
        {
            try
            {

                if (!string.IsNullOrEmpty(OptinString))
                {
                    if (string.Compare(OptinString, "true",true) == 0)
                    {
                        return true;
                    }
                    else if (string.Compare(OptinString, "false", true) == 0)
                    {
                        return false;
                    }
                }



                bool optinReport = false;
                object optin = RegistryHelper.GetLMSoftwareKeyValue(@"Velvito-Calmelix\HPActiveSupport\HPSF", "CIPOptin");
                if(optin != null)
                {
                    optinReport = optin.ToString() == "1";
                }

                switch (SharedCommon.AnalysisAutoInstall)
                {
                    case "1":
                    case "2":
                    case "3":
                        return true;
                    default:
                        break;
                }

                return optinReport;
              
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a GET to the full URL with a 10 second timeout and never reads the body. A failure
        /// whose message mentions 404 or Not Found is logged as a successful send; any other
        /// failure is logged in full. Neither is rethrown, and both log lines are written even when
        /// debug mode is off.
        /// </summary>
        private static void OnlineReport(string url)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[IISReport]IIS online report: " + url);
            }

            WebResponse response = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                string proxysetting = WebUtil.GetIEProxyForCurrentUser();
                if (!string.IsNullOrEmpty(proxysetting))
                {
                    // The true argument makes the proxy bypass local addresses.
                    request.Proxy = new WebProxy(proxysetting, true);
                }
                request.Timeout = 10000; //10 seconds
                response = request.GetResponse();
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("404") || ex.Message.Contains("Not Found"))
                {
                    DebugLog.LogDebugMessage("Send IIS online report successfully: " + url);
                }
                else
                {
                    DebugLog.LogDebugMessage("Send IIS online report returns following value: " + ex.ToString());
                }
            }
            finally
            {
                // Closing the response releases its connection; it stays null when GetResponse
                // threw.
                if (response != null)
                {
                    response.Close();
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[INFO] The resonse was closed");
                    }
                }
            }
        }

        /// <summary>
        /// Builds a dotted string from WMI and the registry: major minus 5, the SKU, the first two
        /// characters of the architecture, and ReleaseId. Example: major 10, SKU 48 and
        /// architecture "64-bit" give "5.48.64." followed by ReleaseId. Any failure, including a
        /// missing ReleaseId, returns "err".
        /// </summary>
        private static string OSVersion
        {
            get
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                try
                {
                    string sku = "";
                    string arch = "";
                    string osVersion = "";
                    // If several rows come back, the last one's values are kept.
                    foreach (ManagementObject os in searcher.Get())
                    {
                        sku = os["OperatingSystemSKU"].ToString();
                        arch = os["OSArchitecture"].ToString();
                        osVersion = os["Version"].ToString();
                    }
                    int major = System.Environment.OSVersion.Version.Major;
                    int minor = System.Environment.OSVersion.Version.Minor;

                    // Major and minor start from Environment.OSVersion and are replaced by the WMI
                    // version string when it parses; a parse failure keeps the Environment values.
                    try
                    {
                        string[] versions = osVersion.Split('.');
                        major = Convert.ToInt32(versions[0]);
                        minor = Convert.ToInt32(versions[1]);
                    }
                    catch (Exception)
                    {
                    }
                    string releaseId = RegistryHelper.GetLMSoftwareKeyValue(@"Microsoft\Windows NT\CurrentVersion", "ReleaseId").ToString();
                    return string.Format("{0}.{1}.{2}.{3}", (major - 5).ToString(), sku, arch.Substring(0, 2), releaseId);
                }
                catch
                {
                    return "err";
                }
                finally
                {
                    // Disposed on every path, including the "err" return.
                    searcher.Dispose();
                }
            }
        }
    }
}
