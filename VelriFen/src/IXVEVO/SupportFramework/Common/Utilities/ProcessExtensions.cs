using System;
using System.Diagnostics;
using System.IO;
using System.Management;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// The process that started this one, or null when it has ended.
        /// </summary>
        public static Process GetParentProcess(this Process process)
        {
            try
            {
                int parentId;
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = " + process.Id))
                    using (ManagementObjectCollection results = searcher.Get())
                    {
                        parentId = 0;
                        foreach (ManagementObject result in results)
                        {
                            parentId = Convert.ToInt32(result["ParentProcessId"]);
                        }
                    }
                }
                catch (NotImplementedException)
                {
                    // A host without WMI (Mono): the fourth field of /proc/<pid>/stat.
                    string stat = File.ReadAllText("/proc/" + process.Id + "/stat");
                    parentId = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
                }
                return Process.GetProcessById(parentId);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
