/*
 * Maps a language and country pair to a locale and loads that locale's translations from an XML
 * resource embedded in the assembly. It then looks up strings by key, falling back first to en-US
 * and then to the key itself. Initialize must run before lookups. State lives in the shared static
 * Instance and in the static Language and Country fields, which IsRTL and SetRTLMode also read to
 * mirror forms for right-to-left languages.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace RENROTOR.Utils
{
    internal class Localization
    {
        /// <summary>
        /// Set true once a translation node has been loaded and never reset. A repeated Initialize
        /// reloads the resource and replaces the node.
        /// </summary>
        public static bool Initialized = false;
        public static string Language;
        public static string Country;
        public static Localization Instance = new Localization();

        /// <summary>
        /// The locale element of the translation document. It is null until Initialize runs, so a
        /// lookup before then falls into the catch and returns the key.
        /// </summary>
        XmlNode transNode;

        public void Initialize(string lang = "", string country = "")
        {
            // Both inputs are lower-cased, so "PT" with "BR" selects pt-BR. Language keeps the
            // lower-cased code for IsRTL.
            Language = lang.ToLower();
            Country = country.ToLower();

            string locale = string.Empty;
            switch (Language)
            {
                case "ar":
                    locale = ("ar-SA");
                    break;

                case "bg":
                    locale = ("bg-BG");
                    break;

                // Several codes share one locale: es, ca, gl and eu give es-ES, and nb, no and nn
                // give nb-NO.
                case "es":
                case "ca":
                case "gl":
                case "eu":
                    locale = ("es-ES");
                    break;

                case "pt":
                    if (Country == "br")
                    {
                        locale = ("pt-BR");
                    }
                    else
                    {
                        locale = ("pt-PT");
                    }
                    break;

                case "cs":
                    locale = ("cs-CZ");
                    break;

                case "da":
                    locale = ("da-DK");
                    break;

                case "et":
                    locale = ("et-EE");
                    break;

                case "nl":
                    locale = ("nl-NL");
                    break;

                case "fi":
                    locale = ("fi-FI");
                    break;

                case "fr":
                    locale = ("fr-FR");
                    break;

                case "de":
                    locale = ("de-DE");
                    break;

                case "el":
                    locale = ("el-GR");
                    break;

                case "he":
                    locale = ("he-IL");
                    break;

                case "hr":
                    locale = ("hr-HR");
                    break;

                case "hu":
                    locale = ("hu-HU");
                    break;

                case "it":
                    locale = ("it-IT");
                    break;

                case "ja":
                    locale = ("ja-JP");
                    break;

                case "ko":
                    locale = ("ko-KR");
                    break;

                case "lt":
                    locale = ("lt-LT");
                    break;

                case "lv":
                    locale = ("lv-LV");
                    break;

                case "nb":
                case "no":
                case "nn":
                    locale = ("nb-NO");
                    break;

                case "pl":
                    locale = ("pl-PL");
                    break;

                case "ro":
                    locale = ("ro-RO");
                    break;

                case "ru":
                    locale = ("ru-RU");
                    break;

                case "sk":
                    locale = ("sk-SK");
                    break;

                case "sl":
                    locale = ("sl-SI");
                    break;

                case "sr":
                    locale = ("sr-BA");
                    break;

                case "zh":
                    switch (Country)
                    {
                        case "hk":
                            locale = ("zh-HK");
                            break;

                        case "tw":
                            locale = ("zh-TW");
                            break;

                        default:
                            locale = ("zh-CN");
                            break;
                    };
                    break;
                case "sv":
                    locale = ("sv-SE");
                    break;

                case "th":
                    locale = ("th-TH");
                    break;

                case "tr":
                    locale = ("tr-TR");
                    break;

                case "uk":
                    locale = ("uk-UA");
                    break;

                case "zz":
                    locale = ("zz-ZZ");
                    break;

                // Any code not listed, including the empty default argument, maps to en-US.
                default:
                    locale = ("en-US");
                    break;
            };

            SetTranslationNode(locale);
        }

        public string GetTranslationFromKey(string key)
        {
            try
            {
                // The key is evaluated as an XPath relative to the locale node, so a plain key
                // finds the child element of that name. A missing node returns the key unchanged.
                XmlNode node = transNode.SelectSingleNode(key);

                return (node == null ? key : node.InnerText);
            }
            catch (Exception)
            {
                return key;
            }
        }

        private void SetTranslationNode(string locale)
        {
            using (Stream manifestResourceStream = this.GetType().Assembly.GetManifestResourceStream("RENROTOR.Resources.Strings.RENROTOR_Trans.xml"))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(manifestResourceStream);
                // If the resource has no element for the chosen locale, the en-US element is used
                // instead.
                transNode = doc.DocumentElement.SelectSingleNode(locale);
                if (transNode == null)
                {
                    transNode = doc.DocumentElement.SelectSingleNode("en-US");
                }

                Initialized = true;
            }
        }

        public bool IsRTL()
        {
            // Only the ar and he codes count as right-to-left; for any other language SetRTLMode
            // leaves the form unchanged.
            return Language == "ar" || Language == "he";
        }

        public void SetRTLMode(Form targetWin)
        {
            if (IsRTL())
            {
                // Layout is suspended around the two property changes so the form lays itself out
                // once for the mirrored direction.
                targetWin.SuspendLayout();
                targetWin.RightToLeft = RightToLeft.Yes;
                targetWin.RightToLeftLayout = true;
                targetWin.ResumeLayout();
            }
        }
    }
}
