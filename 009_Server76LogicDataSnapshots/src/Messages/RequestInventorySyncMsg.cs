/*
 * Carries a 32-bit container entity id followed by a single-bit flag. Both are read and written in
 * that order.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestInventorySyncMsg)]
    public class RequestInventorySyncMsg : BaseGameNetworkMessage
    {
        public uint ContainerEntityId { get; set; }
        public bool ForceFullSync { get; set; }

        public RequestInventorySyncMsg(BitStream reader) : base(reader)
        {
            ContainerEntityId = reader.ReadUInt32();
            // The flag takes one bit, not a byte, and is cast from the Bit type to bool. GetBytes
            // casts it back the same way.
            ForceFullSync = (bool)reader.ReadBit();
        }
        
        public RequestInventorySyncMsg() { }
        
        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            
            writer.WriteUInt32(ContainerEntityId);
            writer.WriteBit((Bit)ForceFullSync);
            
            return writer.GetBytes();
        }
    }
}
