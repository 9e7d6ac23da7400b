/*
 * Holds process-wide settings and helpers for an updater. These include static flags and status
 * fields that other code sets and reads, and registry-backed properties for install paths,
 * versions, language and region. It also has file, process and system utilities. Most registry
 * getters open a key under Software plus the Set64BitPath prefix, so on 64-bit Windows they read
 * the 32-bit view, and most return a fixed default when the key or value is missing. Language
 * resolution chains TestModeLanguage, the Lang value and UILanguageFromThread, while paths chain
 * ProgramFilesPath into HPSAPath, FrameworkPath and UpdaterPath. Helpers report failure through
 * bool results or StatusCodeEnum values and log details only when DebugLog.IsDebug is on.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.IO;
using IXVEVO.SupportFramework.Common;
using System.Threading;
using Task = System.Threading.Tasks.Task;
using Timer = System.Timers.Timer;
using IXVEVO.SupportFramework.Common.Security;
using System.Diagnostics;
using IXVEVO.SupportFramework.Common.Utilities;
using System.Xml;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Management;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.Serialization.Json;
using System.Net.Http;
using System.Threading;
using System.Net.NetworkInformation;
using IXVEVO.SupportFramework.Common.Utilities;

namespace VelriFen
{
    /// <summary>
    /// Static only: every member is shared by the whole process, so a flag set by one part of the
    /// program is seen by all others, and no member here takes a lock.
    /// </summary>
    public static class SharedCommon
    {
        #region Global variables
        /// <summary>
        /// Run options and progress flags, all starting false; of these, only ForceUpdate is read
        /// in this class, by AutoInstall.
        /// </summary>
        internal static bool ManulMode;
        internal static bool CheckOnly;
        internal static bool NotSelfUpdate;
        internal static bool InstallDownloaded;
        internal static bool InstallAdditionalUpdates;
        internal static bool Net45DownloadAndInstall;
        internal static bool IsLogonTask;
        internal static bool ForceUpdate;
        /// <summary>
        /// Starts as an empty string rather than null, so it can be concatenated or compared
        /// without a null check; Mode below follows the same rule.
        /// </summary>
        internal static string ErrorText = string.Empty;
        /// <summary>
        /// Auto-property defaulting to false; this class only stores it and never reads it.
        /// </summary>
        public static bool ShowCheckForUpdate { get; set; }
        internal static string Mode = string.Empty;
        internal static bool IsInstallInProgress = false;
        internal static bool IsStopButtonClicked = false;
        internal static bool IsDownloadAndInstall = false;
        /// <summary>
        /// Update tracking: NeededUpdates and AppliedUpdates start at UpdateType.None and ErrorCode
        /// at StatusCodeEnum.Success, and nothing in this class changes them afterwards.
        /// </summary>
        internal static UpdateType NeededUpdates = UpdateType.None;
        internal static UpdateType AppliedUpdates = UpdateType.None;
        internal static StatusCodeEnum ErrorCode = StatusCodeEnum.Success;
        #endregion

        internal static string SoftPaqFtpAddress
        {
            get
            {
                // A missing key makes OpenSubKey return null rather than throw, and the next line
                // turns that null into the built-in default host.
                RegistryKey HPSFKey = Registry.LocalMachine.OpenSubKey("Software\\" + Set64BitPath() + "MellaDor\\HPActiveSupport\\HPSF");
                // When the key exists but has no SPFtp value, GetValue's default returns the same
                // fallback host, so both cases give one result; a non-string value makes the cast
                // throw out of this getter.
                return HPSFKey == null ? "softpaq.example" : (string)HPSFKey.GetValue("SPFtp", "softpaq.example");
            }
        }

        /// <summary>
        /// And Wow6432Node for 64 bit OS
        /// </summary>
        public static string Set64BitPath()
        {
            // Returns the segment inserted after Software\ in registry paths: on a 64-bit system
            // Software\ + Wow6432Node\ + the rest names the 32-bit view of the key, and on a
            // 32-bit system nothing is inserted.
            if (Is64BitSystem)
            {
                return "Wow6432Node\\";
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Optional language override read from the test_lang value; the literal string False is a
        /// sentinel for no override, which UILanguage checks case-insensitively.
        /// </summary>
        private static string TestModeLanguage
        {
            get
            {
                try
                {
                    // If the key is missing, OpenSubKey returns null and GetValue throws; the
                    // catch below turns that, and a non-string value that fails the cast, into the
                    // False sentinel.
                    RegistryKey HPHCKey = Registry.LocalMachine.OpenSubKey("Software\\" + Set64BitPath() + "MellaDor\\HPActiveSupport\\HPHC");
                    string value = (string)HPHCKey.GetValue("test_lang", "False");

                    string pattern = "[a-zA-Z0-9]{2}-[a-zA-Z0-9]{2}";
                    System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(pattern);
                    // The regex is not anchored, but requiring exactly five characters makes any
                    // match cover the whole value: de-de passes, while en-US1 (six characters) and
                    // en_us (no dash) fail and become False.
                    if (value.Length != 5 || !regEx.IsMatch(value))
                    {
                        value = "False";
                    }
                    return value;
                }
                catch
                {
                    // Every failure collapses to the same sentinel as an invalid value, so callers
                    // only ever see a five-character code or False.
                    return "False";
                }
            }
        }

        /// <summary>
        /// Get the UI language
        /// UI language. To find, check the language value here:
        /// HKLM\HPActiveSupport\HPHC\Lang
        /// Please make code language and country as a single code, such as en-us, zh-cn/zh-tw/zh-hk, pt-br/pt-pt
        /// </summary>
        public static string UILanguage
        {
            get
            {
                // A valid test value such as it-it wins over the Lang setting and the thread
                // culture, and is returned as stored, without changing its case.
                if (TestModeLanguage.ToLower() != "false")
                {
                    return TestModeLanguage;
                }
                try
                {
                    RegistryKey HPHCKey = Registry.LocalMachine.OpenSubKey("Software\\" + Set64BitPath() + "MellaDor\\HPActiveSupport\\HPHC");
                    // A missing key throws here and lands in the catch; a missing Lang value
                    // yields an empty string, which then fails the length check.
                    string value = HPHCKey.GetValue("Lang", "").ToString();

                    string pattern = "[a-zA-Z0-9]{2}-[a-zA-Z0-9]{2}";
                    System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(pattern);
                    // Same five-character check as TestModeLanguage; anything else, including an
                    // empty value, defers to the thread's UI culture mapping.
                    if (value.Length != 5 || !regEx.IsMatch(value))
                    {
                        value = UILanguageFromThread;
                    }
                    // A valid value is returned exactly as stored, so zh-tw from the registry
                    // stays lower case, while the thread mapping would have produced zh-TW.
                    return value;
                }
                catch
                {
                    // Any exception from the registry read, such as a missing HPHC key, also
                    // defers to the thread's culture, so the registry part never makes this getter
                    // throw.
                    return UILanguageFromThread;
                }
            }
        }

        /// <summary>
        /// Query the UI language from current thread. 
        /// localePage uses Current UI culture which is for user interface language. 
        /// 1.       For user interface such as pop up page, the UI culture is configured in current OS UI. 
        /// 2.       For development, the UI culture can be customized by call " Thread.CurrentThread.CurrentUICulture" function.
        /// 3.       The UI culture generally should be formatted as "Language code - 2 letters" + "-" + "Country Code – 2 letters".  
        /// </summary>
        public static string UILanguageFromThread
        {
            get
            {
                // Lower-cased so the switch and the pt and zh comparisons match whatever the
                // casing of the culture name; the invariant culture has an empty name and falls
                // through to en-US at the end.
                string language = CultureInfo.CurrentUICulture.Name.ToLower();
                if (!string.IsNullOrEmpty(language))
                {
                    // Only the first two characters pick the result, so every region of a language
                    // collapses to one supported culture: fr-ca gives fr-FR and de-at gives de-DE.
                    switch (language.Substring(0, 2))
                    {
                        // ca, gl and eu share the es-ES result with es itself, so ca-es also
                        // returns es-ES.
                        case "ar":
                            return "ar-SA";
                        case "bg":
                            return "bg-BG";
                        case "ca":
                        case "gl":
                        case "eu":
                            return "es-ES";
                        case "pt":
                            // Portuguese is one of two languages where the region decides: only
                            // the exact name pt-br maps to pt-BR, and every other pt name maps to
                            // pt-PT.
                            if (language == "pt-br")
                            {
                                return "pt-BR";
                            }
                            return "pt-PT";
                        case "cs":
                            return "cs-CZ";
                        case "da":
                            return "da-DK";
                        case "et":
                            return "et-EE";
                        case "nl":
                            return "nl-NL";
                        case "en":
                            return "en-US";
                        case "fi":
                            return "fi-FI";
                        case "fr":
                            return "fr-FR";
                        case "de":
                            return "de-DE";
                        case "el":
                            return "el-GR";
                        case "he":
                            return "he-IL";
                        case "hr":
                            return "hr-HR";
                        case "hu":
                            return "hu-HU";
                        case "it":
                            return "it-IT";
                        case "ja":
                            return "ja-JP";
                        case "ko":
                            return "ko-KR";
                        case "lt":
                            return "lt-LT";
                        case "lv":
                            return "lv-LV";
                        case "nb":
                        // The codes nb, no and nn all map to the single nb-NO result.
                        case "no":
                        case "nn":
                            return "nb-NO";
                        case "pl":
                            return "pl-PL";
                        case "ro":
                            return "ro-RO";
                        case "ru":
                            return "ru-RU";
                        case "sk":
                            return "sk-SK";
                        case "sl":
                            return "sl-SI";
                        case "sr":
                            // Any sr name, whatever its region or script suffix, returns sr-BA.
                            return "sr-BA";
                        case "zh":
                            // Chinese needs the exact full name: zh-cn, zh-hk and zh-tw keep their
                            // region, while script-tagged names such as zh-hant or other regions
                            // such as zh-sg fall back to zh-CN.
                            if (language == "zh-cn")
                            {
                                return "zh-CN";
                            }
                            else if (language == "zh-hk")
                            {
                                return "zh-HK";
                            }
                            else if (language == "zh-tw")
                            {
                                return "zh-TW";
                            }
                            return "zh-CN";
                        case "es":
                            return "es-ES";
                        case "sv":
                            return "sv-SE";
                        case "th":
                            return "th-TH";
                        case "tr":
                            return "tr-TR";
                        case "uk":
                            return "uk-UA";
                        // A language with no case here, for example hi-in, returns en-US, the same
                        // result as an empty culture name.
                        default:
                            return "en-US";
                    }
                }
                return "en-US";
            }
        }

        public static string UserLocation
        {
            get
            {
                // See http://www.microsoft.com/resources/msdn/goglobal/default.mspx for more info on country/region codes

                try
                {
                    // Reads the current user's Nation value, a decimal geographic ID, and maps it
                    // to a two-letter region code; 244, for example, yields US.
                    RegistryKey HPHCKey = Registry.CurrentUser.OpenSubKey("Control Panel\\International\\Geo");
                    // A missing Geo key makes OpenSubKey return null, so GetValue throws and the
                    // catch returns US; a value stored as a non-string type throws at the cast and
                    // ends the same way.
                    string regCode = (string)HPHCKey.GetValue("Nation");  // This is in decimal format

                    // Matching is exact on the string, so an ID with leading zeros or spaces
                    // misses every case; any ID without a case leaves the switch and reaches the
                    // final US default.
                    switch (regCode)
                    {
                        case "3": // AF; Afghanistan
                            return "AF";
                        case "6": // AL; Albania
                            return "AL";
                        case "8": // AD; Andorra
                            return "AD";
                        case "9": // AO; Angola
                            return "AO";
                        case "10": // AS; American Samoa
                            return "AS";
                        case "10028789": // AX; °Ã???úÒ2?¶¨????μ? Aland Islands
                            return "AX";
                        case "4": // DZ; Algeria
                            return "DZ";
                        case "15": // AI; Anguilla
                            return "AI";
                        case "2": // AG; Antigua and Barbuda
                            return "AG";
                        case "11": // AR; Argentina
                            return "AR";
                        case "7": // AM; Armenia
                            return "AM";
                        case "1": // AW; Aruba
                            return "AW";
                        case "12": // AU; Australia
                            return "AU";
                        case "14": // AT; Austria
                            return "AT";
                        case "5": // AZ; Azerbaijan Republic
                            return "AZ";
                        case "19": // BW; Botswana
                            return "BW";
                        case "22": // BS; Bahamas
                            return "BS";
                        case "17": // BH; Bahrain
                            return "BH";
                        case "23": // BD; Bangladesh
                            return "BD";
                        case "18": // BB; Barbados
                            return "BB";
                        case "28": // BJ; Benin
                            return "BJ";
                        case "161832258": // BQ; ±????È???±??? Bonaire¡¢??¸à??·ò??Sint Eustatius and Saba Ô«Îü±ðSaint Martin
                            return "BQ";
                        case "29": // BY; Belarus
                            return "BY";
                        case "21": // BE; Belgium
                            return "BE";
                        case "24": // BZ; Belize
                            return "BZ";
                        case "20": // BM; Bermuda
                            return "BM";
                        case "26": // BO; Bolivia
                            return "BO";
                        case "27": // MM; Myanmar (was Burma)
                            return "MM";
                        case "25": // BA; Bosnia and Herzegovina
                            return "BA";
                        case "32": // BR; Brazil
                            return "BR";
                        case "34": // BT; Bhutan
                            return "BT";
                        case "35": // BG; Bulgaria
                            return "BG";
                        case "37": // BN; Brunei Darussalam
                            return "BN";
                        case "38": // BI; Burundi
                            return "BI";
                        case "40": // KH; Cambodia
                            return "KH";
                        case "39": // CA; Canada
                            return "CA";
                        case "41": // TD; Chad
                            return "TD";
                        case "43": // CG; Congo, Republic of the (was Brazzaville Zaire)
                            return "CG";
                        case "44": // CD; Congo, Democratic Republic of the (was Kinshasa Zaire)
                            return "CD";
                        case "47": // KY; Cayman Islands
                            return "KY";
                        case "46": // CL; Chile
                            return "CL";
                        case "45": // CN; China
                            return "CN";
                        case "49": // CM; Cameroon
                            return "CM";
                        case "273": // CW; ¿?À??ù³? Cura?ao
                            return "CW";
                        case "50": // KM; Comoros
                            return "KM";
                        case "135": // CX; ?À??Ê?μº Christmas Island
                            return "CX";
                        case "48": // CC; ?ô?Æ?°μº Cocos (Keeling) Islands
                            return "CC";
                        case "51": // CO; Colombia
                            return "CO";
                        case "58": // CK; ?ù?¡?ù?« the Cook Islands
                            return "CK";
                        case "54": // CR; Costa Rica
                            return "CR";
                        case "55": // CF; Central African Republic
                            return "CF";
                        case "56": // CU; Cuba
                            return "CU";
                        case "57": // CV; Cape Verde
                            return "CV";
                        case "108": // HR; Croatia (Hrvatska)
                            return "HR";
                        case "59": // CY; Cyprus
                            return "CY";
                        case "75": // CZ; Czech Republic
                            return "CZ";
                        case "61": // DK; Denmark
                            return "DK";
                        case "62": //  DJ Djibouti
                            return "DJ";
                        case "63": // DM; Dominica
                            return "DM";
                        case "65": // DO; Dominican Republic
                            return "DO";
                        case "66": // EC; Ecuador
                            return "EC";
                        case "67": // EG; Egypt
                            return "EG";
                        case "69": // GQ; Equatorial Guinea
                            return "GQ";
                        case "71": // ER; Eritrea
                            return "ER";
                        case "72": // SV; El Salvador
                            return "SV";
                        case "73": // ET; Ethiopia
                            return "ET";
                        case "70": // EE; Estonia
                            return "EE";
                        case "78": // FJ; Fiji
                            return "FJ";
                        case "77": // FI; Finland
                            return "FI";
                        case "80": // FM; Micronesia
                            return "FM";
                        case "81": // FO; Faroe Islands
                            return "FO";
                        case "84": // FR; France
                            return "FR";
                        case "76": // GF; French Guiana
                            return "GF";
                        case "86": // GM; Gambia
                            return "GM";
                        case "87": // GA; Gabon
                            return "GA";
                        case "88": // GE; Georgia
                            return "GE";
                        case "94": // DE; Germany
                            return "DE";
                        case "89": // GH; Ghana
                            return "GH";
                        case "98": // GR; Greece
                            return "GR";
                        case "90": // GI; Gibraltar
                            return "GI";
                        case "91": // GD; Grenada
                            return "GD";
                        case "93": // GL; Greenland
                            return "GL";
                        case "96": // GP; Guadeloupe
                            return "GP";
                        case "99": // GT; Guatemala
                            return "GT";
                        case "100": // GN; Guinea
                            return "GN";
                        case "101": // GY; Guiana
                            return "GY";
                        case "103": // HT; Haiti
                            return "HT";
                        case "106": // HN; Honduras
                            return "HN";
                        case "104": // HK; Hong Kong
                            return "HK";
                        case "109": // HU; Hungary
                            return "HU";
                        case "110": // IS; Iceland
                            return "IS";
                        case "113": // IN; India
                            return "IN";
                        case "114": // IO; Indian Ocean Territory
                            return "IO";
                        case "111": // ID; Indonesia
                            return "ID";
                        case "116": // IR; Iran
                            return "IR";
                        case "119": // CI; Cote d'Ivoire (Ivory Coast)
                            return "CI";
                        case "121": // IQ; Iraq
                            return "IQ";
                        case "68": //  IE Ireland
                            return "IE";
                        case "117": // IL; Israel
                            return "IL";
                        case "118": // IT; Italy
                            return "IT";
                        case "124": // JM; Jamaica
                            return "JM";
                        case "122": // JP; Japan
                            return "JP";
                        case "126": // JO; Jordan
                            return "JO";
                        case "137": // KZ; Kazakstan
                            return "KZ";
                        case "129": // KE; Kenya
                            return "KE";
                        case "131": // KP; Korea (North)
                            return "KP";
                        case "133": // KI; Kiribati
                            return "KI";
                        case "134": // KR; Korea (South)
                            return "KR";
                        case "136": // KW; Kuwait
                            return "KW";
                        case "130": // KG; Kyrgyzstan (was Kirghizia)
                            return "KG";
                        case "138": // LA; Lao People's Democratic Republic (was Laos)
                            return "LA";
                        case "140": // LV; Latvia
                            return "LV";
                        case "139": // LB; Lebanon
                            return "LB";
                        case "141": // LT; Lithuania
                            return "LT";
                        case "142": // LR; Liberia
                            return "LR";
                        case "145": // LI; Liechtenstein
                            return "LI";
                        case "146": // LS; Lesotho
                            return "LS";
                        case "147": // LU; Luxembourg
                            return "LU";
                        case "148": // LY; Libya
                            return "LY";
                        case "199": // MH; Marshall Islands
                            return "MH";
                        case "151": // MO; Macau
                            return "MO";
                        case "149": // MG; Madagascar
                            return "MG";
                        case "167": // MY; Malaysia
                            return "MY";
                        case "160": // MU; Mauritius
                            return "MU";
                        case "165": // MV; Maldives
                            return "MV";
                        case "166": // MX; Mexico
                            return "MX";
                        case "152": // MD; Moldova
                            return "MD";
                        case "156": // MW; Malawi
                            return "MW";
                        case "158": // MC; Monaco
                            return "MC";
                        case "154": // MN; Mongolia
                            return "MN";
                        case "155": // MS; Montserrat
                            return "MS";
                        case "157": // ML; Mali
                            return "ML";
                        case "159": // MA; Morocco
                            return "MA";
                        case "162": // MR; Mauritania
                            return "MR";
                        case "163": // MT; Malta
                            return "MT";
                        case "176": // NL; Netherlands
                            return "NL";
                        case "168": // MZ; Mozambique
                            return "MZ";
                        case "169": // AN; Netherlands Antilles
                            return "AN";
                        case "170": // NC; New Caledonia
                            return "NC";
                        case "178": // NP; Nepal
                            return "NP";
                        case "180": // NR; Nauru
                            return "NR";
                        case "183": // NZ; New Zealand
                            return "NZ";
                        case "182": // NI; Nicaragua
                            return "NI";
                        case "173": // NE; Niger
                            return "NE";
                        case "175": // NG; Nigeria
                            return "NG";
                        case "52": // MP; Mariana Islands (Saipan Rota and Tinian) (Northern Mariana Islands) 
                            return "MP";
                        case "177": // NO; Norway
                            return "NO";
                        case "164": // OM; Oman
                            return "OM";
                        case "190": // PK; Pakistan
                            return "PK";
                        case "161498099": // Palestinian Authority
                            return "PS";
                        case "192": // PA; Panama
                            return "PA";
                        case "194": // PG; Papua New Guinea (was New Guinea)
                            return "PG";
                        case "185": // PY; Paraguay
                            return "PY";
                        case "187": // PE; Peru
                            return "PE";
                        case "195": // PW; Palau
                            return "PW";
                        case "196": //  GW Guinea-Bissau (was Portuguese Guinea)
                            return "GW";
                        case "201": // PH; Philippines
                            return "PH";
                        case "191": // PL; Poland
                            return "PL";
                        case "193": // PT; Portugal
                            return "PT";
                        case "202": // PR; Puerto Rico
                            return "PR";
                        case "197": // QA; Qatar
                            return "QA";
                        case "198": // RE; Reunion
                            return "RE";
                        case "200": // RO; Romania
                            return "RO";
                        case "203": // RU; Russian Federation
                            return "RU";
                        case "204": // RW; Rwanda
                            return "RW";
                        case "207": //  KN Saint Kitts and Nevis
                            return "KN";
                        case "208": // SC; Seychelles
                            return "SC";
                        case "210": // SN; Senegal
                            return "SN";
                        case "214": // SM; San Marino
                            return "SM";
                        case "276": // SS; ÄÏ??Ë¹Ð??? South Sudan
                            return "SS";
                        case "30967": // SX; ?· Sint Maarten (Dutch) 
                            return "SX";
                        case "218": // LC; Saint Lucia
                            return "LC";
                        case "248": // VC; Saint Vincent and the Grenadines
                            return "VC";
                        case "259": // WS; Samoa (formerly Western Samoa)
                            return "WS";
                        case "205": // SA; Saudi Arabia
                            return "SA";
                        case "215": // SG; Singapore
                            return "SG";
                        case "143": // SK; Slovak Republic
                            return "SK";
                        case "212": // SI; Slovenia
                            return "SI";
                        case "213": // SL; Sierra Leone
                            return "SL";
                        case "30": // SB; Solomon Islands
                            return "SB";
                        case "209": // ZA; South Africa
                            return "ZA";
                        case "216": // SO; Somalia
                            return "SO";
                        case "217": // ES; Spain
                            return "ES";
                        case "219": // SD; Sudan (North)
                            return "SD";
                        case "42": // LK; Sri Lanka
                            return "LK";
                        case "181": //  SR Suriname
                            return "SR";
                        case "220": // SJ; Svalbard (a part of Norway) and Jan Mayen (an administrative district of Norway)
                            return "SJ";
                        case "221": // SE; Sweden
                            return "SE";
                        case "222": // SY; Syria
                            return "SY";
                        case "223": // CH; Switzerland
                            return "CH";
                        case "232": // TG; Togo
                            return "TG";
                        case "237": // TW; Taiwan
                            return "TW";
                        case "228": // TJ; Tajikistan
                            return "TJ";
                        case "227": // TH; Thailand
                            return "TH";
                        case "7299303": // TL; 2??Ã¬á?Ã? East Timor (also known as Timor - Leste)
                            return "TL";
                        case "225": // TT; Trinidad and Tobago
                            return "TT";
                        case "231": // TO; Tonga
                            return "TO";
                        case "233": // ST; São Tomé e Principe
                            return "ST";
                        case "234": // TN; Tunisia
                            return "TN";
                        case "235": // TR; Turkey
                            return "TR";
                        case "236": // TV; Tuvalu
                            return "TV";
                        case "238": // TM; Turkmenistan
                            return "TM";
                        case "239": // TZ; Tanzania
                            return "TZ";
                        case "229": // TC; Turks and Caicos Islands
                            return "TC";
                        case "240": // UG; Uganda
                            return "UG";
                        case "241": // UA; Ukraine
                            return "UA";
                        case "224": // AE; United Arab Emirates
                            return "AE";
                        case "242": // GB; United Kingdom
                            return "GB";
                        case "244": // US; United States
                            return "US";
                        case "245": // BF; Burkina Faso
                            return "BF";
                        case "246": // UY; Uruguay
                            return "UY";
                        case "247": // UZ; Uzbekistan
                            return "UZ";
                        case "174": // VU; Vanuatu
                            return "VU";
                        case "206": // PM; Saint Pierre and Miquelon
                            return "PM";
                        case "249": // VE; Venezuela
                            return "VE";
                        case "251": // VN; Vietnam
                            return "VN";
                        case "250": // VG; Virgin Islands (British)
                            return "VG";
                        case "252": // VI; Virgin Islands (U.S.)
                            return "VI";
                        case "253": // VA; Vatican City State
                            return "VA";
                        case "254": // NA; Namibia
                            return "NA";
                        case "257": // EH; Western Sahara
                            return "EH";
                        case "260": // SZ; Swaziland
                            return "SZ";
                        case "261": // YE; Yemen
                            return "YE";
                        case "263": // ZM; Zambia
                            return "ZM";
                        case "264": // ZW; Zimbabwe
                            return "ZW";
                        case "270": // ME; ??Îß¸¥???? Montenegro
                            return "ME";
                        case "271": // RS; ¶íÂÞ˹ Serbia
                            return "RS";
                        case "301": // AQ; ÄÏ¼«?? Antarctica
                            return "AQ";
                        case "306": // BV; ²¼?ù?¥ Bouvet Island
                            return "BV";
                        case "315": // FK; ·?À??????Ç Falkland Islands (¥•Îâ¨‡Íù¨‚¨‡¨å¨‡ Isole Falkland,
                            return "FK";
                        case "318": // PF; ·ò?¶ÀË?×Ë Polynesia (French)
                            return "PF";
                        case "319": // TF; ·¨ÊôÄÏ?? French Southern Territories
                            return "TF";
                        case "322": // GU; ¹?Ã×±È Guam
                            return "GU";
                        case "324": // GG; ¸¥??¡¤?? Guernsey
                            return "GG";
                        case "325": // HM; ??Ã×?»º? Heard and McDonald Islands
                            return "HM";
                        case "328": // JE; ¨Î­V¨¥¨Ö?»º? Jersey
                            return "JE";
                        case "330": // MQ; Âí?Ø?Î?ô Martinique (French)
                            return "MQ";
                        case "331": // YT; ??ÎÂ Mayotte
                            return "YT";
                        case "335": // NU; Å²????°Í Niue
                            return "NU";
                        case "336": // NF; ÖÓìû¶ú Norfolk (Auckland Message Area 102)
                            return "NF";
                        case "339": // PN; Æ½¿µµº Pitcairn Islands
                            return "PN";
                        case "342": // GS; ÄÏ????°7 °ÖÎ÷ South Georgia and the South Sandwich Islands
                            return "GS";
                        case "343": // SH; ƽÃ÷µº(??Èô??ìû¶ú×¨?ô?? Saint Helena
                            return "SH";
                        case "347": // TK; ????¿¨?Ð?? Tokelau
                            return "TK";
                        case "352": // WF; ?¶·?Î?ô·ò?¶ Wallis and Futuna
                            return "WF";
                        case "15126": //IM:Áú?? ¨‰¨á?¨ª¨mn Isle of Man
                            return "IM";
                        case "19618": // MK; ¹???ù?¶Ù? The Former Yugoslav Republic of Macedonia
                            return "MK";
                        case "31706": //MF:??Ù? ?¤??»??ñ?? Saint Martin (French part)
                            return "MF";
                        case "161832015": // BL; ê£?±??′? Saint Barthélemy
                            return "BL";
                        case "161832256": // UM; ?ç???¤?...Ôù??íâμ×÷??? United States Minor Outlying Islands
                            return "UM";
                    }
                }
                catch
                {
                    // Any failure reading the registry gives the same US default as an unmatched
                    // ID, so callers never receive null or an empty string.
                    return "US";
                }
                return "US";
            }
        }

        public static string HPSFCountry
        {
            // Alias with no logic of its own: it returns exactly what UserLocation returns,
            // including its US default.
            get { return UserLocation; }
        }

        public static bool IsBidirectionalLanguage
        {
            get
            {
                try
                {
                    // Uses the fully resolved UI language, so a test override counts too. ar-SA
                    // and he-IL match, as would a stored ar-eg. The comparison is case-sensitive,
                    // so an upper-case AR-EG in Lang returns false.
                    string language = UILanguage;
                    return language.StartsWith("ar") || language.StartsWith("he");
                }
                catch { }
                return false;
            }
        }

        public static string ProgramFilesPath
        {
            get
            {
                // In a 32-bit process on 64-bit Windows this folder already ends in (x86); a
                // 64-bit process gets the native folder.
                string programRootPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // Forces the 32-bit Program Files on any 64-bit system: C:\Program Files becomes
                // C:\Program Files (x86), a path already ending in (x86) is kept, and 32-bit
                // systems keep their path unchanged.
                if (Is64BitSystem && !programRootPath.EndsWith("(x86)"))
                {
                    return programRootPath + " (x86)";
                }
                return programRootPath;
            }
        }

        /// <summary>
        /// Cache for HPSAPath, filled on the first successful read and never cleared, so later
        /// changes to ProgramFilesPath are not picked up.
        /// </summary>
        private static string _hpsaPath;
        /// <summary>
        /// return HPSA path
        /// </summary>
        public static string HPSAPath
        {
            get
            {
                if (!string.IsNullOrEmpty(_hpsaPath))
                {
                    return _hpsaPath;
                }
                try
                {
                    // The path ends with a backslash so callers such as HPSAExecutablePath can
                    // append a file name directly.
                    _hpsaPath = ProgramFilesPath + @"\MellaDor\HP Support Framework\";
                    return _hpsaPath;
                }
                catch
                {
                }
                // Reached only if building the path threw; null is not stored in the cache, so the
                // next read tries again.
                return null;
            }
        }

        public static bool Is64BitSystem
        {
            get
            {
                // Detects 64-bit Windows by checking for windows\syswow64\notepad.exe on the root
                // of the system drive. The check hits the file system on every read, because
                // nothing caches the result.
                return !string.IsNullOrEmpty(Environment.SystemDirectory) && File.Exists(Path.GetPathRoot(Environment.SystemDirectory) + "\\windows\\syswow64\\notepad.exe");
            }
        }

        /// <summary>
        /// return Framework path
        /// </summary>
        public static string FrameworkPath
        {
            get
            {
                // Unlike HPSAPath, this is rebuilt from ProgramFilesPath on every read; the
                // trailing backslash lets UpdaterPath append Modules\ directly.
                return ProgramFilesPath + @"\MellaDor\HP Support Solutions\";
            }
        }

        private static string _updaterPath;
        internal static string UpdaterPath
        {
            get
            {
                // An unset or empty value falls back to FrameworkPath plus Modules\, so assigning
                // null or an empty string through the setter restores that default at the next
                // read.
                if (string.IsNullOrEmpty(_updaterPath))
                {
                    _updaterPath = FrameworkPath + @"Modules\";
                }
                return _updaterPath;
            }
            set
            {
                _updaterPath = value;
            }
        }

        /// <summary>
        /// Default executable name, replaceable through UpdaterName; isTaskRunning gives the name
        /// VelriFen a higher match threshold.
        /// </summary>
        private static string _updaterName = "VelriFen.exe";
        internal static string UpdaterName
        {
            get
            {
                return _updaterName;
            }
            set
            {
                _updaterName = value;
            }
        }

        public static bool IsHPSA8OrHigher
        {
            get
            {
                return IsHPSAInstalled && new Version(HPSAVersion) >= new Version("8.0.0.0");
            }
        }

        public static string HPSAVersion
        {
            get
            {
                try
                {
                    RegistryKey HPSFKey = Registry.LocalMachine.OpenSubKey("Software\\" + Set64BitPath() + "MellaDor\\HPActiveSupport");
                    return (string)HPSFKey.GetValue("Version", "8.0.0.0");
                }
                catch
                {
                    return "8.0.0.0";
                }
            }
        }

        /// <summary>
        /// Auto-property defaulting to false; nothing in this class reads it.
        /// </summary>
        public static bool UpgradeTo9 { get; set; }

        public static string HPSA9Version
        {
            get
            {
                try
                {
                    // Reads a different key path than HPSAVersion; a missing key or value both
                    // give the same fixed default string.
                    RegistryKey HPSFKey = Registry.LocalMachine.OpenSubKey("Software\\" + Set64BitPath() + "HP\\HPActiveSupport");
                    return (string)HPSFKey.GetValue("Version", "9.3.141.0");
                }
                catch
                {
                    return "9.3.141.0";
                }
            }
        }

        public static string HPSAPatchVersion
        {
            get
            {
                try
                {
                    RegistryKey HPSFKey = Registry.LocalMachine.OpenSubKey("Software\\" + Set64BitPath() + "MellaDor\\HPActiveSupport");
                    return (string)HPSFKey.GetValue("PatchVersion", HPSAVersion);
                }
                catch
                {
                    return "0.0.0.0";
                }
            }
        }

        /// <summary>
        /// Starts false and is not changed anywhere in this class.
        /// </summary>
        internal static bool HPSAPatchInstalled = false;

        /// <summary>
        /// Full path name
        /// </summary>
        public static string HPSAExecutablePath
        {
            get
            {
                // Relies on the trailing backslash in HPSAPath; if HPSAPath were null, string
                // concatenation would treat it as empty and the result would be just HPSF.exe.
                return HPSAPath + @"HPSF.exe";
            }
        }

        public static bool IsHPSAInstalled
        {
            get
            {
                // Requires both the HPSF registry key and the executable on disk; either one alone
                // returns false. Registry key names are case-insensitive, so SOFTWARE here opens
                // the same key as Software elsewhere.
                RegistryKey HPSFKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + Set64BitPath() + "MellaDor\\HPActiveSupport\\HPSF");
                bool existed = File.Exists(HPSAExecutablePath);
                if (HPSFKey != null && existed)
                {
                    return true;
                }
                return false;
            }
        }

        public static int AutoInstall
        {
            get
            {
                // ForceUpdate overrides every stored setting and returns the Enforced value
                // without reading the registry or invoking anything.
                if (ForceUpdate)
                {
                    return (int)InstallType.Enforced;
                }
                try
                {
                    if (IsHPSA8OrHigher)
                    {
                        // For version 8 and later the value comes from DynamicInvoke.Invoke on the
                        // named type and method; a null result falls through to the registry read
                        // below instead of returning.
                        object retVal = DynamicInvoke.Invoke("HP.SupportFramework.Common", "HP.SupportFramework.Common.AppProperties.SupportAssistantCommon", "AnalysisAutoInstall", null, null, false);
                        if (retVal != null)
                        {
                            string value = retVal.ToString();
                            // An empty result means None; any other text must be an integer, and a
                            // non-numeric one makes int.Parse throw into the catch, which also
                            // returns None.
                            if (string.IsNullOrEmpty(value))
                            {
                                return (int)InstallType.None;
                            }
                            else
                            {
                                return int.Parse(value);
                            }
                        }
                    }
                    // Registry fallback: the Install value defaults to -1, so a key without it
                    // returns -1 rather than None, while a missing key throws inside the using and
                    // ends in None.
                    using (RegistryKey HPHCKey = Registry.LocalMachine.OpenSubKey("Software\\" + Set64BitPath() + @"MellaDor\HPActiveSupport\HPHC"))
                        return Convert.ToInt32((string)HPHCKey.GetValue("Install", "-1"));
                }
                catch
                {

                }
                // Reached only after an exception, since every successful path above returns
                // earlier.
                return (int)InstallType.None;
            }
        }

        /// <summary>
        /// Return true if a network interface is established and ready; otherwise, false
        /// </summary>
        public static bool IsNetworkAvailable
        {
            get
            {
                // Cheap system-wide check first; when the system reports no network at all, the
                // interfaces are never enumerated.
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    return false;
                }
                else
                {
                    NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (NetworkInterface net in nics)
                    {
                        // An interface counts only if it is up, is neither loopback nor tunnel,
                        // has no virtual in its name or description and no bluetooth in its
                        // description, compared in lower case. The first match returns true, so a
                        // machine with only a virtual adapter up returns false.
                        if (net.OperationalStatus == OperationalStatus.Up
                            && net.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && net.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                            && !net.Description.ToLower().Contains("virtual") 
                            && !net.Name.ToLower().Contains("virtual")
                            && !net.Description.ToLower().Contains("bluetooth"))
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Link demand: under code access security, the immediate caller must hold the permission
        /// to control threads before this method can be linked.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, ControlThread = true)]
        internal static int RunProcess(string path, bool hideWindow = true, string args = "", int timeout = 0, bool checkHPSign = true, bool useShellExecute = true, string workingDirectory = "")
        {
            // Checks run in a fixed order and stop at the first failure, each returning its own
            // StatusCodeEnum value. The order is file exists, signature (skipped when checkHPSign
            // is false), file name format, then arguments. Only after all pass is the process
            // started.
            if (File.Exists(path))
            {
                // WinTrust.VerifyHPSignature decides the signature check; on failure the path is
                // logged only when debug logging is on.
                if (checkHPSign && !WinTrust.VerifyHPSignature(path))
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("File not signed: " + path);
                    }
                    return (int)StatusCodeEnum.FILE_SIGN_NOT_FOUND;
                }
                // FileNameValidator and FieldValidator decide what counts as a valid path and
                // argument string; the default empty args string goes through the argument check
                // as well.
                if (!FileNameValidator.IsValidFileFormat(path))
                {
                    return (int)StatusCodeEnum.FILE_NAME_NOT_VALID;
                }
                if (!FieldValidator.IsValidCommandLineArgs(args))
                {
                    return (int)StatusCodeEnum.INVALID_ARGUMENTS;
                }
                try
                {
                    ProcessStartInfo processInfo = new ProcessStartInfo();
                    processInfo.FileName = path;
                    processInfo.Arguments = args;
                    processInfo.UseShellExecute = useShellExecute;

                    // http://support.microsoft.com/kb/2035264
                    // Perform a string assignment instead of a PathSearch.SearchPathForDirectory 
                    // call. The parser shouldn¨C¨“t need to operate on unvalidated file system paths
                    if (string.IsNullOrEmpty(processInfo.WorkingDirectory))
                    {
                        // A new ProcessStartInfo has an empty working directory, so the caller's
                        // workingDirectory is applied here; its default empty string keeps the
                        // default directory.
                        processInfo.WorkingDirectory = workingDirectory;
                    }
                    if (Path.DirectorySeparatorChar != '\\')
                    {
                        // Mono finds a program's assemblies only through paths with its own separators.
                        processInfo.FileName = path.Replace('\\', Path.DirectorySeparatorChar);
                        // Both FileName and WorkingDirectory are rewritten, so a path like
                        // Modules\VelriFen.exe becomes Modules/VelriFen.exe on a host whose
                        // separator is /.
                        processInfo.WorkingDirectory = processInfo.WorkingDirectory.Replace('\\', Path.DirectorySeparatorChar);
                    }

                    if (hideWindow)
                    {
                        // Hiding sets both CreateNoWindow and a Hidden window style;
                        // CreateNoWindow matters for direct starts, while the window style is what
                        // the shell honors when UseShellExecute is on.
                        processInfo.CreateNoWindow = true;
                        processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    }
                    Process process = Process.Start(processInfo);
                    // The timeout picks the waiting mode. 0 waits without limit and returns the
                    // exit code. A positive value waits that many milliseconds and returns
                    // COMMAND_TIMEOUT if the process is still running, leaving it running. A
                    // negative value returns Success right after the start.
                    if (timeout == 0)
                    {
                        process.WaitForExit();
                        return process.ExitCode;
                    }
                    else if (timeout > 0)
                    {
                        if (!process.WaitForExit(timeout))
                        {
                            return (int)StatusCodeEnum.COMMAND_TIMEOUT;
                        }
                        return process.ExitCode;
                    }
                    return (int)StatusCodeEnum.Success;
                }
                catch
                {
                    // Any exception from preparing or starting the process, or from reading its
                    // exit code, is reported as PROCCESS_RUN_FAIL rather than thrown.
                    return (int)StatusCodeEnum.PROCCESS_RUN_FAIL;
                }
            }
            else
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("RunProcess: file doesn't exist: " + path);
                }
                // Existence is tested before every other check, so a missing file reports
                // FILE_NOT_FOUND even when signature or arguments would also fail.
                return (int)StatusCodeEnum.FILE_NOT_FOUND;
            }
        }

        /// <summary>
        /// Finds the child named name under parentNode, creating it if absent, and sets its text.
        /// name is passed to SelectSingleNode as an XPath, so it must be a valid relative path.
        /// Without a parentNode, a new element is always created and returned unattached. xmlDoc is
        /// used only to create the element.
        /// </summary>
        internal static XmlNode AddOrUpdateXmlNode(ref XmlDocument xmlDoc, string name, string value = null, XmlNode parentNode = null)
        {
            XmlNode node = null;
            bool isExisted = false;
            if (parentNode != null)
            {
                node = parentNode.SelectSingleNode(name);
            }
            if (node == null)
            {
                node = xmlDoc.CreateElement(name);
            }
            else
            {
                isExisted = true;
            }
            // A null or empty value leaves existing text untouched, so this method can add or
            // update text but never clear it.
            if (value != null && !string.IsNullOrEmpty(value))
            {
                node.InnerText = value;
            }
            // Only a newly created node is appended, so an existing node keeps its position
            // instead of moving to the end of the parent.
            if (parentNode != null && !isExisted)
            {
                parentNode.AppendChild(node);
            }
            return node;
        }

        /// <summary>
        /// Returns true when the file is gone, including when it never existed. With retryIfFail, a
        /// first failure waits 3 seconds and tries once more, and only that second failure is
        /// logged. With retryIfFail false, a failure returns false at once without logging.
        /// </summary>
        internal static bool DeleteFile(string filePath, bool retryIfFail = true)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch
                {
                    if (retryIfFail)
                    {
                        // The Sleep blocks the calling thread, giving whatever holds the file time
                        // to release it before the single retry.
                        Thread.Sleep(3000);
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch (Exception e)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("Delete file fail: " + filePath);
                                DebugLog.LogDebugMessage(e.Message);
                            }
                            return false;
                        }
                        return true;
                    }
                    return false;
                }
            }
            // Reached when the file did not exist or the first delete succeeded.
            return true;
        }
        
        /// <summary>
        /// Move file
        /// </summary>
        /// <param name="sourcePath">Source path</param>
        /// <param name="desFile">Destination file, can be none existed one.</param>
        /// <returns>True or False</returns>
        internal static bool MoveFile(string sourcePath, string desFile)
        {
            // A missing source is not an error: the method returns true without touching the
            // destination.
            if (File.Exists(sourcePath))
            {
                string backupPath = string.Empty;
                if (File.Exists(desFile))
                {
                    // The backup name inserts _backup before the extension: C:\App\tool.exe
                    // becomes C:\App\tool_backup.exe, and a name without an extension just gets
                    // _backup appended.
                    backupPath = Path.ChangeExtension(desFile, null) + "_backup" + Path.GetExtension(desFile);
                    try
                    {
                        File.Move(desFile, backupPath);
                    }
                    catch
                    {
                        // If the existing file cannot be moved aside, for example because a
                        // _backup file already exists, no backup is tracked. The main move below
                        // then throws because the destination still exists, and false is returned.
                        backupPath = string.Empty;
                    }
                }
                try
                {
                    File.Move(sourcePath, desFile);
                }
                catch (Exception e)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(backupPath))
                        {
                            // Restores the original destination from the backup so a failed move
                            // leaves the old file where it was; a failure during this restore is
                            // ignored.
                            File.Move(backupPath, desFile);
                        }
                    }
                    catch { }
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("MoveFile exception: " + e.Message);
                    }
                    return false;
                }

                // After a successful move the backup is removed; if that delete fails, the _backup
                // file stays behind and the method still returns true.
                if (!string.IsNullOrEmpty(backupPath))
                {
                    try
                    {
                        File.Delete(backupPath);
                    }
                    catch { }
                }
            }
            return true;
        }

        /// <summary>
        /// A missing folder counts as success, and the recursive delete removes the whole tree. Any
        /// exception, including an invalid path rejected by the DirectoryInfo constructor, leads to
        /// one retry after a 3-second sleep. Only that second failure is logged and returns false.
        /// </summary>
        internal static bool DeleteFolder(string folderPath)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(folderPath);
                if (!di.Exists)
                {
                    return true;
                }
                Directory.Delete(folderPath, true);
                return true;
            }
            catch
            {
                Thread.Sleep(3000);
                try
                {
                    Directory.Delete(folderPath, true);
                }
                catch (Exception e)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Delete folder fail: " + folderPath);
                        DebugLog.LogDebugMessage(e.Message);
                    }
                    return false;
                }
                return true;
            }
        }

        internal static bool isTaskRunning(string name)
        {
            // GetProcessesByName expects the name without its .exe extension, so callers pass, for
            // example, VelriFen rather than VelriFen.exe.
            Process[] process = Process.GetProcessesByName(name);
            // When the separator is /, managed programs run as mono or mono-sgen processes. Those
            // are added when /proc/<id>/cmdline contains name plus .exe. The current process is
            // excluded by id, and a process that exits while being read (IOException) is skipped.
            if (Path.DirectorySeparatorChar == '/')
            {
                // Mono names the other managed programs "mono": their command line holds the program
                int self = Process.GetCurrentProcess().Id;
                process = process.Concat(Process.GetProcessesByName("mono").Concat(Process.GetProcessesByName("mono-sgen")).Where(p =>
                {
                    try { return p.Id != self && File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(name + ".exe"); }
                    catch (IOException) { return false; }
                })).ToArray();
            }
            // Number of matches that counts as running: one for most names, two for VelriFen and
            // DrariRix, compared ignoring case. When the current process runs as VelriFen on
            // Windows it is among its own matches, so a second one is needed to mean another
            // instance.
            int processCount=1;
            if (String.Compare(name,"VelriFen",true) == 0 || String.Compare(name, "DrariRix", true) == 0)
            {
                processCount = 2;
            }
            // Example: two VelriFen processes give true and one gives false, while a single
            // process of any other name gives true.
            if (process != null && process.Length >= processCount)
            {
                return true;
            }
            return false;
        }

        internal static bool IsFakeHPSF()
        {
            if (new Version(RegistryHelper.GetValueAsString(RegPaths.Local_SELRERIX, "Version", false, "0.0.0.0")) > new Version("12.7.27.15")
                    && new Version(HPSAVersion) < new Version("8.5.0.0"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds an Allow rule giving the built-in Users group full control of the file while
        /// keeping existing rules. Only PlatformNotSupportedException is swallowed; errors such as
        /// a missing file or denied access propagate to the caller.
        /// </summary>
        internal static void AddFileSecurity(string fileFullName)
        {
            FileInfo treeFile = new FileInfo(fileFullName);

            // Uses the well-known SID rather than a group name, so the rule targets the same group
            // on systems where the Users group has a localized name.
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

            try
            {
                FileSecurity securityTreeFileInfo = treeFile.GetAccessControl();
                // AddAccessRule only changes the in-memory security object; nothing is written to
                // the file until SetAccessControl on the next line.
                securityTreeFileInfo.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));
                treeFile.SetAccessControl(securityTreeFileInfo);
            }
            catch (PlatformNotSupportedException)
            {
                // a host without NTFS access lists (Mono) leaves the file as it is
            }
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, ControlThread = true)]
        internal static bool KillTask(string name, bool killProcessTree=true, bool waitForExit = true)
        {
            try
            {
                // Double quotes are stripped from name and the result is wrapped in quotes, so the
                // image name stays a single taskkill argument even with spaces; a null name
                // becomes an empty quoted string.
                string imageName = "\"" + (name ?? string.Empty).Replace("\"", string.Empty) + "\"";
                // taskkill gets /F to force termination and /IM to match by image name;
                // killProcessTree adds /T so child processes are ended as well.
                Process booting = Process.Start(new ProcessStartInfo()
                {
                    FileName = @"taskkill",
                    Arguments = killProcessTree ? "/T /F /IM " + imageName : "/F /IM " + imageName,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                // The result only reports that taskkill started: true is returned whatever
                // taskkill's exit code, even if no process matched, and false means starting it
                // threw. With waitForExit false, the targets may still be running when this
                // returns.
                if (waitForExit)
                {
                    booting.WaitForExit();
                }
                return true;
            }
            catch
            { }
            return false;
        }

        public static bool IsHPMachine
        {
            get
            {
                // Test override: an IsHPPC value equal to false, ignoring case, forces false
                // before any WMI query; any other value, or none, falls through to the
                // manufacturer check.
                RegistryKey HPSATestKey = Registry.LocalMachine.OpenSubKey("Software\\" + Set64BitPath() + "MellaDor\\HPSATest");
                if (HPSATestKey != null && HPSATestKey.GetValue("IsHPPC") != null && String.Compare(HPSATestKey.GetValue("IsHPPC").ToString(), "false", true) == 0)
                {
                    return false;
                }

                bool isHP = false;
                string manufacturer = GetManufacturer();
                if (!string.IsNullOrEmpty(manufacturer))
                {
                    // The lower-cased manufacturer name must contain the vendor token with spaces
                    // on both sides after its first character, start with that token, or contain
                    // one of the other listed names. An empty or null name from GetManufacturer
                    // returns false.
                    manufacturer = manufacturer.ToLower();
                    if (manufacturer.IndexOf(" hp ", 0, manufacturer.Length) > 0
                        || manufacturer.IndexOf("mellador") > -1
                        || manufacturer.IndexOf("mellador") > -1
                        || manufacturer.StartsWith("hp")
                        || manufacturer.IndexOf("compaq") > -1)
                    {
                        isHP = true;
                    }
                }
                return isHP;
            }
        }

        internal static string GetManufacturer()
        {
            // Takes the Manufacturer property of the first Win32_ComputerSystem instance from WMI.
            // A query failure is logged in debug mode and leaves the empty string, and a null
            // property value is returned as null. The searcher is disposed in finally on every
            // path.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select Manufacturer from Win32_ComputerSystem");
            string manufacturer = string.Empty;

            try
            {
                foreach (ManagementObject wmi in searcher.Get())
                {
                    manufacturer = (string)wmi["Manufacturer"];
                    break;
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("exception trying to get GetManufacturer: " + e.Message);
                }
            }
            finally
            {
                searcher.Dispose();
            }
            return manufacturer;
        }

        /// <summary>
        /// Reports whether the machine booted after the time stored in LastUpdaterRunTime under
        /// RegPaths.Local_SELRERIX. Example: a boot at 09:00 with a stored run at 08:30 gives true,
        /// while a stored run at 10:00 gives false.
        /// </summary>
        public static bool IsSystemRestarted()
        {
            try
            {
                // If WMI returns no instance, the boot time stays DateTime.MinValue, so any stored
                // run time makes the result false.
                DateTime lastBootUpTime = new DateTime();
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem WHERE Primary='true'"));
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // ManagementDateTimeConverter turns the WMI date string into a DateTime so it
                    // can be compared with the stored run time.
                    lastBootUpTime = ManagementDateTimeConverter.ToDateTime(queryObj.Properties["LastBootUpTime"].Value.ToString());
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("LastBootUpTime: " + lastBootUpTime.ToString());
                    }
                    break;
                }
                searcher.Dispose();
                
                string lastRuntime = RegistryHelper.GetValueAsString(RegPaths.Local_SELRERIX, "LastUpdaterRunTime", false, null);
                // No stored run time is treated as a restart and returns true.
                if (string.IsNullOrEmpty(lastRuntime))
                {
                    return true;
                }
                else
                {
                    // The stored string must parse under the invariant culture; a value that does
                    // not parse throws into the catch, which also returns true.
                    DateTime lastRuntimeDate = DateTime.Parse(lastRuntime, CultureInfo.InvariantCulture);
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("LastRunTime: " + lastRuntimeDate.ToString());
                    }
                    return lastBootUpTime > lastRuntimeDate;
                }
            }
            catch { }
            // Reached only after an exception, so every failure, whether from WMI or the registry,
            // counts as a restart.
            return true;
        }
        
        public static string CIPOptin
        {
            get
            {
                // Returns the CIPOptin string, or an empty string when the key or value is
                // missing; a non-string value makes the cast throw, since this getter has no
                // catch.
                RegistryKey hpsfKey = Registry.LocalMachine.OpenSubKey(@"Software\" + Set64BitPath() + @"MellaDor\HPActiveSupport\HPSF");
                if (hpsfKey != null)
                {
                    return (string)hpsfKey.GetValue("CIPOptin", "");
                }
                return "";
            }
        }

    }
}
