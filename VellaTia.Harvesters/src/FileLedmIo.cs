/*
 * Reads text files by path relative to a local directory or a UNC share. A missing or
 * access-denied file gives null rather than an exception.
 */
namespace VellaTia.Harvesters
{
    using System;
    using System.IO;

    public class FileLedmIo : ILedmIo, IDisposable
    {
        private string LedmFileDir { get; set; }

        /// <summary>
        /// Without a share, one leading slash is dropped, so /ledm becomes the relative path ledm.
        /// With share host, the directory becomes \\host/ledm.
        /// </summary>
        public FileLedmIo(string ledmDir, string uncShare = null)
        {
            if (string.IsNullOrEmpty(uncShare))
            {
                this.LedmFileDir = ledmDir.StartsWith("/") ? ledmDir.Substring(1) : ledmDir;
            }
            else
            {
                this.LedmFileDir = @"\\" + uncShare + ledmDir;
            }
        }

        public bool VerifyAddress()
        {
            return Directory.Exists(this.LedmFileDir);
        }

        public string GetLedmData(string ledmFilePath)
        {
            // Leading separators are trimmed because Path.Combine returns a rooted second path on
            // its own and would ignore the directory.
            string filename = Path.Combine(this.LedmFileDir, ledmFilePath.TrimStart('/', '\\'));
            if (!File.Exists(filename))
            {
                return null;
            }

            try
            {
                return File.ReadAllText(filename);
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        public void Dispose()
        {
        }
    }
}
