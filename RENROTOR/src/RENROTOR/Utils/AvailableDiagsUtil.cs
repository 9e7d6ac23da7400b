/*
 * Builds a comma-separated list of a device's available diagnostics from the installed support
 * application, or returns null. It confirms the install, reads the install folder from the
 * registry, and calls the engine assembly through DynamicInvoke. Which LoadDiagnosticTools
 * arguments it passes depends on the HPSF.exe file version. Each returned tool object is inspected
 * by reflection. A tool is kept only when its Resource has Target and Internet both "0" and it has
 * a non-empty Name, and it is then tagged with state read from that resource's own registry key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

using IXVEVO.SupportFramework.Common.Utilities;

namespace RENROTOR.Utils
{
    /// <summary>
    /// Implements IAvailableDiagsUtil, so DeviceDetection.GetDeviceFromRegKey can call it once per
    /// device with that device's serial, product type and remote flag.
    /// </summary>
    internal class AvailableDiagsUtil : IAvailableDiagsUtil
    {
        #region public methods

        /// <summary>
        /// Returns null when the install check fails, when any step throws, when no tool list comes
        /// back, or when no tool passes the filters. Otherwise it returns the tool names joined by
        /// commas, with no leading comma.
        /// </summary>
        public string GetAvailableDiags(string serialNumber, string productType, bool isRemote, string productLineCode = null)
        {
            if (!CommonUtils.HPSADesktopIsInstalled())
            {
                return null;
            }

            try
            {
                string hpsaHome;
                using (Microsoft.Win32.RegistryKey hpsaKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + CommonUtils.Set64BitPath() + "MellaDor\\HPActiveSupport"))
                    hpsaHome = (string)hpsaKey.GetValue("Path", string.Empty);
                // A version string that Version cannot parse throws below and lands in the catch,
                // so the method returns null.
                string hpsaVersion = FileVersionInfo.GetVersionInfo(hpsaHome + "HPSF.exe").FileVersion;
                IList diagList = null;
                string assemblyName = hpsaHome + "\\HP.SupportAssistant.Engine.dll";
                string classFullName = "HP.SupportAssistant.Engine.Resources.ResourceMgr";
                // The object returned by the Instance member is the target of every later engine
                // call in this method.
                object objRes = DynamicInvoke.Invoke(assemblyName, classFullName, "Instance");

                if (new Version(hpsaVersion) >= new Version("8.4.0.0"))
                {
                    diagList = (IList)DynamicInvoke.Invoke(assemblyName, classFullName, "LoadDiagnosticTools", new object[] { serialNumber, productType, isRemote }, objRes, true);

                    if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("AvailableDiagsUtil - GetAvailableDiags() - diags count is (8.4+): " + diagList.Count); }
                }
                else
                {
                    DynamicInvoke.Invoke(assemblyName, classFullName, "set_CurrentDeviceSN", new object[] { serialNumber }, objRes, true);
                    // An empty serial counts as the local system. This matches DeviceDetection,
                    // which passes an empty serial for the machine's own device.
                    bool isSysSNInMem = string.IsNullOrEmpty(serialNumber) || serialNumber == SysInfo.SerialNumber;

                    diagList = (IList)DynamicInvoke.Invoke(assemblyName, classFullName, "LoadDiagnosticTools", new object[] { isSysSNInMem }, objRes, true);

                    if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("AvailableDiagsUtil - GetAvailableDiags() - diags count is (8.3): " + diagList.Count); }
                }

                if (diagList == null)
                {
                    return null;
                }

                StringBuilder res = new StringBuilder();

                // A missing property or a null value on a tool or its resource skips that tool
                // rather than failing the loop.
                foreach (object diag in diagList)
                {
                    PropertyInfo pi = diag.GetType().GetProperty("Resource");

                    if (pi != null && pi.GetValue(diag) != null)
                    {
                        object resource = pi.GetValue(diag);

                        string target = string.Empty;
                        string internet = string.Empty;

                        PropertyInfo piTarget = resource.GetType().GetProperty("Target");
                        if (piTarget != null && piTarget.GetValue(resource) != null)
                        {
                            target = piTarget.GetValue(resource).ToString();
                            PropertyInfo piInternet = resource.GetType().GetProperty("Internet");
                            if (piInternet != null && piInternet.GetValue(resource) != null)
                            {
                                internet = piInternet.GetValue(resource).ToString();
                                // Only resources whose Target and Internet both read "0" are
                                // listed.
                                if (target == "0" && internet == "0")
                                {
                                    string resName = string.Empty;
                                    PropertyInfo piName = diag.GetType().GetProperty("Name");
                                    if (piName != null && piName.GetValue(diag) != null)
                                    {
                                        resName = piName.GetValue(diag).ToString().Trim();
                                        if (!string.IsNullOrEmpty(resName))
                                        {
                                            if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("AvailableDiagsUtil - GetAvailableDiags() - ResourceName: " + resName); }

                                            // State is concatenated with no separators: "SD" if
                                            // StateDataSupport is "true" in any case, then the
                                            // URL-encoded LastRun, then OverallResult as an
                                            // integer. For example, support plus LastRun "x" plus
                                            // result 2 gives "SDx2".
                                            StringBuilder diagState = new StringBuilder();
                                            using (Microsoft.Win32.RegistryKey rkRes = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + CommonUtils.Set64BitPath() + "MellaDor\\HPActiveSupport\\Resources\\" + resName))
                                            {
                                                if (rkRes != null)
                                                {
                                                    if (string.Compare((string)rkRes.GetValue("StateDataSupport", string.Empty), "true", true) == 0)
                                                    {
                                                        // diag can produce state data
                                                        diagState.Append("SD");
                                                    }
                                                    string lastRun = (string)rkRes.GetValue("LastRun", string.Empty);
                                                    if (!string.IsNullOrEmpty(lastRun))
                                                    {
                                                        diagState.Append(HttpUtility.UrlEncode(lastRun));
                                                    }
                                                    var overallResult = rkRes.GetValue("OverallResult", null);
                                                    if (overallResult != null)
                                                    {
                                                        // Convert.ToInt32 can convert RegistryValueKind.String type value.
                                                        diagState.Append(Convert.ToInt32(overallResult));
                                                    }
                                                }
                                            }
                                            // A tool with no resource key or no state values is
                                            // listed by name alone; otherwise it is listed as
                                            // name, underscore and state, for example ",Scan" or
                                            // ",Scan_SDx2".
                                            if (string.IsNullOrEmpty(diagState.ToString()))
                                            {
                                                res.Append("," + resName);
                                            }
                                            else
                                            {
                                                res.Append("," + resName + "_" + diagState);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                string availableDiags = res.ToString();
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("AvailableDiagsUtil - GetAvailableDiags() - AvailableDiags: " + availableDiags); }
                if (!string.IsNullOrEmpty(availableDiags))
                {
                    // Every entry begins with a comma, so Substring(1) drops the first one:
                    // ",A,B_SD" becomes "A,B_SD".
                    return availableDiags.Substring(1);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("AvailableDiagsUtil - GetAvailableDiags() - Exception: " + ex.Message); }
            }

            return null;
        }

        #endregion
    }
}
