/*
 * Carries a single 32-bit workshop id. The constructor reads it after the base constructor, and
 * GetBytes writes it after CreateStream.
 */
using Server76.Logic.Common.BitStream;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_RepairAllMessage)]
    public class WorkshopNetworkRepairAllMessage : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }

        public WorkshopNetworkRepairAllMessage(BitStream reader) : base(reader) { 
            WorkshopID = reader.ReadUInt32();
        }

        public WorkshopNetworkRepairAllMessage()
        {

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteUInt32(WorkshopID);

            return bitStream.GetBytes();
        }
    }
}
