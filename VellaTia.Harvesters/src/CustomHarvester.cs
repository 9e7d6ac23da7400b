/*
 * Yields each listed file's name and full text as a harvested file, after merging in the template
 * file names. HarvestFiles is an iterator, so the merge runs only when enumeration starts. The
 * merge replaces Files, so later calls see the combined list. Neither the productInstance argument
 * nor the ProductInstance property is read by this method.
 */
namespace VellaTia.Harvesters
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using VellaTia.Common;
    using IXVEVO.SupportFramework.Common.Utilities;

    public class CustomHarvester : IHarvester
    {
        public CustomHarvester(IEnumerable<string> logFilepaths)
        {
            this.Files = logFilepaths;
        }

        public string ProductInstance { get; set; }

        public IEnumerable<string> Files { get; set; }

        public IEnumerable<HarvestedFile> HarvestFiles(string productInstance, IEnumerable<TemplateFile> templateFiles)
        {
            if (templateFiles != null && templateFiles.Any())
            {
                this.CombineFiles(templateFiles.Select(t => t.FileName));
            }

            foreach (var filepath in this.Files)
            {
                // A null entry ends the whole harvest, so no entries after it are read.
                if (filepath == null)
                {
                    yield break;
                }

                var myUri = new Uri(filepath);
                var fileinfo = new FileInfo(myUri.LocalPath);
                if (!fileinfo.Exists)
                {
                    // A missing file also ends the harvest, as does an access-denied read below,
                    // rather than skipping to the next entry.
                    yield break;
                }

                string fileText;
                try
                {
                    fileText = File.ReadAllText(myUri.LocalPath);
                }
                catch (UnauthorizedAccessException e)
                {
                    DebugLog.LogDebugMessage(string.Format("Unable to access file '{0}': {1}", myUri.LocalPath, e));
                    yield break;
                }

                var customFile = new HarvestedFile
                {
                   Filename = fileinfo.Name, Text = fileText
                };
                yield return customFile;
            }
        }

        /// <summary>
        /// Appends only names not already present, compared with case-sensitive string equality.
        /// For example, Files {a.log, b.log} plus {b.log, c.log} gives {a.log, b.log, c.log}. A
        /// null or empty Files is replaced outright by the new names.
        /// </summary>
        private void CombineFiles(IEnumerable<string> filesToAdd)
        {
            if (this.Files == null || !this.Files.Any())
            {
                this.Files = filesToAdd;
                return;
            }

            var existingFiles = this.Files.ToList();
            foreach (var file in filesToAdd)
            {
                if (!existingFiles.Contains(file))
                {
                    existingFiles.Add(file);
                }
            }

            this.Files = existingFiles.ToArray();
        }
    }
}
