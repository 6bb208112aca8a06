/*
 * Describes a quick-play activity context. The stream holds a respawn bit, a signed 32-bit
 * counter, two byte-sized keyword counts, four 32-bit ids, a float radius and two flag bits. The
 * two keyword lists come last, sized by those earlier counts. Property initializers give defaults
 * only to the action path, because the reader constructor overwrites every field it reads.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.QuickPlayContext, 0U)]
public class QuickPlayContext : Component
{
    /// <summary>
    /// These initializers run before either constructor body, so the reader path replaces them and
    /// the action path keeps them.
    /// </summary>
    public bool RespawnDisabled { get; set; } = true;
    public uint BaseQuestId { get; set; } = 3948094;
    public uint OwningQuestId { get; set; } = 290;
    public uint RootTESObjectId { get; set; } = 5718409;
    public uint BoundsRootTESObjectId { get; set; } = 4294967295;
    public float ActivityRadius { get; set; } = 55296;
    public int WaitingForMorePlayers { get; set; }
    /// <summary>
    /// Both counts are filled only when reading; GetBytes writes the list lengths instead, so these
    /// properties can go stale after list edits.
    /// </summary>
    public byte teamScoreKeywordCount { get; set; }
    public byte playerScoreKeywordCount { get; set; }
    public bool OpenTeamEvent { get; set; }
    public bool UseEventRespawnSystem { get; set; }
    public List<uint> teamScoreKeywords { get; set; }
    public List<uint> playerScoreKeywords { get; set; }

    public QuickPlayContext(ComponentHeader header, BitStream reader) : base(header)
    {
        RespawnDisabled = (bool)reader.ReadBit();
        WaitingForMorePlayers = reader.ReadInt32();
        // The counts come before the ids, but the lists they size are read only after the trailing
        // two bits.
        teamScoreKeywordCount = reader.ReadByte();
        playerScoreKeywordCount = reader.ReadByte();
        BaseQuestId = reader.ReadUInt32();
        OwningQuestId = reader.ReadUInt32();
        RootTESObjectId = reader.ReadUInt32();
        BoundsRootTESObjectId = reader.ReadUInt32();
        ActivityRadius = reader.ReadFloat();
        OpenTeamEvent = (bool)reader.ReadBit();
        UseEventRespawnSystem = (bool)reader.ReadBit();
        // The capacity is preset to the count read; a zero count yields an empty list and no
        // keywords are read.
        teamScoreKeywords = new List<uint>(teamScoreKeywordCount);
        for (var i = 0; i < teamScoreKeywordCount; i++)
        {
            teamScoreKeywords.Add(reader.ReadUInt32());
        }
        playerScoreKeywords = new List<uint>(playerScoreKeywordCount);
        for (var i = 0; i < playerScoreKeywordCount; i++)
        {
            playerScoreKeywords.Add(reader.ReadUInt32());
        }
        
    }

    public QuickPlayContext(ComponentActions action, uint entity, uint resource)
    {
        // Empty lists make GetBytes write two zero counts and no keywords, while the quest ids and
        // radius keep their initializer values.
        this.teamScoreKeywords = new List<uint>();
        this.playerScoreKeywords = new List<uint>();
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteBit((Bit)RespawnDisabled);
        writer.WriteInt32(WaitingForMorePlayers);
        // The counts are cast to byte, so each list can carry at most 255 entries before the count
        // no longer matches the items written.
        writer.WriteByte((byte)teamScoreKeywords.Count);
        writer.WriteByte((byte)playerScoreKeywords.Count);
        writer.WriteUInt32(BaseQuestId);
        writer.WriteUInt32(OwningQuestId);
        writer.WriteUInt32(RootTESObjectId);
        writer.WriteUInt32(BoundsRootTESObjectId);
        writer.WriteFloat(ActivityRadius);
        writer.WriteBit((Bit)OpenTeamEvent);
        writer.WriteBit((Bit)UseEventRespawnSystem);

        // Team keywords are written before player keywords, matching the order the reader fills
        // them.
        for( var i = 0; i< teamScoreKeywords.Count; i++)
            writer.WriteUInt32(teamScoreKeywords[i]);
        for( var i = 0; i< playerScoreKeywords.Count; i++)
            writer.WriteUInt32(playerScoreKeywords[i]);
        
        return writer.GetBytes();
    }
}
