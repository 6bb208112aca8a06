using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.ClientSpecificCollisionChangeMsg)]
    public class ClientSpecificCollisionChangeMsg : BaseGameNetworkMessage
    {
        public uint EntityID { get; set; }
        public bool DisableCollision { get; set; }

        public ClientSpecificCollisionChangeMsg(BitStream reader)
            : base(reader)
        {
            EntityID = reader.ReadUInt32();
            DisableCollision = reader.ReadBit();
        }

        public ClientSpecificCollisionChangeMsg()
        {

        }

        public override byte[] GetBytes()
        {
            BitStream writer = CreateStream();
            writer.WriteUInt32(EntityID);
            writer.WriteBit(DisableCollision);
            return writer.GetBytes();
        }
    }
}
