using System.Collections.Generic;

namespace VellaTia.Common
{
    public class MatchDataCollection
    {
        public List<MatchData> Matches { get; set; }
    }
}
