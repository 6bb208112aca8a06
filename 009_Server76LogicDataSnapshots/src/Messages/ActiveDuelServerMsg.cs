/*
 * Parses and writes the server-side duel message: a type tag whose width comes from a maximum
 * value of 1, followed by RevengerId and TargetId only when the tag equals Revenge. Other tag
 * values carry no payload, and GetBytes mirrors the reader's order on a stream from CreateStream.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.ActiveDuelServerMsg)]
    public class ActiveDuelServerMsg : BaseGameNetworkMessage
    {
        public uint DuelMessageType { get; set; }
        public uint RevengerId { get; set; }
        public uint TargetId { get; set; }

        public const uint Revenge = 1;

        private static readonly int TypeBits =
            Exponents.GetBitSizeForMaxValue(1, 23);

        public ActiveDuelServerMsg(BitStream reader) : base(reader)
        {
            DuelMessageType = reader.ReadByte(TypeBits);
            if (DuelMessageType == Revenge)
            {
                RevengerId = reader.ReadUInt32();
                TargetId = reader.ReadUInt32();
            }
        }
        public ActiveDuelServerMsg() : base()
        {
        }

        public override byte[] GetBytes()
        {
            BitStream b = CreateStream();
            // The uint type is cast to byte before being written in TypeBits bits, the same width
            // the reader uses.
            b.WriteByte((byte)DuelMessageType, TypeBits);
            if (DuelMessageType == Revenge)
            {
                b.WriteUInt32(RevengerId);
                b.WriteUInt32(TargetId);
            }
            return b.GetBytes();
        }
    }
}
