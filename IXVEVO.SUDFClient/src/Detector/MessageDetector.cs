/*
 * Runs a message's detection program from the SUDF directory and turns its exit code into a
 * DetectionResult. ValidateSUDFMessageAsync builds the program path and argument string and checks
 * both. It then starts the process without a window and blocks for up to 50 seconds, after which
 * GetResult maps the exit code. Both methods append to the same per-call log buffer and read the
 * current message, so GetResult runs only inside a ValidateSUDFMessageAsync call, and one instance
 * should not validate two messages at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Management;
using System.Text;
using System.Security;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Common.Security;

namespace IXVEVO.SUDFClient.Detector
{
    internal class MessageDetector
    {
        #region internal arguments
        /// <summary>
        /// The message being validated; each call sets it so GetResult can put the message title in
        /// the log.
        /// </summary>
        SUDFMessage _message = null; 
        /// <summary>
        /// Debug log buffer, replaced at the start of each validation and written out by whichever
        /// path ends the call.
        /// </summary>
        StringBuilder _logString = null;
        #endregion
        #region public events

        internal event EventHandler<MessageDetectionCompletedEventArgs> DetectionCompleted;

        #endregion

        #region Constructors
        internal MessageDetector()
        {
        }
        #endregion
        /// <summary>
        /// Runs the message's detection exe and returns its result.
        /// </summary>
        internal DetectionResult ValidateSUDFMessageAsync(SUDFMessage message)
        {
            // Only a started process changes this value; a rejected path or argument string, or
            // any caught exception, leaves it Failed.
            DetectionResult result = DetectionResult.Failed;
            _logString = new StringBuilder();
            try
            {
                if (DebugLog.IsDebug)
                {
                    _logString.AppendLine(@"///////////////////////////////////////////////////////////////");
                }

                this._message = message;

                if (DebugLog.IsDebug)
                {
                    _logString.AppendDebuglogFormatString("[Message]Start detect: " + message.Title);
                }

                // DetectExe is meant to be relative to the SUDF directory, but a rooted or '..'
                // value could resolve outside it, which the containment check below rejects.
                string exeFullPath = Path.Combine(SharedCommon.SUDFDirectory, message.DetectExe);
                // The argument string is DetectParam followed by fixed tokens and the message
                // Guid, joined by single spaces; an empty DetectParam leaves a leading space.
                string exeArgument = string.Concat(message.DetectParam, " omHPSFCommon00 ", message.Guid, " A2Output0.xml omHPSFCommon0000.ini");

                // The process starts only if the argument string passes the command-line check and
                // the resolved exe lies under the SUDF directory; otherwise the result stays
                // Failed and the log is written at once.
                if (FieldValidator.IsValidCommandLineArgs(exeArgument) && IsInsideDirectory(SharedCommon.SUDFDirectory, exeFullPath))
                {
                    if (DebugLog.IsDebug)
                    {
                        _logString.AppendDebuglogFormatString("[Message]Detection exe :" + exeFullPath);
                    }

                    if (DebugLog.IsDebug)
                    {
                        _logString.AppendDebuglogFormatString("[Message]Detection exe param:" + exeArgument);
                    }

                    ProcessStartInfo psInfo = new ProcessStartInfo(exeFullPath, exeArgument);
                    //make exe run in background
                    psInfo.CreateNoWindow = true;
                    // UseShellExecute must be false for CreateNoWindow to take effect and for the
                    // file to be launched directly by its path.
                    psInfo.UseShellExecute = false;
                   
                    using (Process ps = new Process())
                    {
                        ps.StartInfo = psInfo;

                        if (DebugLog.IsDebug)
                        {
                            _logString.AppendDebuglogFormatString("[Message]" + _message.Title + " Start process.");
                        }

                        //run process
                        ps.Start();

                        // WaitForExit takes milliseconds, so the program gets 50 seconds; on
                        // timeout the result is Timeout and this code does not stop the process.
                        if (!ps.WaitForExit(50000))
                        {
                            result = DetectionResult.Timeout;
                        }
                        else
                        {
                           // ExitCode can only be read after a normal exit; GetResult maps it and
                           // flushes the log.
                           result = GetResult(ps);
                        }
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                    {
                        _logString.AppendDebuglogFormatString("[Message]Detection exe doesn't exist or is not valid. ");
                    }

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(_logString.ToString());
                    }
                }
            }
            catch (Win32Exception ex)
            {
                // All three handlers add the exception text to the session error list under the
                // same M_17 prefix.
                Session.Instance.Error.Add(string.Format("M_17:{0}", ex.Message));
            }
            catch (NullReferenceException ex)
            {
                Session.Instance.Error.Add(string.Format("M_17:{0}", ex.Message));
            }
            catch (Exception ex)
            {
                // Win32Exception and NullReferenceException are recorded in the session's errors
                // too, but not logged.
                Session.Instance.Error.Add(string.Format("M_17:{0}", ex.Message));

                if (DebugLog.IsDebug)
                {
                    _logString.AppendDebuglogFormatString("[Message] exception in ValidateSUDFMessageAsync: " + ex.ToString());
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(_logString.ToString());
                }
            }
            return result;
        }


        /// <summary>
        /// Resolves both paths to full form and checks a case-insensitive prefix. The trailing
        /// separator stops a sibling folder from matching: base C:\SUDF becomes C:\SUDF\, so
        /// C:\SUDFX\a.exe fails while C:\SUDF\bin\a.exe passes. A null or empty base falls back to
        /// the current directory.
        /// </summary>
        private static bool IsInsideDirectory(string baseDirectory, string path)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps exit code 1 to Success, 0 to Failed and any other code to Exception; a null process
        /// or an exception while reading gives Failed. The finally block writes the whole buffered
        /// log for the call, trimmed of trailing whitespace.
        /// </summary>
        private DetectionResult GetResult(Process process)
        {
            DetectionResult result = DetectionResult.Failed;
            try
            {
                if (DebugLog.IsDebug)
                {
                    _logString.AppendDebuglogFormatString("[Message]Process end: " + _message.Title);
                }

                if (process != null)
                {
                    // The code is compared as text, so for example -1 or 2 fall to the Exception
                    // branch.
                    string exitCode = process.ExitCode.ToString();
                    if (DebugLog.IsDebug)
                    {
                        _logString.AppendDebuglogFormatString("[Message]" + _message.Title + " Process exit code: " + exitCode);
                    }

                    //pass detection
                    if (string.Compare(exitCode, "1") == 0)
                    {

                        result = DetectionResult.Success;
                    }
                    //fail detection
                    else if (string.Compare(exitCode, "0") == 0)
                    {
                        result = DetectionResult.Failed;
                    }
                    else
                    {
                        result = DetectionResult.Exception;
                    }


                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    _logString.AppendDebuglogFormatString("[Message] exception in Ps_Exited" + ex.ToString());
                }
            }
            finally
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(_logString.ToString().TrimEnd());
                }
            }
            return result;
        }
    }
}
