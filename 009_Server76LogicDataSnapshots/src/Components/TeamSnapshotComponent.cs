/*
 * Decodes and encodes a team snapshot: lobby and leader IDs, two bit-packed fields, a counted list
 * of TeamMember records and a counted array of blocked player IDs. The outer constructor reads the
 * fields in wire order and passes the same reader to each TeamMember, which consumes its own
 * record. GetBytes and TeamMember.WriteBytes repeat that order when encoding, and ToString hands
 * off to the shared ObjectToString helper.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.TeamSnapshotComponent)]
public class TeamSnapshotComponent : Component
{
    public ulong LobbyId { get; set; }
    public uint LeaderId { get; set; }
    public uint TeamInviteType { get; set; }
    public TeamType PlayerTeamType { get; set; }
    public ushort MemberCount { get; set; }
    public List<TeamMember> Members { get; set; }
    public ushort BlockedPlayerCount { get; set; }
    public uint[] BlockedPlayerList { get; set; }

    public TeamSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        LobbyId = reader.ReadUInt64(false);
        LeaderId = reader.ReadUInt32();
        // The bit width of these two fields is computed by Exponents.GetBitSizeForMaxValue from
        // the given maximum; GetBytes calls it with the same arguments, so both sides use equal
        // widths.
        TeamInviteType = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(3.0f, 23));
        PlayerTeamType = reader.ReadEnum<TeamType>(Exponents.GetBitSizeForMaxValue(13.0f, 23));
        MemberCount = reader.ReadUInt16();
        // Members are decoded one after another from the shared reader, so each TeamMember must
        // consume exactly its own fields.
        Members = new List<TeamMember>(MemberCount);
        for (int i = 0; i < MemberCount; i++)
        {
            Members.Add(new TeamMember(reader, MemberCount));
        }
        // The blocked list follows the last member; with 0 blocked players the array is empty and
        // nothing more is read.
        BlockedPlayerCount = reader.ReadUInt16();
        BlockedPlayerList = new uint[BlockedPlayerCount];
        for (int i = 0; i < BlockedPlayerCount; i++)
        {
            BlockedPlayerList[i] = reader.ReadUInt32();
        }
    }

    /// <summary>
    /// Starts with empty collections so GetBytes writes two zero counts instead of dereferencing
    /// null.
    /// </summary>
    public TeamSnapshotComponent(ComponentActions action, uint entity, uint resource) : base()
    {
        Members = [];
        BlockedPlayerList = [];
    }

    public override byte[] GetBytes()
    {
        BitStream writer = new BitStream();
        writer.WriteUInt64(LobbyId);
        writer.WriteUInt32(LeaderId);
        writer.WriteUInt(TeamInviteType, Exponents.GetBitSizeForMaxValue(3.0f, 23));
        writer.WriteEnum<TeamType>(PlayerTeamType, Exponents.GetBitSizeForMaxValue(13.0f, 23));
        // Counts are taken from the collections and cast to 16 bits, so MemberCount and
        // BlockedPlayerCount are not consulted when encoding.
        writer.WriteUInt16((ushort)Members.Count);
        for (int i = 0; i < Members.Count; i++)
        {
            Members[i].WriteBytes(writer);
        }
        writer.WriteUInt16((ushort)BlockedPlayerList.Length);
        for (int i = 0; i < BlockedPlayerList.Length; i++)
        {
            writer.WriteUInt32(BlockedPlayerList[i]);
        }
        return writer.GetBytes();
    }

    public override string ToString()
    {
        return Common.ObjectToString.ToString(this);
    }

    /// <summary>
    /// One team member's record; the reading constructor and WriteBytes must list the same fields
    /// in the same order.
    /// </summary>
    public class TeamMember : Common.ObjectToStringBase
    {
        public uint EntityId { get; set; }
        public uint Avatar { get; set; }
        public uint Level { get; set; }
        public uint SharedPerkCard { get; set; }
        public byte SharedPerkCardRank { get; set; }
        public bool SharedPerkCardIsFoil { get; set; }
        public bool IsOnAnEventQuest { get; set; }
        public bool IsOnAnDailyOp { get; set; }
        public bool IsMutated { get; set; }
        public uint BaseInstanceCellID { get; set; }

        public TeamMember(BitStream reader, uint memberCount) : base()
        {
            EntityId = reader.ReadUInt32();
            // Avatar and perk card use dedicated index readers, matched by WriteAvatarIndex and
            // WritePerkCardIndex in WriteBytes.
            Avatar = reader.ReadAvatarIndex();
            Level = reader.ReadUInt32();
            SharedPerkCard = reader.ReadPerkCardIndex();
            SharedPerkCardRank = reader.ReadByte();
            SharedPerkCardIsFoil = reader.ReadBit();
            IsOnAnEventQuest = reader.ReadBit();
            IsOnAnDailyOp = reader.ReadBit();
            IsMutated = reader.ReadBit();
            BaseInstanceCellID = reader.ReadUInt32();
        }

        public TeamMember()
        {
        }

        public void WriteBytes(BitStream writer)
        {
            writer.WriteUInt32(EntityId);
            writer.WriteAvatarIndex(Avatar);
            writer.WriteUInt32(Level);
            writer.WritePerkCardIndex(SharedPerkCard);
            writer.WriteByte(SharedPerkCardRank);
            writer.WriteBit(SharedPerkCardIsFoil);
            writer.WriteBit(IsOnAnEventQuest);
            writer.WriteBit(IsOnAnDailyOp);
            writer.WriteBit(IsMutated);
            writer.WriteUInt32(BaseInstanceCellID);
        }
    }
}
