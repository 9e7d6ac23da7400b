/*
 * Turns the single launch argument, a custom-protocol URL whose text after the prefix is a list of
 * name=value pairs joined by '&', into static properties that the rest of the program reads once
 * ParseCommandLine has run. ParseCommandLine resets only UpdatesScan, so every other property
 * keeps what an earlier call or its default left. It returns true for a URL that supplies all five
 * required fields, or for the exact switches /Register and /Unregister, and false otherwise.
 * HideToken masks the token value in each debug line that shows raw input.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using IXVEVO.SupportFramework.Common.Utilities;

namespace RENROTOR
{
    internal class CommandLineParser
    {
        public static string SessionId { get; set; }
        public static string LC { get; set; }
        public static string CC { get; set; }
        public static string Source { get; set; }
        public static string Context { get; set; }
        public static int Timeout { get; set; }
        public static bool Refresh { get; set; }
        public static UpdatesScanOptions UpdatesScan { get; set; }
        public static string Pn { get; set; }
        public static string Sn { get; set; }
        public static string CustID { get; set; }
        public static string Token { get; set; }
        public static bool Register { get; set; }
        public static bool Unregister { get; set; }
        public static bool ProtocolIsOld { get; set; }
        public static string AllArgs = string.Empty;
        public static string AppProtocolPrefix = "HPWebProductsDetection3";
        /// <summary>
        /// Both prefixes are compared against lower-cased input, so the scheme match ignores case.
        /// Both are 26 characters long, which lets the one header length below serve either prefix.
        /// </summary>
        private static string launcherprotocol = AppProtocolPrefix.ToLower() + "://";
        private static string old_launcherprotocol = "hpwebproductsdetection2://";
        /// <summary>
        /// Integer codes for the updatesscan parameter. ParseCommandLine stores OptionMissing
        /// before parsing, so it stays when the parameter is absent or not a number.
        /// </summary>
        public enum UpdatesScanOptions
        {
            OptionMissing = -1,
            ProductsOnly = 0,
            ProductsAndUpdates = 1,
            UpdatesOnly = 2,
            FullHealthScan = 3
        }

        /// <summary>
        /// Masks everything after "token=" up to the next '&amp;' or whitespace, in any letter
        /// case, e.g. "lc=en&amp;Token=abc&amp;cc=us" becomes "lc=en&amp;Token=***&amp;cc=us"; null
        /// or empty text is returned unchanged.
        /// </summary>
        private static string HideToken(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            return Regex.Replace(text, "(token=)[^&\\s]*", "$1***", RegexOptions.IgnoreCase);
        }

        public static bool ParseCommandLine(string[] args)
        {
            UpdatesScan = UpdatesScanOptions.OptionMissing;
            char[] charSeparators = new char[] { '&' };
            char[] charSeparators2 = new char[] { '=' };

            string token = string.Empty;
            string val = string.Empty;
            string reqid = string.Empty;
            string requri = string.Empty;
            string cmdargs = string.Empty;
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("args.length=" + args.Length + "\r\nargs: " + HideToken(string.Join(" ", args)), DebugLog.IndentType.None);

            // Environment.GetCommandLineArgs puts the executable path in args[0], so with two
            // entries the URL or switch is args[1]. With one entry args[0] itself is tested; any
            // other count, or an empty chosen entry, returns false.
            if (args.Length == 1 && !string.IsNullOrEmpty(args[0])
                || args.Length == 2 && !string.IsNullOrEmpty(args[1]))
            {
                cmdargs = args.Length == 2 ? args[1] : args[0];

                cmdargs = cmdargs.Trim();
                // A trailing "/" is dropped, e.g. "...&lc=en/" becomes "...&lc=en". A blank
                // argument is empty here and stays so.
                if (cmdargs.EndsWith("/"))
                    cmdargs = cmdargs.Substring(0, (cmdargs.Length - 1));

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("InputParameters = " + HideToken(cmdargs), DebugLog.IndentType.None);

                // Only the prefix test uses this lower-cased copy; requri is cut from the original
                // cmdargs, so values keep their case.
                string fullcmdargs = cmdargs.ToLower();
                if (fullcmdargs.StartsWith(launcherprotocol) || fullcmdargs.StartsWith(old_launcherprotocol))
                {
                    if (fullcmdargs.Contains(old_launcherprotocol))
                    {
                        ProtocolIsOld = true;
                    }
                    int alllen = fullcmdargs.Length;
                    int hdrlen = launcherprotocol.Length;
                    if (alllen > hdrlen)
                    {
                        requri = cmdargs.Substring(hdrlen, (alllen - hdrlen));
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Input = " + HideToken(requri), DebugLog.IndentType.None);
                    }

                    string[] argPairs = requri.Split(charSeparators);
                    foreach (string pair in argPairs)
                    {
                        // A limit of two keeps any later '=' in the value, so "a=b=c" gives name
                        // "a" and value "b=c"; a pair without '=' gets an empty value. Values are
                        // stored as written, with no unescaping, and a repeated name keeps its
                        // last value.
                        string[] nameVal = pair.Split(charSeparators2, 2);
                        int numFields = nameVal.Length;
                        reqid = nameVal[0];
                        val = numFields > 1 ? nameVal[1] : string.Empty;
                        switch (reqid.ToLower())
                        {
                            case "sessionid": SessionId = val; break;
                            case "lc": LC = val; break;
                            case "cc": CC = val; break;
                            case "source": Source = val; break;
                            case "context": Context = val; break;
                            // Conversion failures are swallowed and leave the property as it was,
                            // so Timeout keeps its prior value (0 by default) for "abc" or an
                            // empty value.
                            case "timeout": 
                                try
                                {
                                    Timeout = Convert.ToInt32(val);
                                }
                                catch
                                {
                                }
                                break;
                            // Convert.ToBoolean accepts only "true" or "false" in any case; "1"
                            // throws, and Refresh is left unchanged.
                            case "refresh": 
                                try
                                {
                                    Refresh = Convert.ToBoolean(val);
                                }
                                catch
                                {
                                }
                                break;
                            case "updatesscan": 
                                try
                                {
                                    // Any integer is cast, including ones outside the listed
                                    // options, since an enum cast does no range check.
                                    UpdatesScan = (UpdatesScanOptions)Convert.ToInt32(val);
                                }
                                catch
                                {
                                }
                                break;
                            case "pn": Pn = val; break;
                            case "sn": Sn = val; break;
                            case "custid": CustID = val; break;
                            case "token": Token = val; break;
                            default: 
                                if(DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Unsupported parameter: " + reqid, DebugLog.IndentType.None);
                                break;
                        }
                    }

                    // Pairs may arrive in any order; success needs non-empty SessionId, Source,
                    // Context, CC and LC, and the other fields are optional.
                    if (!string.IsNullOrEmpty(SessionId) && !string.IsNullOrEmpty(Source) &&
                        !string.IsNullOrEmpty(Context) && !string.IsNullOrEmpty(CC) && !string.IsNullOrEmpty(LC))
                        return true;

                }
                else if (args.Length > 1 && args[1] == "/Register")
                {
                    // The switches are matched case-sensitively and only in args[1], and they set
                    // their flag without reading any pairs.
                    Register = true;
                    return true;
                }
                else if (args.Length > 1 && args[1] == "/Unregister")
                {
                    Unregister = true;
                    return true;
                }

            }
            return false;
        }

    }
}
