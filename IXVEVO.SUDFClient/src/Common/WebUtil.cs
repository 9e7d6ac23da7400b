/*
 * Provides the client's HTTP layer and a few machine checks. It POSTs a JSON body to the
 * configured host, signs it with an AWS Signature Version 4 style HMAC-SHA256 Authorization
 * header, and retries up to three times when an attempt does not finish in time. The static
 * constructor runs before any member is used: it turns off default HTTP caching and makes the
 * protected registry value hold the encrypted API key, which WebPost and Sign later decrypt
 * through DataProtectTool. The proxy is read from the Internet Settings of the user who owns a
 * chosen process and is cached in a static field until ClearWebProxy is called. WebPost writes the
 * static ContentLength before calling Sign, which reads it, so that order must be kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Cache;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.SupportFramework.Common;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.ServiceManager.Utilities;
using Microsoft.Win32;

namespace IXVEVO.SUDFClient.Common
{
    /// <summary>
    /// All state is static, so the cached proxy, ErrorList and ContentLength are shared by every
    /// caller in the process.
    /// </summary>
    internal static class WebUtil
    {
        /// <summary>
        /// Runs once, before the first member access. Any exception ends it silently, leaving the
        /// fields assigned above it in place.
        /// </summary>
        static WebUtil()
        {
            // The host is read once, when the type is initialized, so later changes to
            // SharedCommon.ServerHost are not seen by WebPost.
            webHost = webHost = SharedCommon.ServerHost;
            ApiKeyRegName = "ApiKeySUDF";
            // Null means the proxy has not been looked up yet. An empty string means it was looked
            // up and no proxy was found.
            UserWebPorxy = null;

            try
            {
                // Changes the cache policy for every HttpWebRequest the process creates after this
                // point, not only the ones made here.
                HttpWebRequest.DefaultCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);

                //write registry key
                RegistryKey hKLM = Microsoft.Win32.Registry.LocalMachine;
                // The key is opened read-only and only tests whether the value exists. The write
                // itself goes through DataProtectTool, which is keyed by the value name.
                RegistryKey hKLM64 = hKLM.OpenSubKey(@"SOFTWARE\" + RegistryHelper.Set64BitPath() + @"\MellaDor\HPActiveSupport\Protected");
                // If the protected key is absent, nothing is stored. Readers then get an empty
                // decryption and fall back to the key literal.
                if (hKLM64 == null)
                {
                    return;
                }
                // This is the same literal that WebPost and Sign use as a fallback, so all three
                // places must change together.
                string key = "YOUR_API_KEY";
                DataProtectTool tool = new DataProtectTool();
                // The value is encrypted only when it is missing or decrypts to something
                // different, so repeated start-ups do not rewrite a value that already matches.
                if (hKLM64.GetValue(ApiKeyRegName) == null)
                {
                    tool.EncryptString(ApiKeyRegName, key);
                }
                else
                {
                    if (tool.DecryptString(ApiKeyRegName) != key)
                    {
                        tool.EncryptString(ApiKeyRegName, key);
                    }
                }
                // Close is skipped when an exception is thrown earlier, because the catch returns
                // straight away.
                hKLM64.Close();
            }
            catch
            {
                return;
            }
        }
        /// <summary>
        /// Request timeout in milliseconds, worked out again on every read. For example, an Update
        /// scan by a client whose lowercased name contains the marker gives 5000; any other
        /// non-Manual scan mode gives 60000; Manual mode gives 30000.
        /// </summary>
        private static int Timeout
        {
            get
            {
                bool isHpsaSureAgent = false;
                // A null or empty client name counts as not matching the marker, so the 5000 ms
                // case cannot apply.
                if (!string.IsNullOrEmpty(SharedCommon.Client))
                {
                    isHpsaSureAgent = SharedCommon.Client.ToLower().Contains("hpsa8");
                }

                if (SharedCommon.ScanType == ScanTypeEnum.Update && isHpsaSureAgent)
                {
                    return 5000;
                }

                if (SharedCommon.ScanMode != ScanModeEnum.Manual)
                {
                    return 60000;
                }

                return 30000;
            }
        }

        private const string RegionName = "us-west-2";
        private const string ServiceName = "apigateway";
        private const string ContentType = "application/json";
        private const string Algorithm = "AWS4-HMAC-SHA256";
        /// <summary>
        /// Lowercase, alphabetical and separated by semicolons. This value goes both into the
        /// canonical request and into the SignedHeaders field of the Authorization header.
        /// </summary>
        private const string SignedHeaders = "content-type;host;x-amz-date;x-api-key";
        private static string webHost;
        /// <summary>
        /// Byte count of the current request body, stored as a string. WebPost sets it just before
        /// calling Sign, which puts it into the canonical headers.
        /// </summary>
        private static string ContentLength;
        private static string ApiKeyRegName;
        private static string UserWebPorxy;
        /// <summary>
        /// Created lazily by the getter. Collects the messages of non-WebException failures from
        /// every method here.
        /// </summary>
        private static List<string> _errorList = null;

        /// <summary>
        /// Never returns null: if a caller sets it to null, the next read creates a fresh list.
        /// </summary>
        internal static List<string> ErrorList
        {
            get
            {
                if (_errorList == null)
                {
                    _errorList = new List<string>();
                }
                return _errorList;
            }
            set { _errorList = value; }
        }

        /// <summary>
        /// Calls the web API.
        /// </summary>
        /// <param name="requestData">The request data.</param>
        /// <param name="apiName">Name of the API.</param>
        /// <param name="timeCost">The time cost.</param>
        /// <param name="resultCode">The result code.</param>
        internal static string CallWebAPI<T>(T requestData, string apiName, string cacheInfo, ref int timeCost,
            ref string resultCode)
        {
            // Replacing the list means that after this call, ErrorList holds only messages raised
            // during this request, including any from the proxy lookup and Sign.
            ErrorList = new List<string>();
            try
            {
                // Serialization runs inside the try, so a serializer exception is also caught,
                // recorded in ErrorList, and turns into a null return.
                return WebPost(SerializeUtil.Serialize(requestData), apiName, cacheInfo, ref timeCost, ref resultCode);
            }
            catch (WebException ex)
            {
                // A WebException is only logged and not added to ErrorList. In practice WebPost
                // handles its own request failures inside its task, so this branch is rarely
                // reached.
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(
                        "[Exception]WebException in CallWebAPI of WebUtil: " + ex.Message,
                        DebugLog.IndentType.None);
                }
            }
            catch (Exception ex)
            {
                ErrorList.Add(ex.Message);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(
                        "[Exception]Exception in CallWebAPI of WebUtil: " + ex.Message,
                        DebugLog.IndentType.None);
                }
            }

            // Null marks a failure thrown out of WebPost. An empty string instead comes from
            // WebPost itself when no response body was read.
            return null;
        }

        /// <summary>
        /// Finds the user who owns a desktop-side process and reads that user's Internet Settings
        /// under HKEY_USERS. This gives the user's proxy even when this code runs under another
        /// account. The result is cached after the first call.
        /// </summary>
        internal static string GetIEProxyForCurrentUser()
        {
            if (UserWebPorxy != null)
            {
                return UserWebPorxy;
            }

            string queryString = string.Empty;
            try
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(
                        "[Info]Start get proxy.",
                        DebugLog.IndentType.None);
                }
                // Three process names are tried in a fixed order, and the first name with any
                // match wins. When several instances exist, only the first one returned is used.
                Process[] process = Process.GetProcessesByName("HPSF");
                if (process.Length == 0)
                {
                    process = Process.GetProcessesByName("WWAHost");
                }

                if (process.Length == 0)
                {
                    process = Process.GetProcessesByName("backgroundTaskHost");
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(
                        "[Info]After get processes.",
                        DebugLog.IndentType.None);
                }
                if (process.Length > 0)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(
                        "[Info]HPSA process exist.",
                        DebugLog.IndentType.None);
                    }
                    // The process owner's SID selects the hive. An empty SID skips the lookup, and
                    // an empty proxy string is cached.
                    string currentUserSid = ProcessAPI.GetSidFromPid(process[0].Id);
                    if (!string.IsNullOrEmpty(currentUserSid))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage(
                            "[Info]HPSA process dis=" + currentUserSid,
                            DebugLog.IndentType.None);
                        }
                        // The path is relative to HKEY_USERS, for example
                        // "<SID>\Software\...\Internet Settings".
                        string path = currentUserSid + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
                        RegistryKey subKey = Microsoft.Win32.Registry.Users.OpenSubKey(path);
                        if (subKey != null)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(
                                "[Info]Internet Settings is not null.",
                                DebugLog.IndentType.None);
                            }
                            // A missing ProxyEnable value defaults to "0". Only the exact string
                            // "1" enables the proxy.
                            string proxyEnable = subKey.GetValue("ProxyEnable", "0").ToString();
                            if (proxyEnable == "1")
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage(
                                    "[Info]proxyEnable=1.",
                                    DebugLog.IndentType.None);
                                }
                                // ProxyServer is either a single "host:port" or a per-protocol
                                // list such as "http=p:8080;https=p:8443".
                                queryString = subKey.GetValue("ProxyServer", string.Empty).ToString();
                                try
                                {
                                    // The lazy match stops at the first semicolon after "http=".
                                    // The example above yields "p:8080". "https=" does not match,
                                    // because "s" follows "http". When the http entry has no
                                    // trailing semicolon the match fails and the whole string is
                                    // kept.
                                    var regex = System.Text.RegularExpressions.Regex.Match(queryString, @"http=.+?;");
                                    if (regex.Success)
                                    {
                                        queryString = regex.Value.Replace("http=", "").Replace(";", "");
                                    }
                                }
                                catch
                                {
                                }

                            }
                            // Close is skipped when an exception is thrown before it.
                            subKey.Close();
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                // After a failure, queryString keeps whatever it held when the exception was
                // thrown, and that value is still cached below.
                ErrorList.Add(ex.Message);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(
                        "[Exception]Exception in GetIEProxyForCurrentUser: " + ex.Message,
                        DebugLog.IndentType.None);
                }
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(
                    "[Info]proxyString= " + queryString,
                    DebugLog.IndentType.None);
            }
            // The result is cached even when it is empty, so every later call returns it without
            // searching processes or the registry again, until ClearWebProxy runs.
            UserWebPorxy = queryString;
            return UserWebPorxy;
        }

        /// <summary>
        /// Resets the cache so the next GetIEProxyForCurrentUser call repeats the full lookup, for
        /// example after the user changes proxy settings.
        /// </summary>
        internal static void ClearWebProxy()
        {
            UserWebPorxy = null;
        }

        /// <summary>
        /// Calls the web API.
        /// </summary>
        /// <param name="requestData">The request data.</param>
        /// <param name="apiName">Name of the API.</param>
        /// <param name="timeCost">The time cost.</param>
        /// <param name="resultCode">The result code.</param>
        internal static string CallWebAPI(string requestData, string apiName, string cacheInfo, ref int timeCost,
            ref string resultCode)
        {
            try
            {
                return WebPost(requestData, apiName, cacheInfo, ref timeCost, ref resultCode);
            }
            catch (WebException ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(
                        "[Exception]Exception in CallWebAPI: " + ex.Message,
                        DebugLog.IndentType.None);
                }
            }
            catch (Exception ex)
            {
                ErrorList.Add(ex.Message);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(
                        "[Exception]Exception in CallWebAPI: " + ex.Message,
                        DebugLog.IndentType.None);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true when the system drive's logical disk has more than twice size in free
        /// bytes. For example, size 500 MB requires more than 1000 MB free. It also returns true
        /// when the drive is not found or any WMI step throws, so it only reports false after a
        /// successful read.
        /// </summary>
        internal static bool HasMoreDiskSpace(double size)
        {
            ManagementClass partitions = new ManagementClass("Win32_DiskPartition");
            ManagementObjectCollection hardDisks = partitions.GetInstances();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher();
            ManagementObjectCollection col = null;
            try
            {
                string partitionName = "";
                // windir is of the form "C:\Windows", so this keeps the drive letter "C". A
                // missing variable throws inside the try and gives true.
                string systemDrive = Environment.GetEnvironmentVariable("windir").Substring(0, 1);
                foreach (ManagementObject partition in hardDisks)
                {
                    partitionName = Convert.ToString(partition["Name"]);
                    // Uses the WMI association class to map each disk partition to the logical
                    // disks on it, such as "C:".
                    ObjectQuery oq = new ObjectQuery(
                         "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" +
                         partitionName +
                         "'} where AssocClass = Win32_LogicalDiskToPartition");
                    searcher.Query = oq;
                    // The searcher is reused for every partition, so the previous result set is
                    // disposed before it is replaced. The last one is disposed in the finally
                    // block.
                    if (col != null)
                    {
                        col.Dispose();
                    }
                    col = searcher.Get();
                    foreach (ManagementObject mo in col)
                    {
                        // The match is a substring test of the letter against DeviceID (for
                        // example "C:"). The first logical disk that matches decides the result.
                        if (((string)(mo["DeviceID"])).Contains(systemDrive))
                        {
                            // WMI reports FreeSpace in bytes, so size must also be in bytes. The
                            // comparison is strict, so free space exactly equal to size * 2
                            // returns false.
                            if (double.Parse(mo["FreeSpace"].ToString()) > size * 2)
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }

                }
                // No partition mapped to the system drive letter, so the space is assumed to be
                // enough.
                return true;
            }
            catch
            {
                return true;
            }
            finally
            {
                // The finally block runs on every return, including the early returns inside the
                // loops, so all WMI objects are released.
                searcher.Dispose();
                if (col != null)
                {
                    col.Dispose();
                }
                partitions.Dispose();
                hardDisks.Dispose();
            }

        }

        /// <summary>
        /// Returns true as soon as one interface is up and is not loopback, not a tunnel, has no
        /// "virtual" in its name or description, and has no "bluetooth" in its description. Any
        /// exception also gives true, so false only comes from a completed scan that found no
        /// qualifying interface.
        /// </summary>
        internal static bool CheckNetworkAvailable()
        {
            try
            {
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (ni.OperationalStatus == OperationalStatus.Up
                            &&
                            ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            &&
                            ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                            &&
                            !ni.Description.ToLower().Contains("virtual")
                            &&
                            !ni.Name.ToLower().Contains("virtual")
                            && !ni.Description.ToLower().Contains("bluetooth")
                            )
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends a HEAD request and returns the Content-Length. It returns 0 when the network check
        /// fails, the URL is null or empty, the length is unknown, or any error occurs. hasSSLError
        /// is set only for TLS trust failures, so callers can tell a certificate problem apart from
        /// a zero size.
        /// </summary>
        internal static ulong GetFileSizeFromServer(string RemoteFileUrl, out bool hasSSLError, bool validateSSL = false)
        {
            HttpWebRequest httpWebRequest = null;
            ulong fileSize = 0;
            hasSSLError = false;
            if (CheckNetworkAvailable()
                &&
                !string.IsNullOrEmpty(RemoteFileUrl)
                )
            {
                try
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(
                            "[Info]Obtaining file size from server",
                            DebugLog.IndentType.None);
                    }
                    httpWebRequest = (HttpWebRequest)WebRequest.Create(RemoteFileUrl.Replace("ftp://", "http://"));
                    string proxyString = GetIEProxyForCurrentUser();
                    if (!string.IsNullOrEmpty(proxyString))
                    {
                        // The second argument makes local addresses bypass the proxy.
                        httpWebRequest.Proxy = new WebProxy(proxyString, true);
                    }
                    httpWebRequest.Method = "HEAD";
                    httpWebRequest.KeepAlive = false;
                    httpWebRequest.Credentials = CredentialCache.DefaultCredentials;
                    // The request timeout follows the scan type and mode rules of the Timeout
                    // property.
                    httpWebRequest.Timeout = Timeout;
                    HttpRequestCachePolicy noCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                    httpWebRequest.CachePolicy = noCachePolicy;
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(
                           "[Info]Timeout is set to: " + Timeout,
                            DebugLog.IndentType.None);
                    }

                    // Custom certificate validation applies only when requested and the URL is
                    // https (compared case-insensitively). Otherwise the default validation is
                    // used.
                    if (validateSSL && RemoteFileUrl.ToLowerInvariant().StartsWith("https"))
                    {
                        // The scope stays alive across the whole request and response and is
                        // disposed once the response is closed.
                        using (new ServerCertificateValidationScope(httpWebRequest, false))
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(
                                    "[Info]webRequest",
                                    DebugLog.IndentType.None);
                            }
                            using (HttpWebResponse ws = (HttpWebResponse)httpWebRequest.GetResponse())
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage(
                                        "[Info]end webRequest",
                                        DebugLog.IndentType.None);
                                }
                                // HttpWebResponse reports -1 when no Content-Length header was
                                // sent. This is mapped to 0 so the cast to ulong never receives a
                                // negative value.
                                if (ws.ContentLength < 0)
                                {
                                    fileSize = 0;
                                }
                                else
                                {
                                    fileSize = (ulong)ws.ContentLength;
                                }

                            }
                        }
                    }
                    else
                    {
                        // Same size extraction as above, without the validation scope.
                        using (HttpWebResponse ws = (HttpWebResponse)httpWebRequest.GetResponse())
                        {
                            if (ws.ContentLength < 0)
                            {
                                fileSize = 0;
                            }
                            else
                            {
                                fileSize = (ulong)ws.ContentLength;
                            }
                        }
                    }
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(
                            "[Info]File size= " + fileSize,
                            DebugLog.IndentType.None);
                    }


                }
                catch (WebException ex)
                {
                    // Only TrustFailure sets hasSSLError. Every other WebException, including HTTP
                    // error statuses, just yields 0.
                    if (ex.Status == WebExceptionStatus.TrustFailure)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage(
                                "ssl certificate validation failed: " + ex.Message,
                                DebugLog.IndentType.None);
                        }

                        hasSSLError = true;
                    }

                    fileSize = 0;
                }
                catch (Exception ex)
                {
                    // Non-web exceptions are also recorded in ErrorList, while web exceptions are
                    // not.
                    ErrorList.Add(ex.Message);
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(
                            "[Exception]GetFileSizeFromServer Exception = " + ex.Message,
                            DebugLog.IndentType.None);
                    }
                    fileSize = 0;
                }
            }

            // Aborting after the response is closed releases the connection. It runs after every
            // path through the try, including the case where no request was made.
            if (httpWebRequest != null)
            {
                httpWebRequest.Abort();
            }
            return fileSize;
        }

        /// <summary>
        /// Makes at most three attempts. Each attempt runs on a task that the caller waits on for
        /// 60 seconds. A finished task ends the loop even if its request failed, because failures
        /// are reported through resultCode and an empty result. Only a wait timeout or an exception
        /// thrown out of the task leads to another attempt.
        /// </summary>
        private static string WebPost(string requestData, string apiName, string cacheInfo, ref int timeCost1, ref string resultCode1)
        {
            // Lambdas cannot capture ref parameters, so the task works on these locals. They are
            // copied back to the ref parameters after the loop.
            string resultCode = resultCode1;
            int timeCost = timeCost1;
            string result = string.Empty;
            // The lambda captures retry, so its log line reads the value current when the task
            // runs.
            int retry = 0;
            while (retry < 3)
            {
                // Declared outside the lambda so the waiting thread can abort the request of an
                // attempt that overran.
                HttpWebRequest webRequest = null;
                // A new token source for each attempt. The token stops a task that has not started
                // yet, and it is checked again after GetResponse returns.
                CancellationTokenSource cts = new CancellationTokenSource();
                CancellationToken token = cts.Token;
                var task = System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage(
                                 "[Info]In WebPost, the retry=" + retry,
                                 DebugLog.IndentType.None);
                        }
                        HttpWebResponse response = null;
                        Stream responseStream = null;
                        ServerCertificateValidationScope scope = null;
                        DateTime startTime = DateTime.Now;
                        var responseResult = string.Empty;
                        try
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(
                                    "[Info]In WebPost, the request data=" + requestData,
                                    DebugLog.IndentType.None);
                            }
                            byte[] cbytes = Encoding.UTF8.GetBytes(requestData);
                            // Must be set before Sign, which puts this length into its canonical
                            // headers.
                            ContentLength = cbytes.Length.ToString();
                            // apiName appears verbatim both in the URL path here and as the
                            // canonical path line in Sign.
                            string apiUrl = @"https://" + webHost + "/" + apiName;
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(
                                     "[Info]In WebPost, the request URL=" + apiUrl,
                                     DebugLog.IndentType.None);
                            }

                            // The lowercase hex SHA-256 of the UTF-8 body. It is used as the last
                            // line of the canonical request and is also sent in the
                            // x-amz-content-sha256 header.
                            string requestPayload = CreateRequestPayload(requestData);
                            // Sign reads UtcNow separately for the x-amz-date it signs. The header
                            // added below is formatted the same way from its own clock read.
                            string authValue = Sign(requestPayload, "POST", apiName, "", webHost);
                            webRequest = WebRequest.Create(apiUrl) as HttpWebRequest;
                            webRequest.KeepAlive = false;
                            string proxyString = GetIEProxyForCurrentUser();
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(
                                    "[Info]Set proxy",
                                    DebugLog.IndentType.None);
                            }
                            if (!string.IsNullOrEmpty(proxyString))
                            {
                                // Local addresses bypass the proxy. With no proxy string, the
                                // request keeps its default proxy.
                                webRequest.Proxy = new WebProxy(proxyString, true);
                            }
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(
                                    "[Info]Finish Set proxy",
                                    DebugLog.IndentType.None);
                            }
                            webRequest.Method = "POST";
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(
                                    "[Info]Set ReadWriteTimeout",
                                    DebugLog.IndentType.None);
                            }
                            // ReadWriteTimeout limits reads and writes on the streams, while
                            // Timeout limits GetRequestStream and GetResponse. Both come from the
                            // Timeout property.
                            webRequest.ReadWriteTimeout = Timeout;
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(
                                    "[Info]Set Timeout",
                                    DebugLog.IndentType.None);
                            }
                            webRequest.Timeout = Timeout;
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(
                                   "[Info]Timeout is set to: " + Timeout,
                                    DebugLog.IndentType.None);
                            }

                            webRequest.ContentType = "application/json; charset=utf-8";
                            // Basic ISO 8601 UTC form, yyyyMMddTHHmmssZ. This is the same layout
                            // Sign uses for the signed date.
                            string ammzdate = DateTime.UtcNow.ToString("yyyyMMddTHHmmss") + "Z";
                            webRequest.Headers.Add("X-Amz-date", ammzdate);
                            DataProtectTool tool = new DataProtectTool();
                            // The key is decrypted again on every attempt. If the protected value
                            // is missing or unreadable, the literal from the static constructor is
                            // sent instead.
                            string key = tool.DecryptString(ApiKeyRegName);
                            if (string.IsNullOrEmpty(key))
                            {
                                key = "YOUR_API_KEY";
                            }
                            webRequest.Headers.Add("x-api-key", key);
                            webRequest.Headers.Add("Authorization", authValue);
                            webRequest.Headers.Add("x-amz-content-sha256", requestPayload);
                            // Without cacheInfo, each call gets a random GUID. With it, the id is
                            // the 32-character uppercase hex MD5 of cacheInfo, so equal cacheInfo
                            // strings always produce the same id.
                            string cacheId = Guid.NewGuid().ToString();
                            if (!string.IsNullOrEmpty(cacheInfo))
                            {
                                cacheId = CreateMD5(cacheInfo);
                            }
                            webRequest.Headers.Add("x-api-cacheId", cacheId);
                            webRequest.ContentLength = cbytes.Length;
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(
                                    "[Info]Set SSL callback",
                                    DebugLog.IndentType.None);
                            }
                            // Created before GetRequestStream so the TLS handshake is checked
                            // through this scope. Its ErrorType is read in the WebException
                            // handler to classify certificate failures.
                            scope = new ServerCertificateValidationScope(webRequest, false);
                            using (Stream newStream = webRequest.GetRequestStream())
                            {

                                newStream.Write(cbytes, 0, cbytes.Length);
                                newStream.Close();
                            }
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(
                                    "[Info]Start GetResponse",
                                    DebugLog.IndentType.None);
                            }
                            response = (HttpWebResponse)webRequest.GetResponse();
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(
                                    "[Info]Finish GetResponse",
                                    DebugLog.IndentType.None);
                            }
                            if (DebugLog.IsDebug && response == null)
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage(
                                        "[Info]In WebPost, the response of webrequest is null",
                                        DebugLog.IndentType.None);
                                }
                            }


                            // If the waiting thread cancelled the token while GetResponse was
                            // blocked, the body is not read and the code becomes "5", the same
                            // code as a timeout.
                            if (!token.IsCancellationRequested && response != null)
                            {
                                using (responseStream = response.GetResponseStream())
                                {
                                    if (DebugLog.IsDebug && responseStream == null)
                                    {
                                        if (DebugLog.IsDebug)
                                        {
                                            DebugLog.LogDebugMessage(
                                                 "[Info]In WebPost, the response's stream is null",
                                                 DebugLog.IndentType.None);
                                        }

                                    }
                                    using (StreamReader responseStreamReader = new StreamReader(responseStream))
                                    {
                                        if (DebugLog.IsDebug && responseStreamReader == null)
                                        {
                                            if (DebugLog.IsDebug)
                                            {
                                                DebugLog.LogDebugMessage(
                                                     "[Info]In WebPost, the streamreader is null",
                                                     DebugLog.IndentType.None);
                                            }

                                        }
                                        responseResult = responseStreamReader.ReadToEnd();
                                        // "0" means the body was read, even when it is empty.
                                        resultCode = "0";
                                        if (DebugLog.IsDebug && string.IsNullOrEmpty(responseResult))
                                        {
                                            if (DebugLog.IsDebug)
                                            {
                                                DebugLog.LogDebugMessage(
                                                     "[Info]In WebPost, the response of webrequest is empty",
                                                     DebugLog.IndentType.None);
                                            }

                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage(
                                        "Web request hangs, timeout.",
                                        DebugLog.IndentType.None);
                                }

                                resultCode = "5";
                            }


                        }
                        catch (WebException ex)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(
                                "[Exception]In WebPost " + ex.Status,
                                DebugLog.IndentType.None);
                            }
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(
                                "[Exception]In WebPost " + ex,
                                DebugLog.IndentType.None);
                            }

                            // The code is "W_" followed by the numeric WebExceptionStatus. For
                            // example, an HTTP error status (ProtocolError, 7) gives "W_7". A
                            // timeout becomes "5". Certificate errors recorded by the scope then
                            // override this: chain errors become "X_" plus the flags, policy
                            // errors "P_" plus the policy error, and two further scope error types
                            // map to "3" and "4".
                            resultCode = "W_" + ((int)ex.Status);
                            if (ex.Status == WebExceptionStatus.Timeout)
                            {
                                resultCode = "5";
                            }
                            if (scope.ErrorType == (int)OpErrorCode.SSLChainValidationFail)
                            {
                                resultCode = "X_" + scope.X509ChainStatusFlagsError;
                            }
                            else if (scope.ErrorType == (int)OpErrorCode.SSLPolicyValidationFail)
                            {
                                resultCode = "P_" + scope.PolicyError;
                            }
                            else if (scope.ErrorType == (int)OpErrorCode.IsNotHpServer)
                            {
                                resultCode = "3";
                            }
                            else if (scope.ErrorType == (int)OpErrorCode.ExceptionOccurInCertValidateCallback)
                            {
                                resultCode = "4";
                            }
                        }
                        catch (Exception ex)
                        {
                            ErrorList.Add(ex.Message);
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(
                                "[Exception]In WebPost " + ex.Message,
                                DebugLog.IndentType.None);
                            }

                            resultCode = "2"; ////Summary：error occurs while calling webapi
                        }
                        finally
                        {
                            // The request is aborted and the scope disposed on every path, so the
                            // connection and the validation hook are released before the task
                            // returns.
                            if (webRequest != null)
                            {
                                webRequest.Abort();
                            }
                            if (scope != null)
                            {
                                scope.Dispose();
                            }
                            // Whole seconds, rounded up, for this attempt only. For example, 1.2 s
                            // gives 2. A later attempt overwrites it.
                            timeCost = (int)Math.Ceiling((DateTime.Now - startTime).TotalSeconds);
                            if (responseStream != null)
                            {
                                responseStream.Close();
                            }
                            if (response != null)
                            {
                                response.Close();
                            }
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(
                                "[Info]WebPost finished.",
                                DebugLog.IndentType.None);
                            }
                        }
                        // The value stays empty on any exception or cancellation, so callers check
                        // resultCode to tell a failure from an empty body.
                        return responseResult;
                    }, token);

                try
                {
                    // A fixed 60-second wait, independent of the Timeout property. The cancel and
                    // abort below unblock a request that is still running.
                    if (!task.Wait(60000))
                    {
                        cts.Cancel();
                        cts.Dispose();
                        if (webRequest != null)
                        {
                            webRequest.Abort();
                        }
                        // A one-second pause before the next attempt.
                        Thread.Sleep(1000);

                    }
                    else
                    {
                        // The first attempt that completes ends the loop, whatever its resultCode.
                        result = task.Result;
                        break;
                    }
                }
                catch (AggregateException ex)
                {
                    // Returning true marks every inner exception as handled, so nothing is
                    // rethrown and the loop moves on to the next attempt. The log lines use the
                    // outer exception's message.
                    ex.Handle(x =>
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage(
                                "[Message]Exception when run web post task: " + ex.Message,
                                DebugLog.IndentType.None);
                        }
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage(
                                "[Message]" + ex.StackTrace,
                                DebugLog.IndentType.None);
                        }
                        return true;
                    });
                }
                retry++;
            }//while
            // After three timed-out attempts, result is empty and resultCode holds its last
            // assigned value, which may still be the caller's incoming value.
            timeCost1 = timeCost;
            resultCode1 = resultCode;
            return result;
        }

        /// <summary>
        /// The lowercase hex SHA-256 of the UTF-8 JSON, always 64 characters.
        /// </summary>
        private static string CreateRequestPayload(string jsonString)
        {
            return HexEncode(Hash(ToBytes(jsonString)));
        }

        /// <summary>
        /// Builds a canonical request from method, path, query, sorted headers, the signed-header
        /// list and the payload hash. It hashes that into a string to sign together with the
        /// timestamp and credential scope, then HMACs it with a date-scoped key. It returns the
        /// header text, or null on any exception; WebPost then adds a null Authorization value.
        /// </summary>
        private static string Sign(string hashedRequestPayload, string requestMethod, string apiName, string canonicalQueryString, string Host)
        {
            try
            {

                DateTime TimeNow = DateTime.UtcNow;
                string secretKey = "";
                string dateStamp = TimeNow.ToString("yyyyMMdd");
                string requestDt = TimeNow.ToString("yyyyMMddTHHmmss") + "Z";
                // The scope is the date stamp, region and service, ending in "aws4_request". The
                // same four parts are repeated in the Credential field below.
                string credentialScope = string.Format("{0}/{1}/{2}/aws4_request", dateStamp, RegionName, ServiceName);
                DataProtectTool tool = new DataProtectTool();
                string key = tool.DecryptString(ApiKeyRegName);
                if (string.IsNullOrEmpty(key))
                {
                    key = "YOUR_API_KEY";
                }
                // The sorted dictionary orders the names as content-length, content-type, host,
                // x-amz-date, x-api-key. ContentLength must already be set, because a null value
                // makes Trim throw and this method then returns null.
                var headers = new SortedDictionary<string, string> { 
                { "content-length", ContentLength }, 
                { "content-type", ContentType }, 
                { "host", Host }, 
                { "x-amz-date", requestDt },
                { "x-api-key", key }
            };

                // Each header becomes "name:value", with the value trimmed and lines joined by
                // newlines. The final "\n" ends the last header line.
                string canonicalHeaders = string.Join("\n", headers.Select(x => x.Key.ToLowerInvariant() + ":" + x.Value.Trim()).ToArray()) + "\n";

                // The extra "\n" after canonicalHeaders leaves an empty line between the header
                // block and the signed-header list.
                string canonicalRequest = requestMethod + "\n" + apiName + "\n" + canonicalQueryString + "\n" + canonicalHeaders + "\n" + SignedHeaders + "\n" + hashedRequestPayload;

                string stringToSign = Algorithm + "\n" + requestDt + "\n" + credentialScope + "\n" + HexEncode(Hash(ToBytes(canonicalRequest)));

                // The signing key is derived from secretKey and the date scope by
                // GetSignatureKey's four-step HMAC chain.
                byte[] signingKey = GetSignatureKey(secretKey, dateStamp, RegionName, ServiceName);

                string signature = HexEncode(HmacSha256(stringToSign, signingKey));
                // The result has the form "AWS4-HMAC-SHA256
                // Credential=.../<date>/us-west-2/apigateway/aws4_request, SignedHeaders=...,
                // Signature=<64 hex>".
                return string.Format("{0} Credential=/{1}/{2}/{3}/aws4_request, SignedHeaders={4}, Signature={5}", Algorithm, dateStamp, RegionName, ServiceName, SignedHeaders, signature);
            }
            catch (Exception ex)
            {
                ErrorList.Add(ex.Message);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(
                        "Exception in Sign method of WebPost in AWSUtil.cs: " + ex.Message,
                        DebugLog.IndentType.None);
                }
                return null;
            }
        }

        /// <summary>
        /// Each HMAC output becomes the key for the next step: "AWS4"+key signs the date, that
        /// result signs the region, then the service, then "aws4_request".
        /// </summary>
        private static byte[] GetSignatureKey(string key, string dateStamp, string regionName, string serviceName)
        {
            byte[] kDate = HmacSha256(dateStamp, ToBytes("AWS4" + key));
            byte[] kRegion = HmacSha256(regionName, kDate);
            byte[] kService = HmacSha256(serviceName, kRegion);
            return HmacSha256("aws4_request", kService);
        }

        private static byte[] ToBytes(string str)
        {
            // Encodes as UTF-8, so non-ASCII characters become multi-byte sequences before
            // hashing.
            return Encoding.UTF8.GetBytes(str.ToCharArray());
        }

        private static string HexEncode(byte[] bytes)
        {
            // BitConverter produces "AB-0F"; removing the dashes and lowercasing gives "ab0f".
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        private static byte[] Hash(byte[] bytes)
        {
            // Always returns 32 bytes.
            return SHA256.Create().ComputeHash(bytes);
        }

        /// <summary>
        /// The message comes first and the key second, the reverse of the usual HMAC argument
        /// order; GetSignatureKey relies on this order.
        /// </summary>
        private static byte[] HmacSha256(string data, byte[] key)
        {
            return new HMACSHA256(key).ComputeHash(ToBytes(data));
        }

        private static string CreateMD5(string input)
        {
            // Use input string to calculate MD5 hash
            using (MD5 md5 = MD5.Create())
            {
                // ASCII encoding turns every non-ASCII character into "?", so inputs that differ
                // only in such characters produce the same cache id.
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // "X2" gives uppercase hex, unlike HexEncode's lowercase output. The 16 MD5
                    // bytes become 32 characters.
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }
    }
}
