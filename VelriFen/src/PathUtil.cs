/*
 * Works out and prepares the updater's temp folder. GetTempPath turns any input into a folder path
 * ending in UpdaterTemp plus a backslash. GetUpdaterTempPath empties and recreates that folder the
 * first time it is asked for in this process, and after that only makes sure it exists.
 * DeleteTempFolder removes it. Every file system error is swallowed, so callers always get a path
 * back even when the folder could not be made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace VelriFen
{
    static class PathUtil
    {
        internal static readonly string TempFolderName = @"UpdaterTemp";

        /// <summary>
        /// Resolved paths already handed out in this process; a path in this list is never wiped
        /// again, so later callers keep files that earlier callers wrote there.
        /// </summary>
        private static List<string> tempPaths = new List<string>();

        /// <summary>
        /// Method to return full path to updater temp folder
        /// Create a new temp path if input is null,
        /// Delete the old path and create the new one if input path is new
        /// else return the old path
        /// </summary>
        internal static string GetUpdaterTempPath(string currentPath = "")
        {
            // Resolves to the same normalized form as DeleteTempFolder, so the entries in
            // tempPaths and the folder on disk match.
            string updaterTempPath = GetTempPath(currentPath);

            bool initedTemp = false;
            // Only the first request for a given folder in this process sets initedTemp, which is
            // what triggers the wipe below.
            if (!tempPaths.Contains(updaterTempPath))
            {
                tempPaths.Add(updaterTempPath);
                initedTemp = true;
            }

            try
            {
                if (initedTemp)
                {
                    //delete old session temp
                    if (Directory.Exists(updaterTempPath))
                        Directory.Delete(updaterTempPath, true);
                }

                // Runs after the optional delete, so a wiped or missing folder is created again
                // before the path is returned.
                if (!Directory.Exists(updaterTempPath))
                    Directory.CreateDirectory(updaterTempPath);
            }
            catch (Exception)
            {
            }

            return updaterTempPath;
        }

        /// <summary>
        /// Resolves the path the same way as GetUpdaterTempPath but does not touch tempPaths. A
        /// later GetUpdaterTempPath call for the same folder therefore recreates it without wiping
        /// it.
        /// </summary>
        internal static void DeleteTempFolder(string currentPath = "")
        {
            string updaterTempPath = GetTempPath(currentPath);
            try
            {
                if (Directory.Exists(updaterTempPath))
                    Directory.Delete(updaterTempPath, true);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Empty or null input gives UpdaterPath\UpdaterTemp\. A path already ending in
        /// UpdaterTemp, with or without a trailing backslash, is kept as it is. Any other input
        /// gets UpdaterTemp appended: "C:\x" becomes "C:\x\UpdaterTemp\".
        /// </summary>
        private static string GetTempPath(string currentPath)
        {
            string path;
            if (string.IsNullOrEmpty(currentPath))
            {
                path = Path.Combine(SharedCommon.UpdaterPath, TempFolderName);
            }
            else if (currentPath.EndsWith(TempFolderName) || currentPath.EndsWith(TempFolderName + @"\"))
            {
                path = currentPath;
            }
            else
            {
                path = Path.Combine(currentPath, TempFolderName);
            }

            // The trailing backslash makes "...\UpdaterTemp" and "...\UpdaterTemp\" the same
            // string, so both count as one entry in tempPaths.
            if (!path.EndsWith(@"\"))
            {
                path += @"\";
            }

            return path;
        }
    }
}
