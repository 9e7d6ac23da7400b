using System;
using System.Globalization;
using System.Xml;

namespace VelriFen
{
    /// <summary>
    /// The throttling of a server resource: its optional ThrottleDate (yyyy-MM-dd) holds it back
    /// until that day; once the date has passed (expired), or without one, it is released.
    /// </summary>
    static class XMLUtil
    {
        internal static bool ThrottleDwnload(XmlNode resourceNode)
        {
            return IsReleased(resourceNode);
        }

        /// <summary>
        /// A server change takes effect once its throttling has expired.
        /// </summary>
        internal static bool ThrottleServerChange(XmlNode serverChangeNode)
        {
            return IsReleased(serverChangeNode);
        }

        private static bool IsReleased(XmlNode node)
        {
            XmlNode date = node == null ? null : node.SelectSingleNode("ThrottleDate");
            DateTime release;
            if (date == null || !DateTime.TryParseExact(date.InnerText.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out release))
            {
                return true;
            }
            return DateTime.Now.Date >= release;
        }
    }
}
