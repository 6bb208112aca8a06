/*
 * Serializes two entity ids followed by an angle vector and a position vector, read by the
 * constructor and written by GetBytes in matching order.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Structs;
using System.Numerics;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RefrMovedMessage)]
    public class RefrMovedMessage : BaseGameNetworkMessage {
        public uint Entity1 { get; set; }
        public uint Entity2 { get; set; }
        public Vector3 Angle { get; set; }
        public Vector3 Position { get; set; }
        public RefrMovedMessage(BitStream reader) : base(reader) {
            Entity1 = reader.ReadUInt32();
            Entity2 = reader.ReadUInt32();
            // Angle precedes Position on both sides; swapping either pair of calls would silently
            // exchange rotation and location, since both are Vector3 and nothing tags them.
            Angle = reader.ReadVector3();
            Position = reader.ReadVector3();
        }

        public RefrMovedMessage() {

        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();
            w.WriteUInt32(Entity1);
            w.WriteUInt32(Entity2);
            w.WriteVector3(Angle);
            w.WriteVector3(Position);


            return w.GetBytes();
        }
    }
}
