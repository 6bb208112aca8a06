/*
 * Serializes and parses the duel messages a client exchanges as bit-packed streams.
 * ActiveDuelClientMsg only wraps an ActiveDuelMessage. Its reading constructor passes the same
 * BitStream on after the base has read from it, and its GetBytes returns the inner message's bytes
 * unchanged. ActiveDuelMessage writes a type tag, then a payload chosen by that tag. Its reader
 * consumes fields in exactly the order the writer emits them, so a change to one switch must be
 * mirrored in the other.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.ActiveDuelClientMsg)]
    public class ActiveDuelClientMsg : BaseGameNetworkMessage
    {
        /// <summary>
        /// The base constructor runs first, so the inner message reads from wherever the base left
        /// the stream.
        /// </summary>
        public ActiveDuelClientMsg(BitStream reader) : base(reader)
        {
            ActiveDuelMessage = new ActiveDuelMessage(reader);
        }
        public ActiveDuelClientMsg() : base()
        {
            // Creating the inner message here keeps GetBytes and property access from meeting a
            // null on a freshly built message.
            ActiveDuelMessage = new ActiveDuelMessage();
        }

        public ActiveDuelMessage ActiveDuelMessage { get; set; }

        /// <summary>
        /// The result holds only the inner message's own stream; nothing from the base class is
        /// added here.
        /// </summary>
        public override byte[] GetBytes() => ActiveDuelMessage.GetBytes();

    }

    /// <summary>
    /// Holds the union of all fields any duel message type can carry; which ones are meaningful
    /// depends on DuelMessageType, and the rest stay zero or false.
    /// </summary>
    public class ActiveDuelMessage
    {
        public ActiveDuelMessageType DuelMessageType { get; set; }

        public uint RequesterId { get; set; }
        public uint ChallengedId { get; set; }
        public uint AccepterId { get; set; }
        public uint WantedId { get; set; }
        public uint KillerId { get; set; }
        public uint RevengerId { get; set; }
        public uint TargetId { get; set; }
        public uint Ante { get; set; }
        public uint AnteServerCut { get; set; }

        public uint RequesterScore { get; set; }
        public uint AccepterScore { get; set; }
        public uint DuelEndReason { get; set; }

        public uint AnteReward { get; set; }
        public uint BonusReward { get; set; }
        public uint RevengeReward { get; set; }
        public uint BountyReward { get; set; }
        public bool Comeback { get; set; }
        public uint BonusServerCut { get; set; }

        /// <summary>
        /// Bit width of the type tag, computed once from a maximum value of 8; reader and writer
        /// share it, so changing it shifts every later field for both sides alike.
        /// </summary>
        private static readonly int TypeBits =
            Exponents.GetBitSizeForMaxValue(8, 23);

        public ActiveDuelMessage(BitStream reader)
        {
            // A tag that matches no case below reads no payload, leaving every other property at
            // its default.
            DuelMessageType = (ActiveDuelMessageType)reader.ReadByte(TypeBits);
            switch (DuelMessageType)
            {
                case ActiveDuelMessageType.Requesting:
                    RequesterId = reader.ReadUInt32();
                    ChallengedId = reader.ReadUInt32();
                    Ante = reader.ReadUInt32();
                    AnteServerCut = reader.ReadUInt32();
                    break;
                case ActiveDuelMessageType.Accepting:
                    RequesterId = reader.ReadUInt32();
                    AccepterId = reader.ReadUInt32();
                    break;
                case ActiveDuelMessageType.Ending:
                    RequesterId = reader.ReadUInt32();
                    AccepterId = reader.ReadUInt32();
                    RequesterScore = reader.ReadUInt32();
                    AccepterScore = reader.ReadUInt32();
                    DuelEndReason = reader.ReadUInt32();
                    break;
                case ActiveDuelMessageType.Scoring:
                    RequesterId = reader.ReadUInt32();
                    AccepterId = reader.ReadUInt32();
                    RequesterScore = reader.ReadUInt32();
                    AccepterScore = reader.ReadUInt32();
                    AnteReward = reader.ReadUInt32();
                    BonusReward = reader.ReadUInt32();
                    // The bool sits between BonusReward and AnteServerCut; GetBytes writes it in
                    // the same position, and moving it on one side only misaligns every following
                    // field.
                    Comeback = reader.ReadBool();
                    AnteServerCut = reader.ReadUInt32();
                    BonusServerCut = reader.ReadUInt32();
                    BountyReward = reader.ReadUInt32();
                    break;
                // Challenging reads ChallengedId before RequesterId, the reverse of Requesting,
                // even though both carry the same four fields.
                case ActiveDuelMessageType.Challenging:
                    ChallengedId = reader.ReadUInt32();
                    RequesterId = reader.ReadUInt32();
                    Ante = reader.ReadUInt32();
                    AnteServerCut = reader.ReadUInt32();
                    break;
                case ActiveDuelMessageType.BountyReward:
                    WantedId = reader.ReadUInt32();
                    KillerId = reader.ReadUInt32();
                    BountyReward = reader.ReadUInt32();
                    break;
                case ActiveDuelMessageType.Revenge:
                    RevengerId = reader.ReadUInt32();
                    TargetId = reader.ReadUInt32();
                    AnteReward = reader.ReadUInt32();
                    RevengeReward = reader.ReadUInt32();
                    Comeback = reader.ReadBool();
                    break;
            }
        }

        /// <summary>
        /// Leaves every field at its default; set DuelMessageType and the fields of that type
        /// before calling GetBytes.
        /// </summary>
        public ActiveDuelMessage()
        {
        }

        /// <summary>
        /// Writes a fresh stream: the tag, then only the fields of the current type. For example,
        /// Accepting yields the tag plus RequesterId and AccepterId as two 32-bit values;
        /// properties belonging to other types are ignored.
        /// </summary>
        public byte[] GetBytes()
        {
            BitStream b = new BitStream();
            b.WriteByte((byte)DuelMessageType, TypeBits);
            // A type with no case writes only the tag, matching the reader, which then reads
            // nothing further.
            switch (DuelMessageType)
            {
                case ActiveDuelMessageType.Requesting:
                    b.WriteUInt32(RequesterId);
                    b.WriteUInt32(ChallengedId);
                    b.WriteUInt32(Ante);
                    b.WriteUInt32(AnteServerCut);
                    break;
                case ActiveDuelMessageType.Accepting:
                    b.WriteUInt32(RequesterId);
                    b.WriteUInt32(AccepterId);
                    break;
                case ActiveDuelMessageType.Ending:
                    b.WriteUInt32(RequesterId);
                    b.WriteUInt32(AccepterId);
                    b.WriteUInt32(RequesterScore);
                    b.WriteUInt32(AccepterScore);
                    b.WriteUInt32(DuelEndReason);
                    break;
                case ActiveDuelMessageType.Scoring:
                    b.WriteUInt32(RequesterId);
                    b.WriteUInt32(AccepterId);
                    b.WriteUInt32(RequesterScore);
                    b.WriteUInt32(AccepterScore);
                    b.WriteUInt32(AnteReward);
                    b.WriteUInt32(BonusReward);
                    b.WriteBool(Comeback);
                    b.WriteUInt32(AnteServerCut);
                    b.WriteUInt32(BonusServerCut);
                    b.WriteUInt32(BountyReward);
                    break;
                case ActiveDuelMessageType.Challenging:
                    b.WriteUInt32(ChallengedId);
                    b.WriteUInt32(RequesterId);
                    b.WriteUInt32(Ante);
                    b.WriteUInt32(AnteServerCut);
                    break;
                case ActiveDuelMessageType.BountyReward:
                    b.WriteUInt32(WantedId);
                    b.WriteUInt32(KillerId);
                    b.WriteUInt32(BountyReward);
                    break;
                case ActiveDuelMessageType.Revenge:
                    b.WriteUInt32(RevengerId);
                    b.WriteUInt32(TargetId);
                    b.WriteUInt32(AnteReward);
                    b.WriteUInt32(RevengeReward);
                    b.WriteBool(Comeback);
                    break;
            }
            return b.GetBytes();
        }
    }
}
