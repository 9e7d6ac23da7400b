/*
 * Runs an external configuration executable at most once per process and defines a name/version
 * pair type. HPSAUtil.RunProductConfig starts ProductConfig.exe from the Resources folder under
 * SharedCommon.HPSAPath and then force-kills any ProductConfig instance still running once
 * RunProcess returns. Failures are stored in SharedCommon.ErrorText and are not rethrown.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using Microsoft.Win32;
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading;


namespace VelriFen.FenraNix
{
    internal static class HPSAUtil
    {
        /// <summary>
        /// Only this class can set it, and nothing in it resets the value, so once true it stays
        /// true for the rest of the process.
        /// </summary>
        public static bool ProductConfigRun { get; private set; }

        public static void RunProductConfig()
        {
            if (ProductConfigRun)
                return;
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Main: Running ProductConfig", DebugLog.IndentType.None);
            }
            try
            {

                // The flag is set before the launch, so a run that throws still counts and later
                // calls return at once instead of retrying.
                ProductConfigRun = true;
                SharedCommon.RunProcess(SharedCommon.HPSAPath + "Resources\\ProductConfig.exe", true, "", 600000, true, true, "");

                //extra kill for ghosting ProductConfig process
                if (SharedCommon.isTaskRunning("ProductConfig"))
                {
                    // Waits briefly before force-killing a ProductConfig instance that is still
                    // running after RunProcess has returned.
                    System.Threading.Thread.Sleep(300);
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("kill ProductConfig", DebugLog.IndentType.None);
                    SharedCommon.KillTask("ProductConfig.exe", false, false);
                }
            }

            catch (Exception e)
            {
                // The message is kept in the shared error text with a ProductConfig: prefix, so
                // callers see no exception.
                SharedCommon.ErrorText = "ProductConfig:" + e.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in main running ProductConfig: " + e.Message, DebugLog.IndentType.None);
                }
            }
        }

    }

    /// <summary>
    /// Plain holder that pairs a name with a Version; both properties can be reassigned after
    /// construction.
    /// </summary>
    class Resource
    {
        private string name;
        private Version version;

        public Resource(string n, Version ver)
        {
            this.Name = n;
            this.Version = ver;
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        public Version Version
        {
            get
            {
                return this.version;
            }
            set
            {
                this.version = value;
            }
        }
    }
}
