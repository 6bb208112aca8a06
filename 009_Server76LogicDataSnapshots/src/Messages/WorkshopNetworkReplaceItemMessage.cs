/*
 * Serializes four 32-bit values: workshop id, item id, replacement form id and new base object id,
 * read and written in that order. Nothing here validates them, so zero or unknown ids pass through
 * as they are.
 */
using Server76.Logic.Common.BitStream;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_ReplaceItemMessage)]
    public class WorkshopNetworkReplaceItemMessage : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }
        public uint ItemID { get; set; }
        public uint ReplacementFormID { get; set; }
        public uint NewBaseObjectID { get; set; }

        public WorkshopNetworkReplaceItemMessage(BitStream reader) : base(reader) {
            WorkshopID = reader.ReadUInt32();
            ItemID = reader.ReadUInt32();
            ReplacementFormID = reader.ReadUInt32();
            NewBaseObjectID = reader.ReadUInt32();
        }

        public WorkshopNetworkReplaceItemMessage()
        {

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteUInt32(WorkshopID);
            bitStream.WriteUInt32(ItemID);
            bitStream.WriteUInt32(ReplacementFormID);
            bitStream.WriteUInt32(NewBaseObjectID);

            return bitStream.GetBytes();
        }
    }
}
