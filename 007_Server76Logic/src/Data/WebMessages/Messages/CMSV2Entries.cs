/*
 * One v2 entry. body carries the inner payload as serialized JSON text, and platform lists the
 * targets, which CMS sets to just "ALL".
 */
using System.Collections.Generic;

namespace Server76.Logic.Data.WebMessages.Messages
{
    public class CMSV2Entries
    {
        public string ctime { get; set; }
        public string utime { get; set; }
        public int version { get; set; }
        public string message_id { get; set; }
        public string entry_title { get; set; }
        public string body { get; set; }
        public List<string> platform { get; set; }
    }
}
