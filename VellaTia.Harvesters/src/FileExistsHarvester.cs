/*
 * Checks, for each template's match, whether that template's FileName exists under the Program
 * Files folder and records one "name: yes" or "name: no" line per match. The lines go into a
 * single HarvestedFile named "File", which is yielded once. The private helpers can list files
 * from Files under a directory, gather every file in a directory tree, or merge new names into
 * Files.
 */
namespace VellaTia.Harvesters
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.IO;
    using VellaTia.Common;
    using IXVEVO.SupportFramework.Common.Utilities;

    /// <summary>
    /// Writes one report listing, for each template match, whether that template's file exists
    /// under Program Files.
    /// </summary>
    public class FileExistsHarvester : IHarvester
    {
        public IEnumerable<string> Files { get; set; }

        public IEnumerable<HarvestedFile> HarvestFiles(string productInstance, IEnumerable<TemplateFile> templateFiles)
        {
            var allFileInfo = new StringBuilder();
            // Declared outside the loops, so RelativePath below gets the last path built, or an
            // empty string when no template has any matches.
            string filePath = string.Empty;

            // A null templateFiles throws on enumeration; an empty one still yields a file with
            // empty text.
            foreach (var file in templateFiles)
            {
                string fileName = file.FileName;
                foreach (var request in file.Matches.Matches)
                {
                    // Under a 32-bit process on 64-bit Windows this resolves to the x86 Program
                    // Files folder.
                    filePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    // For example, a folder of "C:\Program Files" and a FileName of "App\log.txt"
                    // give "C:\Program Files\App\log.txt".
                    filePath = string.Format("{0}\\{1}", filePath, fileName);

                    if (File.Exists(filePath))
                    {
                        // Every match in a template gets the same answer because only the
                        // template's FileName is checked.
                        allFileInfo.AppendFormat("{0}: yes\n", request.Name);
                    }
                    else
                    {
                        allFileInfo.AppendFormat("{0}: no\n", request.Name);
                    }
                }
            }

            // This file is built even when nothing was checked, so a caller always receives
            // exactly one result.
            HarvestedFile fileMatch = new HarvestedFile
            {
                Filename = "File",
                RelativePath = filePath,
                Text = allFileInfo.ToString()
            };

            yield return fileMatch;
        }

        /// <summary>
        /// Returns a FileInfo for each name in Files that exists when joined to sourceDir, in the
        /// order of Files; a null Files throws.
        /// </summary>
        private List<System.IO.FileInfo> HarvestFileList(string sourceDir)
        {
            List<System.IO.FileInfo> fileInfoList = new List<System.IO.FileInfo>();
            string pathToFile = string.Empty;
            foreach (string file in this.Files)
            {
                pathToFile = Path.Combine(sourceDir, file);
                if (File.Exists(pathToFile))
                {
                    fileInfoList.Add(new System.IO.FileInfo(pathToFile));
                }
            }

            return fileInfoList;
        }

        /// <summary>
        /// Recurses into subdirectories first, so files from deeper folders come before the
        /// directory's own files. An access error from GetDirectories or GetFiles is not caught.
        /// </summary>
        private List<System.IO.FileInfo> HarvestAllFiles(System.IO.DirectoryInfo directory)
        {
            List<System.IO.FileInfo> fileInfoList = new List<System.IO.FileInfo>();
            DirectoryInfo[] directories = directory.GetDirectories();
            foreach (DirectoryInfo subDir in directories)
            {
                fileInfoList.AddRange(this.HarvestAllFiles(subDir));
            }

            System.IO.FileInfo[] files = directory.GetFiles();
            foreach (System.IO.FileInfo fileInfo in files)
            {
                fileInfoList.Add(fileInfo);
            }

            return fileInfoList;
        }

        /// <summary>
        /// Duplicates are found with a case-sensitive List.Contains. An empty or null Files is
        /// replaced by filesToAdd as given, without copying.
        /// </summary>
        private void CombineFiles(IEnumerable<string> filesToAdd)
        {
            if (this.Files == null || !this.Files.Any())
            {
                this.Files = filesToAdd;
                return;
            }

            List<string> existingFiles = this.Files.ToList();
            foreach (string file in filesToAdd)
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
