/*
 * Sets the process-wide ServicePointManager protocols to TLS 1.0, 1.1 and 1.2 only once. A failed
 * attempt leaves _alreadySet false, so the next call tries again.
 */
using System.Net;

namespace IXVEVO.SupportFramework.Common
{
    public static class SslProtocolUtil
    {
        private static bool _alreadySet = false;

        /**
         * for Windows 7 or later
         */
        public static void SetSecurityProtocol()
        {
            if (_alreadySet)
            {
                return;
            }
            
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                _alreadySet = true;
            }
            catch
            {
                _alreadySet = false;
            }
        }
    }
}
