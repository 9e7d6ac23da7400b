/*
 * Main starts logging, parses the launch argument and exits at once when parsing fails or another
 * running copy already carries the same session id. A /Register or /Unregister switch adds or
 * removes the URL protocol registrations and strips entries from a browser handlers.json, located
 * by GetHandlersPath and edited by ClearFirefox. Otherwise the assembly loader is set up and
 * frmMain runs the message loop. The ApplicationExit handler writes the closing log marker and
 * flushes the log.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using IXVEVO.SupportFramework.Common.Utilities;
using System.Diagnostics;
using System.Management;
using System.Text;

namespace RENROTOR
{
    static class Program
    {
        /// <summary>
        /// Holds the named event for the life of the process, so a copy started later gets
        /// createNew as false while this one runs.
        /// </summary>
        private static WaitHandle _activeHandle = null;

        [STAThread]
        static void Main()
        {
            // Logging is set up before anything else, so parse failures and early exits can still
            // be written.
            DebugLog.Init(Application.ProductName, false, false);
            if(DebugLog.IsDebug)
                DebugLog.LogDebugMessage("============Begin " + Application.ProductName + " v" + Application.ProductVersion + "============", DebugLog.IndentType.None);

            RENROTOR.Utils.CommonUtils.IsRENROTOR9 = false;

            Application.ApplicationExit += new EventHandler(Application_ApplicationExit);

            try
            {
                string filePath = Assembly.GetExecutingAssembly().Location;
                // Splits the full assembly path at the last backslash, e.g. "C:\App\RENROTOR.exe"
                // gives "RENROTOR.exe" and dirPath "C:\App\".
                string fileName = filePath.Substring(filePath.LastIndexOf("\\") + 1);
                string dirPath  = filePath.Substring(0, filePath.Length - fileName.Length);
                // Drops the last four characters, assuming a ".exe" style extension, so
                // "RENROTOR.exe" becomes "RENROTOR".
                fileName        = fileName.Substring(0, fileName.Length - 4);

                // Environment.Exit ends the process here, inside the try, so nothing below runs
                // for input that ParseCommandLine rejects.
                if (!(CommandLineParser.ParseCommandLine(Environment.GetCommandLineArgs())))
                {
                    if(DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Parse command line failed. Exit.",  DebugLog.IndentType.None);
                    Environment.Exit(0);
                }

                bool createNew;
                // createNew is false when another process already holds an event with this name in
                // the global namespace.
                _activeHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\HPWebProductsDetectionEvent", out createNew);
                // A second instance exits only when a running copy carries the same session id, so
                // requests for different sessions can still run side by side. Where named events are
                // not shared between processes (Mono), the running copies are always looked at.
                if ((!createNew || Environment.OSVersion.Platform != PlatformID.Win32NT) && IsProcessWithSameSessionIDExist(CommandLineParser.SessionId))
                {
                    Environment.Exit(0);
                }
                // When the session check above runs for /Register or /Unregister, SessionId is
                // null. Any command line found then makes Contains throw, which is logged and
                // gives false, so these switches are not stopped by the check.
                if (CommandLineParser.Register)
                {
                    // Register removes the oldest scheme name and its handler entry first, then
                    // registers both the version-2 name and the current prefix, so links with
                    // either prefix reach this executable.
                    CustomProtocol.UnregisterUrlProtocol("HPWebProductsDetection", filePath);
                    ClearFirefox("\"HPWebProductsDetection\"");
                    CustomProtocol.RegisterUrlProtocol("HPWebProductsDetection2", filePath);
                    CustomProtocol.RegisterUrlProtocol(CommandLineParser.AppProtocolPrefix, filePath);
                    if(DebugLog.IsDebug)
                        DebugLog.LogDebugMessage(CustomProtocol.DebugLog, DebugLog.IndentType.None);
                }
                else if (CommandLineParser.Unregister)
                {
                    // Unregister removes all three scheme names and clears the handler entry of
                    // each.
                    CustomProtocol.UnregisterUrlProtocol("HPWebProductsDetection", filePath);
                    ClearFirefox("\"HPWebProductsDetection\"");
                    CustomProtocol.UnregisterUrlProtocol("HPWebProductsDetection2", filePath);
                    ClearFirefox("\"HPWebProductsDetection2\"");
                    CustomProtocol.UnregisterUrlProtocol(CommandLineParser.AppProtocolPrefix, filePath);
                    ClearFirefox("\"" + CommandLineParser.AppProtocolPrefix + "\"");
                    if(DebugLog.IsDebug)
                        DebugLog.LogDebugMessage(CustomProtocol.DebugLog, DebugLog.IndentType.None);
                }
                else
                {
                    // Setup Assembly Resolver
                    List<string> refAssembly = new List<string>();
                    refAssembly.Add("HP.SUDFClient.dll");
                    // ParentPath and the loader are set up only on this branch, and before frmMain
                    // is created.
                    HPSACommon.ParentPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\SUDF";
                    CommonAssemblyLoader.Initialize(refAssembly);

                    Application.Run(new frmMain());
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping the steps above is only logged in debug mode, after which
                // Main returns and the process ends.
                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception caught on outermost: " + ex.Message, DebugLog.IndentType.None);
            }
        }

        /// <summary>
        /// Writes the closing marker and flushes the buffered log, both only in debug mode.
        /// </summary>
        private static void Application_ApplicationExit(object sender, EventArgs e)
        {
            if(DebugLog.IsDebug)
                DebugLog.LogDebugMessage("============End session============\r\n", DebugLog.IndentType.None);
            
            if(DebugLog.IsDebug)
                DebugLog.Flush(true);
        }

        /// <summary>
        /// Returns true when another process named RENROTOR has a command line containing the given
        /// session id. Any failure is logged and treated as false.
        /// </summary>
        private static bool IsProcessWithSameSessionIDExist(string currentSessionID)
        {
            try
            {
                // The lookup is by process name, so only copies running under this name are
                // checked, plus runtime host processes on other platforms.
                Process[] processes = Process.GetProcessesByName("RENROTOR");
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    // Mono names the other copies after its runtime.
                    processes = processes.Concat(Process.GetProcessesByName("mono-sgen")).Concat(Process.GetProcessesByName("mono")).ToArray();
                }
                if (processes == null)
                    return false;

                foreach (Process p in processes)
                {
                    // Skips the calling process, whose own command line holds the id.
                    if (Process.GetCurrentProcess().Id == p.Id)
                        continue;

                    StringBuilder builder = new StringBuilder();
                    try
                    {
                        // WMI returns each row's CommandLine joined with spaces. A null value
                        // appends nothing, leaving only the separator space.
                        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + p.Id))
                        foreach (ManagementObject item in searcher.Get())
                        {
                            builder.Append(item["CommandLine"]);
                            builder.Append(" ");
                        }
                    }
                    catch (NotImplementedException)
                    {
                        // A host without WMI (Mono) has the command line in /proc.
                        builder.Append(File.ReadAllText("/proc/" + p.Id + "/cmdline").Replace('\0', ' '));
                    }
                    string commandLine = builder.ToString();
                    // The id is searched as plain text anywhere in the joined command line and is
                    // not parsed as a parameter; the first match ends the scan with true.
                    if (!string.IsNullOrEmpty(commandLine) && commandLine.Contains(currentSessionID))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure ends the whole scan with false, including a null id making Contains
                // throw or a /proc file that can no longer be read.
                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("[IsProcessWithSameSessionIDExist()] Exception: " + e.Message, DebugLog.IndentType.None);
            }

            return false;
        }

        /// <summary>
        /// Deletes one protocol entry from the browser's handlers.json by editing the text. It
        /// finds the quoted, lower-cased name and removes it through the next "}", so the entry's
        /// value must hold no nested object. A missing file, empty text, a name not found, or any
        /// exception leaves the file unchanged.
        /// </summary>
        private static void ClearFirefox(string customProtocol)
        {
            try
            {
                string pathFile = GetHandlersPath();
                if (!File.Exists(pathFile))
                {
                    return;
                }

                string text = File.ReadAllText(pathFile);
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }

                // A match at position 0 is treated as absent, which also keeps
                // text[indexOfProtocol - 1] below in range.
                int indexOfProtocol = text.IndexOf(customProtocol.ToLowerInvariant());
                if (indexOfProtocol <= 0)
                {
                    return;
                }

                int index = text.IndexOf("}", indexOfProtocol);
                if (index <= indexOfProtocol)
                {
                    return;
                }

                // A leading comma is removed with the entry so the remaining list stays valid
                // JSON; the first entry takes the comma that follows it instead.
                if (text[indexOfProtocol - 1] == ',')
                {
                    indexOfProtocol--;
                }
                else if (index + 1 < text.Length && text[index + 1] == ',')
                {
                    index++;
                }

                // Example: in {"a":{"action":2},"x":{"action":2}}, removing "x" moves the start
                // back onto the comma, so the cut text is ,"x":{"action":2} and the closing brace
                // of the list stays.
                string oldString = text.Substring(indexOfProtocol, index - indexOfProtocol + 1);

                // Replace removes every copy of this exact text, not only the one found.
                text = text.Replace(oldString, "");

                // put new handlers.json content
                File.WriteAllText(pathFile, text);
            }
            catch (Exception e)
            {
                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Program - ClearFirefox() - Exception: " + e.Message, DebugLog.IndentType.None);
            }
        }

        /// <summary>
        /// Locate Firefox handlers.json
        /// </summary>
        /// <returns></returns>
        public static string GetHandlersPath()
        {
            // Walks the browser folder under the roaming application-data folder and returns the
            // first profile listed in profiles.ini whose folder holds a handlers.json. Any missing
            // folder or file gives an empty string, which ClearFirefox treats as no file.
            string userPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            string mozillaPath = Path.Combine(userPath, "Mozilla");
            if (!Directory.Exists(mozillaPath))
            {
                return string.Empty;
            }

            string firefoxPath = Path.Combine(mozillaPath, "firefox");
            if (!Directory.Exists(firefoxPath))
            {
                return string.Empty;
            }

            string profilesPath = Path.Combine(firefoxPath, "profiles.ini");
            if (!File.Exists(profilesPath))
            {
                return string.Empty;
            }

            string[] lines = File.ReadAllLines(profilesPath);
            if (lines == null || lines.Length == 0)
            {
                return string.Empty;
            }

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (string.IsNullOrEmpty(line) || !line.Contains("Path="))
                {
                    continue;
                }

                // Takes the text between the first '=' and any second one. Path.Combine returns
                // that text itself when it is rooted, so both relative and absolute profile paths
                // resolve.
                string subPath = line.Split(new[] { "=" }, StringSplitOptions.None)[1];
                string refPath = Path.Combine(Path.Combine(firefoxPath, subPath), "handlers.json");
                if (File.Exists(refPath))
                {
                    return refPath;
                }
            }

            return string.Empty;
        }
    }
}
