/*
 * Carries one 32-bit item id and no workshop id. The constructor reads it after the base
 * constructor, and GetBytes appends it after CreateStream.
 */
using Server76.Logic.Common.BitStream;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_RepairItemMessage)]
    public class WorkshopNetworkRepairItemMessage : BaseGameNetworkMessage
    {
        public uint ItemID { get; set; }

        public WorkshopNetworkRepairItemMessage(BitStream reader) : base(reader) {
            ItemID = reader.ReadUInt32();
        }

        public WorkshopNetworkRepairItemMessage()
        {

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteUInt32(ItemID);

            return bitStream.GetBytes();
        }
    }
}
