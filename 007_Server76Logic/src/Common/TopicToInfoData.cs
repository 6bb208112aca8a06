/*
 * Maps a topic FormID to its list of info IDs; the key can only be set from inside this assembly.
 */
using System.Collections.Generic;
using Server76.Common;
using Server76.Common.Storage;
namespace Server76.Logic.Common
{
    public class TopicToInfoData
    {
        [PrimaryKey]
        public uint FormID { get; internal set; }
        public List<uint> InfoId { get; set; } = new List<uint>();
    }
}
