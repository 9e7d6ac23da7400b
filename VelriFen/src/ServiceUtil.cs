using System;
using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen
{
    /// <summary>
    /// Stops and starts the framework's Windows service around an install (net.exe, which waits
    /// until the service has stopped or started).
    /// </summary>
    static class ServiceUtil
    {
        internal const string ServiceName = "IXVEVOSupportSolutionsFrameworkService";

        internal static void StopService()
        {
            Net("stop");
        }

        internal static void StartService()
        {
            Net("start");
        }

        private static void Net(string command)
        {
            try
            {
                ProcessHelper.RunTool("net.exe", command + " \"" + ServiceName + "\"");
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("net " + command + ": " + e.Message);
            }
        }
    }
}
