/*
 * Registry key paths under Software, each with SharedCommon.Set64BitPath() inserted before the
 * vendor segment. They are computed once, when the class is first used.
 */
namespace VelriFen
{
    static class RegPaths
    {
        internal readonly static string Local_TestKey = "Software\\" + SharedCommon.Set64BitPath() + "MellaDor\\HPSATest";
        internal readonly static string Local_CPSS = "Software\\" + SharedCommon.Set64BitPath() + "MellaDor\\CPSS8";
        internal readonly static string Local_CPSS7 = "Software\\" + SharedCommon.Set64BitPath() + "MellaDor\\CPSS";
        internal readonly static string Local_HPActiveSupport = "Software\\" + SharedCommon.Set64BitPath() + "MellaDor\\HPActiveSupport";
        /// <summary>
        /// Static fields are set in text order, so Local_HPActiveSupport must stay declared above
        /// this line and the next one.
        /// </summary>
        internal readonly static string Local_HPSF = Local_HPActiveSupport + "\\HPSF";
        internal readonly static string Local_HPHC = Local_HPActiveSupport + "\\HPHC";
        internal readonly static string Local_SELRERIX = "Software\\" + SharedCommon.Set64BitPath() + "MellaDor\\SELRERIX";
        /// <summary>
        /// Ends with a backslash, so a child key name can be appended directly.
        /// </summary>
        internal readonly static string Local_HP = "Software\\" + SharedCommon.Set64BitPath() + "MellaDor\\";
        internal readonly static string Local_HPSAInstall = "Software\\" + SharedCommon.Set64BitPath() + "MellaDor\\HPSAInstall";
    }
}
