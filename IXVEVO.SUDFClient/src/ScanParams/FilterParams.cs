/*
 * Builds a list of filter strings that describe the local operating system from rule tables held
 * in an embedded resource. Create parses the resource into OSParams and reads the local product
 * name, OS version name, release ID and architecture. It picks one OSProfix name by exact match
 * and one OSProductName name by the largest word overlap. It then expands every OSRule whose Name
 * equals the chosen OSProfix into one string. The small classes above only carry the parsed
 * tables.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using IXVEVO.SUDFClient.Common;

namespace IXVEVO.SUDFClient.ScanParams
{
    /// <summary>
    /// Create takes Name from the first entry whose Value equals the local product name or the OS
    /// version name, ignoring case.
    /// </summary>
    public class OSProfix
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Create takes Name from the entry whose Value shares the most space-separated words with
    /// either local input.
    /// </summary>
    public class OSProductName
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Mapping is an ordered token list: the four known token names are replaced by detected
    /// values, and any other token is copied as it stands.
    /// </summary>
    public class OSRule
    {
        public string Name { get; set; }
        public List<string> Mapping { get; set; }
    }

    public class OSParams
    {
        public List<OSProfix> OSProfixs { get; set; }
        public List<OSProductName> OSProductNames { get; set; }
        public List<OSRule> OSRules { get; set; }
    }

    internal class OSParamsCreator
    {
        internal List<string> Create()
        {
            List<string> filterList = new List<string>();
            // Only CR-LF pairs are stripped before parsing; lone LF characters stay.
            string filters = Encoding.UTF8.GetString(Resource.OSParams).Replace("\r\n", string.Empty);
            // Text before the first '{' is dropped. If there is no '{', IndexOf returns -1 and
            // Substring throws ArgumentOutOfRangeException.
            OSParams osParams = SerializeUtil.Deserialize<OSParams>(filters.Substring(filters.IndexOf("{")));
            List<string> inputList = SetInput();
            string OSProfix = string.Empty;
            string OSArchitecture = string.Empty;
            string OSType = string.Empty;
            string OSVersion = string.Empty;

            OSArchitecture = GetLocalArchitecture();
            OSVersion = GetLocalReleaseID();

            // The break makes the first matching entry win; with no match OSProfix stays empty.
            foreach (var item in osParams.OSProfixs)
            {
                var result = inputList.Find(o => o.Equals(item.Value, System.StringComparison.InvariantCultureIgnoreCase));
                if (result != null)
                {
                    OSProfix = item.Name;
                    break;
                }
            }
            // Only a strictly higher count replaces the current choice, so ties keep the earlier
            // entry. Example: input "Windows 10 Pro" scores 2 against "Windows 10" and 3 against
            // "Windows 10 Pro", so the latter wins.
            int count = 0;
            foreach (var item in osParams.OSProductNames)
            {
                foreach (var input in inputList)
                {
                    var thesameWordCount = GetTheSameWordCount(input, item.Value);
                    if (thesameWordCount > 0 && string.IsNullOrEmpty(OSType))
                        OSType = item.Name;
                    if (thesameWordCount > count)
                    {
                        OSType = item.Name;
                        count = thesameWordCount;
                    }
                }
            }

            // FindAll returns an empty list, not null, when nothing matches, and the method then
            // returns an empty list.
            var osRules = osParams.OSRules.FindAll(o => o.Name.Equals(OSProfix, System.StringComparison.InvariantCultureIgnoreCase));
            if (osRules != null && osRules.Count > 0)
            {
                foreach (var item in osRules)
                {
                    var filter = string.Empty;
                    foreach (var mapping in item.Mapping)
                    {
                        string value = string.Empty;
                        switch (mapping)
                        {
                            case "OSProfix":
                                value = OSProfix;
                                break;
                            case "OSType":
                                value = OSType;
                                break;
                            case "OSArchitecture":
                                value = OSArchitecture;
                                break;
                            case "OSVersion":
                                value = OSVersion;
                                break;
                            default:
                                value = mapping;
                                break;
                        }
                        // An empty value clears everything built so far for this rule, but later
                        // tokens are still appended. Example: [OSProfix, "_", OSVersion] with an
                        // empty OSVersion yields "", which is not added.
                        if (string.IsNullOrEmpty(value))
                        {
                            filter = string.Empty;
                        }
                        else
                        {
                            filter += value;
                        }
                    }
                    if (!string.IsNullOrEmpty(filter))
                    {
                        filterList.Add(filter);
                    }
                }
            }

            return filterList;
        }

        /// <summary>
        /// Counts matching word pairs, not distinct words: "a b a" against "a" gives 2. An empty or
        /// null pattern gives 0, and empty words left by doubled spaces match each other.
        /// </summary>
        private int GetTheSameWordCount(string pattern, string content)
        {
            int count = 0;

            if (!string.IsNullOrEmpty(pattern))
            {
                string[] patterns = pattern.Split(' ');
                string[] contents = content.Split(' ');
                foreach (var p in patterns)
                {
                    foreach (var c in contents)
                    {
                        if (p.Equals(c, System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            count++;
                        }
                    }
                }
            }

            return count;
        }

        private List<string> SetInput()
        {
            return new List<string>(){
                GetLocalOSProductName(),
                GetLocalOSVersion()
            };
        }

        private string GetLocalOSVersion()
        {
            return Common.OSInformation.OSVersionName;
        }

        private string GetLocalReleaseID()
        {
            return Common.OSInformation.ReleaseID;
        }

        private string GetLocalArchitecture()
        {
            return Common.OSInformation.Architecture;
        }

        private string GetLocalOSProductName()
        {
            return Common.OSInformation.OSProductName;
        }
    }

}
