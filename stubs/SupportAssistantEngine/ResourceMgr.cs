// Stand-in for the support app's engine (not part of the product): its resource manager lists
// the diagnostic tools installed as keys under HKLM\SOFTWARE\MellaDor\HPActiveSupport\Resources
// (values Target, Internet, ProductTypes: the product types a tool serves, e.g. "1,5").
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;

namespace HP.SupportAssistant.Engine.Resources
{
    public class ToolResource
    {
        public string Target { get; set; }
        public string Internet { get; set; }
    }

    public class DiagnosticTool
    {
        public string Name { get; set; }
        public ToolResource Resource { get; set; }
    }

    public class ResourceMgr
    {
        public static ResourceMgr Instance { get; } = new ResourceMgr();

        public IList LoadDiagnosticTools(string serialNumber, string productType, bool isRemote)
        {
            var tools = new List<DiagnosticTool>();
            using (RegistryKey resources = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MellaDor\HPActiveSupport\Resources"))
            {
                foreach (string name in resources == null ? new string[0] : resources.GetSubKeyNames())
                {
                    using (RegistryKey tool = resources.OpenSubKey(name))
                    {
                        string types = "," + tool.GetValue("ProductTypes", string.Empty) + ",";
                        if (types.Contains("," + productType + ","))
                        {
                            tools.Add(new DiagnosticTool
                            {
                                Name = (string)tool.GetValue("Name", name),
                                Resource = new ToolResource { Target = (string)tool.GetValue("Target", "0"), Internet = (string)tool.GetValue("Internet", "0") }
                            });
                        }
                    }
                }
            }
            return tools;
        }
    }
}
