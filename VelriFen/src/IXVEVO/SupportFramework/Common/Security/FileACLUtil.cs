using System;
using System.IO;
using System.Security.AccessControl;
using IXVEVO.SupportFramework.Common.Utilities;

namespace IXVEVO.SupportFramework.Common.Security
{
    public static class FileACLUtil
    {
        /// <summary>
        /// Drops the file's explicit access rules so that it keeps only those it inherits. A host
        /// without NTFS access lists (Mono) leaves the file as it is.
        /// </summary>
        public static void RemoveFileSecurity(string path)
        {
            try
            {
                FileSecurity security = File.GetAccessControl(path);
                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, false, typeof(System.Security.Principal.SecurityIdentifier)))
                {
                    security.RemoveAccessRuleSpecific(rule);
                }
                security.SetAccessRuleProtection(false, false);
                File.SetAccessControl(path, security);
            }
            catch (Exception e) when (e is PlatformNotSupportedException || e is NotImplementedException)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("RemoveFileSecurity: " + e.Message);
            }
        }
    }
}
