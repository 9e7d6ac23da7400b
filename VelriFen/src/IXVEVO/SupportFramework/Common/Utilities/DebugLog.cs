using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    /// <summary>
    /// The process-wide debug log: timestamped, indented lines written to %TEMP%\&lt;appName&gt;.log
    /// as they come (Flush writes what a failed write left behind). Debug logging is on when the
    /// environment variable IXVEVO_DEBUG is "1" at Init time.
    /// </summary>
    public static class DebugLog
    {
        public enum IndentType
        {
            None,
            Normal,
            Indent,
            Outdent
        }

        private static readonly object _lock = new object();
        private static readonly StringBuilder _buffer = new StringBuilder();
        private static string _logFile;
        private static int _indent;
        private static bool _initialized;

        public static bool IsDebug
        {
            get
            {
                if (!_initialized)
                {
                    Init(Process.GetCurrentProcess().ProcessName, false);
                }
                return _isDebug;
            }
        }
        private static bool _isDebug;

        public static void Init(string appName, bool isService, bool append = false)
        {
            lock (_lock)
            {
                _isDebug = Environment.GetEnvironmentVariable("IXVEVO_DEBUG") == "1";
                _logFile = Path.Combine(Path.GetTempPath(), appName + ".log");
                if (!_initialized)
                {
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => Flush(true);
                }
                _initialized = true;
            }
        }

        public static void LogDebugMessage(string message, IndentType indentType = IndentType.None)
        {
            if (!IsDebug)
            {
                return;
            }

            lock (_lock)
            {
                if (indentType == IndentType.Outdent && _indent > 0)
                {
                    _indent--;
                }
                _buffer.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(' ')
                       .Append(new string(' ', _indent * 2)).AppendLine(message);
                if (indentType == IndentType.Indent)
                {
                    _indent++;
                }
            }
            Flush();
        }

        public static void Flush(bool close = false)
        {
            lock (_lock)
            {
                if (_buffer.Length == 0 || _logFile == null)
                {
                    return;
                }
                try
                {
                    File.AppendAllText(_logFile, _buffer.ToString());
                    _buffer.Clear();
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
