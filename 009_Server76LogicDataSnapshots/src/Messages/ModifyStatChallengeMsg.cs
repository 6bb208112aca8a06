/*
 * Reads and writes a network message holding a stat id, an amount, a target id, a target form id
 * and a list of unsigned counts prefixed by its length; the reading constructor and GetBytes use
 * the same field order, so changing one requires the same change in the other.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.ModifyStatChallengeMsg)]
public class ModifyStatChallengeMsg : BaseGameNetworkMessage
{
    public uint StatID { get; set; }
    public uint Amount { get; set; }
    public uint TargetID { get; set; }
    public uint TargetFormID { get; set; }
    public ushort uitargetCount { get; set; }
    public List<uint> TargetCounts { get; set; }

    public ModifyStatChallengeMsg(BitStream reader) : base(reader)
    {
        StatID = reader.ReadUInt32();
        Amount = reader.ReadUInt32();
        TargetID = reader.ReadUInt32();
        TargetFormID = reader.ReadUInt32();
        uitargetCount = reader.ReadUInt16();

        // The 16-bit prefix caps the list at 65535 entries.
        TargetCounts = new(uitargetCount);
        for (int i = 0; i < uitargetCount; i++)
            TargetCounts.Add(reader.ReadUInt32());
    }

    /// <summary>
    /// Starts with an empty list, so GetBytes writes a zero prefix.
    /// </summary>
    public ModifyStatChallengeMsg()
    {
        TargetCounts = new();
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteUInt32(StatID);
        writer.WriteUInt32(Amount);
        writer.WriteUInt32(TargetID);
        writer.WriteUInt32(TargetFormID);

        // The prefix comes from the list's own count; uitargetCount is not used when writing.
        writer.WriteUInt16((ushort)TargetCounts.Count);

        foreach (var targetCount in TargetCounts)
            writer.WriteUInt32(targetCount);

        return writer.GetBytes();
    }
}
