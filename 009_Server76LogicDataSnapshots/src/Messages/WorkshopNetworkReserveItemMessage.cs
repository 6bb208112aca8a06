/*
 * Serializes a 32-bit item id followed by a 16-bit operation code, in that order on both read and
 * write. The code is passed through as a raw ushort with no range check.
 */
using Server76.Logic.Common.BitStream;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_ReserveItemMessage)]
    public class WorkshopNetworkReserveItemMessage : BaseGameNetworkMessage
    {
        public uint ItemID { get; set; }
        public ushort Operation { get; set; }

        public WorkshopNetworkReserveItemMessage(BitStream reader) : base(reader) {
            ItemID = reader.ReadUInt32();
            Operation = reader.ReadUInt16();
        }

        public WorkshopNetworkReserveItemMessage()
        {

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteUInt32(ItemID);
            bitStream.WriteUInt16(Operation);

            return bitStream.GetBytes();
        }
    }
}
