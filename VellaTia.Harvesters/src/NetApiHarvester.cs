/*
 * Reports facts about the running process's environment instead of reading a product. It builds
 * one HarvestedFile named "Environment" whose text holds one "Label: value" line for each OS
 * version property, the runtime version parts and the processor count. Both arguments are ignored,
 * so the output is the same for any product instance or template list, and since the method is an
 * iterator the values are read only when enumerated.
 */
using System;
using System.Collections.Generic;
using VellaTia.Common;

namespace VellaTia.Harvesters
{
    public class NetApiHarvester : IHarvester
    {
        public string SourceName
        {
            get { return "netapi"; }
        }

        public IEnumerable<HarvestedFile> HarvestFiles(string productInstance,
                                                       IEnumerable<TemplateFile> templateFiles)
        {
            // Placeholders 0 to 14 line up, in order, with the 15 arguments below, so adding a
            // line means adding its argument at the matching position. Lines end with "\n"
            // whatever the platform's newline is.
            var envVarData = string.Format(
                "OS Version String: {0}\n" +
                "OS Service Pack: {1}\n" +
                "OS Platform: {2}\n" +
                "OS Version Build: {3}\n" +
                "OS Version Major: {4}\n" +
                "OS Version Major Revision: {5}\n" +
                "OS Version Minor: {6}\n" +
                "OS Version Minor Revision: {7}\n" +
                "OS Version Revision: {8}\n" +
                "CLR Version Build: {9}\n" +
                "CLR Version Major: {10}\n" +
                "CLR Version Major Revision: {11}\n" +
                "CLR Version Minor: {12}\n" +
                "CLR Version Minor Revision: {13}\n" +
                "Processor Count: {14}\n",
                Environment.OSVersion.VersionString,
                Environment.OSVersion.ServicePack,
                Environment.OSVersion.Platform,
                Environment.OSVersion.Version.Build,
                Environment.OSVersion.Version.Major,
                Environment.OSVersion.Version.MajorRevision,
                Environment.OSVersion.Version.Minor,
                Environment.OSVersion.Version.MinorRevision,
                Environment.OSVersion.Version.Revision,
                Environment.Version.Build,
                Environment.Version.Major,
                Environment.Version.MajorRevision,
                Environment.Version.Minor,
                Environment.Version.MinorRevision,
                Environment.ProcessorCount);

            // RelativePath stays null because the text does not come from a file location.
            var envVariableFile = new HarvestedFile
            {
                Filename = "Environment",
                RelativePath = null,
                Text = envVarData
            };

            yield return envVariableFile;
        }
    }
}
