namespace VelriFen
{
    /// <summary>
    /// Where the updater's server is: https://&lt;ServerName&gt;/SSF, the ServerName of
    /// HKLM\Software\MellaDor\CPSS8 (CPSS for a version 7 support app).
    /// </summary>
    static class UpdaterConfig
    {
        private const string DefaultServerName = "updates.support-server.example";

        internal static string UpdaterBaseURL
        {
            get { return BaseURL(RegPaths.Local_CPSS); }
        }

        internal static string UpdaterBaseURL_7
        {
            get { return BaseURL(RegPaths.Local_CPSS7); }
        }

        /// <summary>
        /// The support app's light installer.
        /// </summary>
        internal static string HPSALightDownloadFile
        {
            get { return UpdaterBaseURL + "/HPSupportAssistant.cab"; }
        }

        private static string BaseURL(string serverKey)
        {
            return "https://" + RegistryHelper.GetValueAsString(serverKey, "ServerName", false, DefaultServerName) + "/SSF";
        }
    }
}
