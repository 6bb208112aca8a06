/*
 * Holds a quest alias entry as four 32-bit values: alias id, form id, display-message form id and
 * entity id. The stream constructor reads them and WriteBytes writes them in the same order, 128
 * bits in all.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Models
{
    public class Alias : ObjectToStringBase
    {
        public uint AliasId { get; set; }
        public uint FormID { get; set; }
        public uint RefDisplayMessageFormID { get; set; }
        public uint EntityId { get; set; }

        public Alias() { }

        public Alias(BitStream reader)
        {
            AliasId = reader.ReadUInt32();
            FormID = reader.ReadUInt32();
            RefDisplayMessageFormID = reader.ReadUInt32();
            EntityId = reader.ReadUInt32();
        }
        public void WriteBytes(BitStream bs)
        {
            bs.WriteUInt32(AliasId);
            bs.WriteUInt32(FormID);
            bs.WriteUInt32(RefDisplayMessageFormID);
            bs.WriteUInt32(EntityId);
        }
    }
}
