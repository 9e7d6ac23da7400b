using System;
using System.Globalization;
using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen
{
    /// <summary>
    /// The updater's scheduled tasks, through the Task Scheduler's command line (schtasks.exe).
    /// </summary>
    class TaskScheduleManager
    {
        internal const string UpdaterTask = "IXVEVO Support Solutions Framework Updater";
        internal const string InstallHPSATask = "IXVEVO Support Solutions Framework Updater – Install HPSA";
        internal const string InstallLogonTask = "IXVEVO Support Solutions Framework Updater – Install HPSA Logon Task";

        private static string UpdaterExe
        {
            get { return SharedCommon.UpdaterPath + SharedCommon.UpdaterName; }
        }

        /// <summary>
        /// The updater's own task: the framework update (/f) every day.
        /// </summary>
        internal void CreateUpdaterTask()
        {
            Create(UpdaterTask, UpdaterExe, "/f", "/SC DAILY /ST 12:00");
        }

        /// <summary>
        /// Retries the support app's install (/l) in an hour.
        /// </summary>
        internal void CreateInstallHPSATask()
        {
            Create(InstallHPSATask, UpdaterExe, "/l", "/SC ONCE " + StartAt(DateTime.Now.AddHours(1)));
        }

        /// <summary>
        /// Runs the program with the arguments when the user next logs on.
        /// </summary>
        internal void CreateInstallLogonTask(string exePath, string arguments)
        {
            Create(InstallLogonTask, exePath, arguments, "/SC ONLOGON");
        }

        internal bool DoesHPSATaskExist(string name)
        {
            return SchTasks("/Query /TN \"" + name + "\"") == 0;
        }

        internal void DeleteTask(string name)
        {
            SchTasks("/Delete /TN \"" + name + "\" /F");
        }

        internal void StartTask(string name)
        {
            SchTasks("/Run /TN \"" + name + "\"");
        }

        /// <summary>
        /// Moves the task's next run by the delay.
        /// </summary>
        internal void PostponeTask(string name, TimeSpan delay)
        {
            SchTasks("/Change /TN \"" + name + "\" " + StartAt(DateTime.Now.Add(delay)));
        }

        private static string StartAt(DateTime time)
        {
            return "/SD " + time.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + " /ST " + time.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        private static void Create(string name, string exePath, string arguments, string schedule)
        {
            SchTasks("/Create /F /RL HIGHEST /RU SYSTEM /TN \"" + name + "\" /TR \"\\\"" + exePath + "\\\" " + arguments + "\" " + schedule);
        }

        private static int SchTasks(string arguments)
        {
            try
            {
                return ProcessHelper.RunTool("schtasks.exe", arguments);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("schtasks " + arguments + ": " + e.Message);
                return -1;
            }
        }
    }
}
