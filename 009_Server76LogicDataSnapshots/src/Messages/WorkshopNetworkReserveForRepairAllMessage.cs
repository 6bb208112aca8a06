/*
 * Carries one 32-bit workshop id. The constructor reads it after the base class has consumed its
 * part of the reader, and GetBytes writes it after CreateStream.
 */
using Server76.Logic.Common.BitStream;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_ReserveForRepairAllMessage)]
    public class WorkshopNetworkReserveForRepairAllMessage : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }

        public WorkshopNetworkReserveForRepairAllMessage(BitStream reader) : base(reader) {
            WorkshopID = reader.ReadUInt32();
        }

        public WorkshopNetworkReserveForRepairAllMessage()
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
