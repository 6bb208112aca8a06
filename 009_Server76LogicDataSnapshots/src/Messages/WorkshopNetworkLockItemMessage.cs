/*
 * Serializes workshop id, item id and new lock level as three 32-bit values, read and written in
 * that order. NewLockLevel is sent as a full uint with no range check here, so any value passes
 * through unchanged.
 */
using Server76.Logic.Common.BitStream;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.WorkshopNetwork_LockItemMessage)]
    public class WorkshopNetworkLockItemMessage : BaseGameNetworkMessage
    {
        public uint WorkshopID { get; set; }
        public uint ItemID { get; set; }
        public uint NewLockLevel { get; set; }

        public WorkshopNetworkLockItemMessage(BitStream reader) : base(reader) {
            WorkshopID = reader.ReadUInt32();
            ItemID = reader.ReadUInt32();
            NewLockLevel = reader.ReadUInt32();
        }

        public WorkshopNetworkLockItemMessage()
        {

        }
        public override byte[] GetBytes()
        {
            var bitStream = CreateStream();

            bitStream.WriteUInt32(WorkshopID);
            bitStream.WriteUInt32(ItemID);
            bitStream.WriteUInt32(NewLockLevel);

            return bitStream.GetBytes();
        }
    }
}
