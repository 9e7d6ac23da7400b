namespace VellaTia.Common
{
    /// <summary>
    /// One entry of a harvester template: the file (LEDM path, registry "Key\Value", file name)
    /// that the harvester named by SourceName reads, and the named values to report from it.
    /// </summary>
    public class TemplateFile
    {
        public string SourceName { get; set; }

        public string FileName { get; set; }

        public MatchDataCollection Matches { get; set; }
    }
}
