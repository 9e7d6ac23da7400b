/*
 * Reads the localized title, description and version text of an upgrade offer from
 * HPSA_Upgrade.xml under CommonApplicationData, and exposes them through read-only properties.
 * Parsing happens once, in the constructor. A missing file or element, or a parse error, leaves
 * the affected properties null.
 */
using System;
using System.Xml;
using System.IO;

namespace VelriFen
{
    class UpgradeXMLParser
    {
        private string _newHPSATitleInXML;
        private string _newHPSAVersion;
        private string _newHPSADescription;
        /// <summary>
        /// An instance field that starts false, so every new instance parses the file again.
        /// </summary>
        private bool _hasParsed = false;

        public UpgradeXMLParser()
        {
            if (!_hasParsed)
            {
                ParseUpgradeXML();
                _hasParsed = true;
            }
        }

        private void ParseUpgradeXML()
        {
            string filePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MellaDor\\HP Support Framework\\Resources\\Updater8\\HPSA_Upgrade.xml";
            try
            {
                if (File.Exists(filePath))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(filePath);

                    // The language element is named by SharedCommon.UILanguage. Each lookup is
                    // /HPSA_Upgrade/Translations/<UILanguage>/<field>.
                    XmlNode nodeTitle = doc.DocumentElement.SelectSingleNode("/HPSA_Upgrade/Translations/" + SharedCommon.UILanguage + "/title");
                    if (nodeTitle != null)
                    {
                        _newHPSATitleInXML = nodeTitle.InnerText;
                    }

                    XmlNode nodeDescription = doc.DocumentElement.SelectSingleNode("/HPSA_Upgrade/Translations/" + SharedCommon.UILanguage + "/description");
                    if (nodeDescription != null)
                    {
                        _newHPSADescription = nodeDescription.InnerText;
                    }

                    XmlNode nodeVersion = doc.DocumentElement.SelectSingleNode("/HPSA_Upgrade/Translations/" + SharedCommon.UILanguage + "/newVersionText");
                    if (nodeVersion != null)
                    {
                        _newHPSAVersion = nodeVersion.InnerText;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// These are null until set. An exception partway through parsing keeps only the values
        /// read before it.
        /// </summary>
        public string NewHPSATitle { get { return _newHPSATitleInXML; } }
        public string NewHPSADescription { get { return _newHPSADescription; } }
        public string NewHPSAVersion { get { return _newHPSAVersion; } }
    }
}
