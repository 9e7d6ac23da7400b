namespace VellaTia.Common
{
    /// <summary>
    /// The label of one value that a harvester reports.
    /// </summary>
    public class MatchData
    {
        public string Name { get; set; }
    }
}
