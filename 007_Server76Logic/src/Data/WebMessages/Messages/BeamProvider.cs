/*
 * Serializable pair of one provider name and the list of ids it holds.
 */
using System.Collections.Generic;

namespace Server76.Logic.Data.WebMessages.Messages
{
    public class BeamProvider
    {
        public string provider { get; set; }
        public List<string> provider_ids { get; set; }
    }
}
