using System.IO;

namespace IXVEVO.SupportFramework.Common.Security
{
    public static class FileNameValidator
    {
        /// <summary>
        /// A program may be run when its path is well formed and the file is a Windows executable
        /// (it starts with "MZ").
        /// </summary>
        public static bool IsValidFileFormat(string path)
        {
            if (string.IsNullOrEmpty(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !File.Exists(path))
            {
                return false;
            }
            using (FileStream file = File.OpenRead(path))
            {
                return file.ReadByte() == 'M' && file.ReadByte() == 'Z';
            }
        }
    }
}
