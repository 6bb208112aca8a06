/*
 * Carries four 32-bit values for an item pickup. The wire order is Count, ItemId, FormID,
 * EntityId, which differs from the order the properties are declared in.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestPickUpItemMsg)]
    public class RequestPickUpItemMsg : BaseGameNetworkMessage
    {
        public uint FormID { get; set; }
        public uint ItemId { get; set; }
        public uint EntityId { get; set; }
        public uint Count { get; set; }

        public RequestPickUpItemMsg(BitStream reader) : base(reader)
        {
            // The layout is fixed by this constructor, not by the property declarations, and
            // GetBytes repeats the same sequence. All four fields are uint, so reordering either
            // side would break round trips without causing any parse error.
            Count = reader.ReadUInt32();
            ItemId = reader.ReadUInt32();
            FormID = reader.ReadUInt32();
            EntityId = reader.ReadUInt32();
        }
        
        public RequestPickUpItemMsg() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            
            writer.WriteUInt32(Count);
            writer.WriteUInt32(ItemId);
            writer.WriteUInt32(FormID);
            writer.WriteUInt32(EntityId);
            
            return writer.GetBytes();
        }
    }
}
