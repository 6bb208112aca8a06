/*
 * Serializes two 32-bit values, workshop id then item id. Both sides use this order after the base
 * class has handled the reader or created the stream.
 */
using Server76.Logic.Common.BitStream;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_RemoveItemMessage)]
    public class WorkshopNetworkRemoveItemMessage : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }
        public uint ItemID { get; set; }

        public WorkshopNetworkRemoveItemMessage(BitStream reader) : base(reader) {
            WorkshopID = reader.ReadUInt32();
            ItemID = reader.ReadUInt32();
        }

        public WorkshopNetworkRemoveItemMessage()
        {

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteUInt32(WorkshopID);
            bitStream.WriteUInt32(ItemID);

            return bitStream.GetBytes();
        }
    }
}
