namespace RENROTOR.Utils
{
    /// <summary>
    /// Entity class to store Locale mapping search result.
    /// </summary>
    public class DeviceServiceMappedLocale
    {
        /// <summary>
        /// Both parts may be null or empty when a search finds no mapping; callers check before
        /// use.
        /// </summary>
        public string LanguageCode { get; set; }
        public string CountryCode { get; set; }
    }
}
