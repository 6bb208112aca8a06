/*
 * Decodes a list of quick-play teams and then separate team and player score lists, and writes
 * them back in the same order. Each team holds a quest instance id, a neutral flag and its player
 * ids. The reading constructor stores the counts in their own properties, but GetBytes takes every
 * count from the list lengths. Editing the lists alone therefore keeps the output consistent.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.QuickPlayTeamComponent, 104u)]
public class QuickPlayTeamComponent : Component
{
    public byte teamCount { get; set; }

    public class TeamData : ObjectToStringBase
    {
        public uint QuestInstanceID { get; set; }
        public bool IsNeutralTeam { get; set; }
        public byte playersOnTeam { get; set; }
        public List<uint> Players { get; set; }
        public TeamData(BitStream reader)
        {
            QuestInstanceID = reader.ReadUInt32();
            IsNeutralTeam = reader.ReadBit();

            playersOnTeam = reader.ReadByte();

            // The number of player ids read is capped at 32. A count byte of 40 reads 32 ids,
            // while a count of 5 reads 5.
            byte numPlayersToRead = 32;
            if (playersOnTeam < 32)
                numPlayersToRead = playersOnTeam;

            Players = new List<uint>(playersOnTeam);
            for (int j = numPlayersToRead; j > 0; j--)
                Players.Add(reader.ReadUInt32());
        }

        public TeamData()
        {
        }

        public void WriteByte(BitStream writer)
        {
            writer.WriteUInt32(QuestInstanceID);
            writer.WriteBit(IsNeutralTeam);
            // The count written is the list length cast to a byte. After reading a capped team,
            // this is the number of ids actually held, not the original count byte.
            writer.WriteByte((byte)Players.Count);
            for (int i = 0; i < Players.Count; i++)
            {
                writer.WriteUInt32(Players[i]);
            }
        }
    }
    public List<TeamData> Teams { get; set; } = new();
    public byte teamScoreDataSize { get; set; }
    public byte playerScoreDataSize { get; set; }
    public List<uint> TeamScores { get; set; } = new();
    public List<uint> PlayerScores { get; set; } = new();

    public QuickPlayTeamComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        teamCount = reader.ReadByte();
        for (int i = 0; i < teamCount; i++)
        {
            Teams.Add(new TeamData(reader));
        }

        // Both score counts come before either score list, so the two lists are read back to back
        // afterwards.
        teamScoreDataSize = reader.ReadByte();
        playerScoreDataSize = reader.ReadByte();
        for (int i = 0; i < teamScoreDataSize; i++)
            TeamScores.Add(reader.ReadUInt32());
        for (int i = 0; i < playerScoreDataSize; i++)
            PlayerScores.Add(reader.ReadUInt32());
    }
    public QuickPlayTeamComponent(ComponentActions action, uint entity, uint resource)
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteByte((byte)Teams.Count);
        for (int i = 0; i < Teams.Count; i++)
            Teams[i].WriteByte(writer);
        // Counts are cast to byte, so a list of more than 255 entries would wrap the written
        // count.
        writer.WriteByte((byte)TeamScores.Count);
        writer.WriteByte((byte)PlayerScores.Count);
        for (int i = 0; i < TeamScores.Count; i++)
            writer.WriteUInt32(TeamScores[i]);
        for (int i = 0; i < PlayerScores.Count; i++)
            writer.WriteUInt32(PlayerScores[i]);
        return writer.GetBytes();
    }
}
