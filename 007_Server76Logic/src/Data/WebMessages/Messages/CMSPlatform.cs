/*
 * The v1 status block: a message, a numeric code and the list of response entries.
 */
using System.Collections.Generic;

namespace Server76.Logic.Data.WebMessages.Messages
{
    public class CMSPlatform
    {
        public string message { get; set; }
        public int code { get; set; }
        public List<CMSResponse> response { get; set; }
    }
}
