using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using IXVEVO.SupportFramework.Common.Security;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    /// <summary>
    /// Files the clients download and keep: JSON data, signed cabinets and the files in them.
    /// </summary>
    public static class FileHelper
    {
        public static bool SaveFile(string content, string directory, string fileName)
        {
            try
            {
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, fileName), content, Encoding.UTF8);
                return true;
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("SaveFile: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The file's JSON as T, or null with result NotExist or LoadFailed.
        /// </summary>
        public static T LoadJsonFile<T>(string path, ref FileLoadResult result) where T : class
        {
            if (!File.Exists(path))
            {
                result = FileLoadResult.NotExist;
                return null;
            }
            try
            {
                T data = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<T>(File.ReadAllText(path));
                result = data == null ? FileLoadResult.LoadFailed : FileLoadResult.Successful;
                return data;
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("LoadJsonFile: " + e.Message);
                result = FileLoadResult.LoadFailed;
                return null;
            }
        }

        /// <summary>
        /// The path itself when no file stands there, else the first free "name (n).ext".
        /// </summary>
        public static string GetDownloadFileName(string path)
        {
            string candidate = path;
            for (int n = 1; File.Exists(candidate); n++)
            {
                candidate = Path.Combine(Path.GetDirectoryName(path), string.Format("{0} ({1}){2}", Path.GetFileNameWithoutExtension(path), n, Path.GetExtension(path)));
            }
            return candidate;
        }

        /// <summary>
        /// Extracts every file of the cabinet into the directory, with the system's extractor
        /// (expand.exe on Windows, cabextract elsewhere).
        /// </summary>
        public static bool Uncompress(string cabinet, string directory, out FileLoadResult result)
        {
            result = FileLoadResult.ExtractFailed;
            if (!File.Exists(cabinet))
            {
                result = FileLoadResult.NotExist;
                return false;
            }
            try
            {
                Directory.CreateDirectory(directory);
                bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
                if (!windows)
                {
                    cabinet = cabinet.Replace('\\', '/');
                    directory = directory.Replace('\\', '/');
                }
                if (ProcessHelper.RunTool(windows ? "expand.exe" : "cabextract",
                    windows ? string.Format("\"{0}\" -F:* \"{1}\"", cabinet, directory) : string.Format("-q -d \"{0}\" \"{1}\"", directory, cabinet)) == 0)
                {
                    result = FileLoadResult.Successful;
                    return true;
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Uncompress: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// True when the file carries a valid signature of the vendor.
        /// </summary>
        public static bool VerifySignature(string path)
        {
            return File.Exists(path) && WinTrust.VerifyHPSignature(path);
        }

        /// <summary>
        /// True for a file that exists and is not empty.
        /// </summary>
        public static bool IsValidFile(string path)
        {
            return File.Exists(path) && new FileInfo(path).Length > 0;
        }
    }
}
