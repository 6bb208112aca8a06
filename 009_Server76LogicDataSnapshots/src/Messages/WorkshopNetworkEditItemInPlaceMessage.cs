/*
 * Serializes three 32-bit values in the same order on read and write: workshop id, server item id
 * and the form id of the mod to apply. A new field must be added at the same position on both
 * sides, or later fields shift.
 */
using Server76.Logic.Common.BitStream;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_EditItemInPlaceMessage)]
    public class WorkshopNetworkEditItemInPlaceMessage : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }
        public uint ServerItemID { get; set; }
        public uint ModToApplyFormID { get; set; }

        public WorkshopNetworkEditItemInPlaceMessage(BitStream reader) : base(reader) {
            WorkshopID = reader.ReadUInt32();
            ServerItemID = reader.ReadUInt32();
            ModToApplyFormID = reader.ReadUInt32();
        }

        public WorkshopNetworkEditItemInPlaceMessage()
        {

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteUInt32(WorkshopID);
            bitStream.WriteUInt32(ServerItemID);
            bitStream.WriteUInt32(ModToApplyFormID);

            return bitStream.GetBytes();
        }
    }
}
