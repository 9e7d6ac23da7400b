using System.Linq;

namespace IXVEVO.SupportFramework.Common.Security
{
    public static class FieldValidator
    {
        private static readonly char[] ShellCharacters = { '&', '|', ';', '<', '>', '`', '$', '\r', '\n' };

        /// <summary>
        /// Command-line arguments are valid when they hold no character that chains or redirects
        /// commands; empty arguments are valid.
        /// </summary>
        public static bool IsValidCommandLineArgs(string args)
        {
            return args == null || !args.Any(c => ShellCharacters.Contains(c) || char.IsControl(c));
        }
    }
}
