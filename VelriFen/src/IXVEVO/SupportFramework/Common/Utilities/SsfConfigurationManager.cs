using System.Collections.Specialized;
using System.Configuration;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    /// <summary>
    /// The settings of the running program (its .config file's appSettings).
    /// </summary>
    public static class SsfConfigurationManager
    {
        public static NameValueCollection AppSettings
        {
            get { return ConfigurationManager.AppSettings; }
        }
    }
}
