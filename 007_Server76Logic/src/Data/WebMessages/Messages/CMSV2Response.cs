/*
 * Body of the v2 response: the game identity, the entries list and paging counters, which CMS sets
 * to 1 for its single entry.
 */
using System.Collections.Generic;

namespace Server76.Logic.Data.WebMessages.Messages
{
    public class CMSV2Response
    {
        public string language { get; set; }
        public string game_name { get; set; }
        public string game_uuid { get; set; }
        public List<CMSV2Entries> entries { get; set; }
        public int page { get; set; }
        public int from { get; set; }
        public int to { get; set; }
        public int size { get; set; }
        public int total { get; set; }
    }
}
