/*
 * Expands a placeholder code such as <WINDIR> into a Windows folder path read from the
 * environment. GetPath normalises the code and picks a case, and the helpers read special folders,
 * taking the 32-bit variant when asked. Unknown codes yield an empty string.
 */
using System;
using System.IO;
using System.Globalization;
using System.Xml.XPath;
using Microsoft.Win32;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SUDFClient.Report;

namespace IXVEVO.SUDFClient.Detector
{
    internal class PathCreator
    {
        /// <summary>
        /// Matching ignores case because the code is upper-cased with a fixed culture, so
        /// &lt;windir&gt; and &lt;WinDir&gt; both give the Windows folder; a null code throws at
        /// ToUpper.
        /// </summary>
        internal static string GetPath(string code)
        {
            string result = string.Empty;
            code = code.ToUpper(new CultureInfo("en-US"));
            switch (code)
            {
                case "<COMMONFILESDIR>":
                    result = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                    break;

                case "<COMMONFILESDIRX86>":
                    // Unlike <COMMONFILESDIR>, this is built from SharedCommon.ProgramFilesPath
                    // plus "Common Files" rather than read from a special folder.
                    result = Path.Combine(SharedCommon.ProgramFilesPath, "Common Files");
                    break;

                case "<DRIVERS>":
                    result = Path.Combine(GetSystemPath(false), "drivers");
                    break;

                case "<DRIVERSX86>":
                    result = Path.Combine(GetSystemPath(true), "drivers");
                    break;

                case "<FONTDIR>":
                    result = Path.Combine(WindowsPath,"Fonts");
                    break;

                case "<PROGRAMFILES>":
                    result = GetProgramfilesPath(false);
                    break;

                // Gives the same result as <PROGRAMFILES>; both spellings are accepted.
                case "<PROGRAMFILESDIR>":
                    result = GetProgramfilesPath(false);
                    break;

                case "<PROGRAMFILESDIRX86>":
                   result = GetProgramfilesPath(true);
                    break;

                case "<WINDIR>":
                    //Stupid hack. Wish Environment.SpecialFolder had a respective enum for the Windows folder.
                    result = WindowsPath;
                    break;

                case "<WINSYSDIR>":
                    result = GetSystemPath(false);
                    break;

                case "<WINSYSDIRX86>":
                    result = GetSystemPath(true);
                    break;

                // All three disk codes return the root of the System folder, e.g.
                // C:\Windows\System32 gives C:\, with no x86 distinction.
                case "<WINDISK>":
                    result = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                    break;

                case "<WINSYSDISK>":
                    result = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                    break;

                case "<WINSYSDISKX86>":
                    result = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                    break;
            }

            return result;
        }

        /// <summary>
        /// The parent of the System folder, e.g. C:\Windows\System32 gives C:\Windows.
        /// </summary>
        private static string WindowsPath
        {
            get
            {
                return Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.System)).FullName;
            }
        }


        private static string GetSystemPath(bool isX86)
        {
            string result;
            if (isX86)
            {
                result = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
            }
            else
            {
                result = Environment.GetFolderPath(Environment.SpecialFolder.System);
            }
            return result;
        }
        /// <summary>
        /// Reads ProgramFiles first and replaces it with ProgramFilesX86 only when isX86 is true.
        /// </summary>
        private static string GetProgramfilesPath(bool isX86)
        {
            string result = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (isX86)
            {
                result = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            }
            return result;
        }
    }
}
