/*
 * Loads a throttle config from the server. When its ServerChange resource passes the throttle
 * test, it writes ServerName and ServerNameUI registry values and sets a report flag.
 * UpgradeUtils.IsHPSA7 picks both the server base URL and the registry key used.
 */
using System;
using System.Xml;
using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen.FenraNix {
    internal class ThrottleConfig : UpdateBase {
        public ThrottleConfig() {
            _serverConfigFile = "ThrottleConfig.xml";
            if (UpgradeUtils.IsHPSA7)
                ServerLocation = UpdaterConfig.UpdaterBaseURL_7;
            else
                ServerLocation = UpdaterConfig.UpdaterBaseURL;
        }

        /// <summary>
        /// A null stream, a missing ServerChange resource or any exception all give false.
        /// </summary>
        public bool ChangeServerNameIfNeeded() {
            var stream = LoadServerConfigFile();

            if(stream == null) return false;

            try {
                var serverXmlDoc = new XmlDocument();
                serverXmlDoc.Load(stream);
                // Takes the first Resource whose Name child text is ServerChange.
                var throttleServerNode = serverXmlDoc.DocumentElement.SelectSingleNode("Resource[Name='ServerChange']");

                if(throttleServerNode == null) return false;

                if(XMLUtil.ThrottleServerChange(throttleServerNode)) {
                    // Creates the parent subkey first, then writes the same host to both values.
                    string key = UpgradeUtils.IsHPSA7 ? RegPaths.Local_CPSS7 : RegPaths.Local_CPSS;
                    RegistryHelper.CreateKeyIfNotExist(RegPaths.Local_HP, UpgradeUtils.IsHPSA7 ? "CPSS" : "CPSS8");
                    RegistryHelper.SetValue(key, "ServerName", "updates.support-server.example", false);
                    RegistryHelper.SetValue(key, "ServerNameUI", "updates.support-server.example", false);
                    Report.Akamai = "1";
                }
            }
            catch(Exception e) {
                if(DebugLog.IsDebug) DebugLog.LogDebugMessage("ChangeServerNameIfNeeded: exception: " + e.ToString());
                return false;
            }
            return false;
        }
    }
}
