namespace VellaTia.Common
{
    /// <summary>
    /// One harvested file: its name, the folder it came from and its text.
    /// </summary>
    public class HarvestedFile
    {
        public string Filename { get; set; }

        public string RelativePath { get; set; }

        public string Text { get; set; }
    }
}
