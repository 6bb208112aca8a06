/*
 * Serializes three 32-bit fields: furniture form id, item id and quantity. The reader constructor
 * reads them and GetBytes writes them in that fixed order, after the base class has handled the
 * reader or created the stream. Reordering either side breaks the pairing.
 */
using Server76.Logic.Common.BitStream;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkbenchNet_RequestScrapItemMessage)]
    public class WorkbenchNetRequestScrapItemMessage : BaseGameNetworkMessage
    {
        public uint FurnitureFormID { get; set; }
        public uint ItemId { get; set; }
        public uint Quantity { get; set; }

        public WorkbenchNetRequestScrapItemMessage(BitStream reader) : base(reader) {
            FurnitureFormID = reader.ReadUInt32();
            ItemId = reader.ReadUInt32();
            Quantity = reader.ReadUInt32();
        }

        public WorkbenchNetRequestScrapItemMessage()
        {

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteUInt32(FurnitureFormID);
            bitStream.WriteUInt32(ItemId);
            bitStream.WriteUInt32(Quantity);

            return bitStream.GetBytes();
        }
    }
}
