/*
 * Carries a player's end-of-match results as thirty-one unsigned 32-bit values, with no count, tag
 * or flag between them. The reader constructor reads them one after another, and GetBytes writes
 * them in the identical sequence. Each value is found only by its position, so the property order,
 * the read order and the write order must stay in step; inserting a field in one place but not the
 * others shifts every value after it.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.QuickplayPlayerEndMatchResults)]
public class QuickplayPlayerEndMatchResults : BaseGameNetworkMessage
{
    /// <summary>
    /// These are the first ten values on the wire: experience, caps, player kills, place, normal
    /// and elite AI kills, seconds alive, downs, nuke launches and revives.
    /// </summary>
    public uint Xp { get; set; }
    public uint Caps { get; set; }
    public uint PlayerKills { get; set; }
    public uint MatchPlace { get; set; }
    public uint NormalAIKills { get; set; }
    public uint EliteAIKills { get; set; }
    public uint SecondsAlive { get; set; }
    public uint PlayerDowns { get; set; }
    public uint NukeLaunches { get; set; }
    public uint Revives { get; set; }
    /// <summary>
    /// Values 11 to 18 are eight overseer experience values, named after the match totals above
    /// plus one for rank.
    /// </summary>
    public uint OverseerXpForPlayerKills { get; set; }
    public uint OverseerXpForPlayerDowns { get; set; }
    public uint OverseerXpForNormalAIKills { get; set; }
    public uint OverseerXpForEliteAIKills { get; set; }
    public uint OverseerXpForNukeLaunches { get; set; }
    public uint OverseerXpForRevives { get; set; }
    public uint OverseerXpForTimeAlive { get; set; }
    public uint OverseerXpForRank { get; set; }
    /// <summary>
    /// Values 19 to 23 are overseer gained experience, initial rank, initial experience and bonus,
    /// followed by a separate experience bonus for the player.
    /// </summary>
    public uint OverseerGainedXp { get; set; }
    public uint OverseerInitialRank { get; set; }
    public uint OverseerIntialXp { get; set; }
    public uint OverseerXpBonus { get; set; }
    public uint XpBonus { get; set; }
    /// <summary>
    /// Four challenge and threshold pairs, interleaved as challenge then threshold for each, fill
    /// the last eight positions, 24 to 31.
    /// </summary>
    public uint Challenge1 { get; set; }
    public uint Threshold1 { get; set; }
    public uint Challenge2 { get; set; }
    public uint Threshold2 { get; set; }
    public uint Challenge3 { get; set; }
    public uint Threshold3 { get; set; }
    public uint Challenge4 { get; set; }
    public uint Threshold4 { get; set; }

    /// <summary>
    /// Reads the values in declaration order after the base part. For example, Challenge1 is the
    /// 24th value and Threshold1 the 25th, so Challenge2 is the 26th value read.
    /// </summary>
    public QuickplayPlayerEndMatchResults(BitStream reader) : base(reader)
    {
        Xp = reader.ReadUInt32();
        Caps = reader.ReadUInt32();
        PlayerKills = reader.ReadUInt32();
        MatchPlace = reader.ReadUInt32();
        NormalAIKills = reader.ReadUInt32();
        EliteAIKills = reader.ReadUInt32();
        SecondsAlive = reader.ReadUInt32();
        PlayerDowns = reader.ReadUInt32();
        NukeLaunches = reader.ReadUInt32();
        Revives = reader.ReadUInt32();
        OverseerXpForPlayerKills = reader.ReadUInt32();
        OverseerXpForPlayerDowns = reader.ReadUInt32();
        OverseerXpForNormalAIKills = reader.ReadUInt32();
        OverseerXpForEliteAIKills = reader.ReadUInt32();
        OverseerXpForNukeLaunches = reader.ReadUInt32();
        OverseerXpForRevives = reader.ReadUInt32();
        OverseerXpForTimeAlive = reader.ReadUInt32();
        OverseerXpForRank = reader.ReadUInt32();
        OverseerGainedXp = reader.ReadUInt32();
        OverseerInitialRank = reader.ReadUInt32();
        OverseerIntialXp = reader.ReadUInt32();
        OverseerXpBonus = reader.ReadUInt32();
        XpBonus = reader.ReadUInt32();
        Challenge1 = reader.ReadUInt32();
        Threshold1 = reader.ReadUInt32();
        Challenge2 = reader.ReadUInt32();
        Threshold2 = reader.ReadUInt32();
        Challenge3 = reader.ReadUInt32();
        Threshold3 = reader.ReadUInt32();
        Challenge4 = reader.ReadUInt32();
        Threshold4 = reader.ReadUInt32();
    }

    public QuickplayPlayerEndMatchResults()
    {
    }

    /// <summary>
    /// Writes the same thirty-one values in the same order as the constructor. A message read from
    /// a stream and passed back through GetBytes therefore keeps each field in its original
    /// position.
    /// </summary>
    public override byte[] GetBytes()
    {
        var stream = CreateStream();
        stream.WriteUInt32(Xp);
        stream.WriteUInt32(Caps);
        stream.WriteUInt32(PlayerKills);
        stream.WriteUInt32(MatchPlace);
        stream.WriteUInt32(NormalAIKills);
        stream.WriteUInt32(EliteAIKills);
        stream.WriteUInt32(SecondsAlive);
        stream.WriteUInt32(PlayerDowns);
        stream.WriteUInt32(NukeLaunches);
        stream.WriteUInt32(Revives);
        stream.WriteUInt32(OverseerXpForPlayerKills);
        stream.WriteUInt32(OverseerXpForPlayerDowns);
        stream.WriteUInt32(OverseerXpForNormalAIKills);
        stream.WriteUInt32(OverseerXpForEliteAIKills);
        stream.WriteUInt32(OverseerXpForNukeLaunches);
        stream.WriteUInt32(OverseerXpForRevives);
        stream.WriteUInt32(OverseerXpForTimeAlive);
        stream.WriteUInt32(OverseerXpForRank);
        stream.WriteUInt32(OverseerGainedXp);
        stream.WriteUInt32(OverseerInitialRank);
        stream.WriteUInt32(OverseerIntialXp);
        stream.WriteUInt32(OverseerXpBonus);
        stream.WriteUInt32(XpBonus);
        stream.WriteUInt32(Challenge1);
        stream.WriteUInt32(Threshold1);
        stream.WriteUInt32(Challenge2);
        stream.WriteUInt32(Threshold2);
        stream.WriteUInt32(Challenge3);
        stream.WriteUInt32(Threshold3);
        stream.WriteUInt32(Challenge4);
        stream.WriteUInt32(Threshold4);
        return stream.GetBytes();
    }
}
