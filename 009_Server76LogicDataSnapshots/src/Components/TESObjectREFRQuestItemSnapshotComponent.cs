/*
 * Reads and writes a master-disabled bit followed by a 16-bit count and that many 32-bit quest
 * instance IDs, in the same order in both directions.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.TESObjectREFRQuestItemSnapshotComponent)]
public class TESObjectREFRQuestItemSnapshotComponent : Component
{
    public bool MasterDisabled { get; set; }
    public ushort QuestInstanceIDCount { get; set; }
    public List<uint> QuestInstanceIDs { get; set; }

    public TESObjectREFRQuestItemSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        MasterDisabled = reader.ReadBit();
        // Example: a count of 2 consumes 16 + 2 × 32 = 80 bits after the flag.
        QuestInstanceIDCount = reader.ReadUInt16();
        QuestInstanceIDs = [];
        for (int i = 0; i < QuestInstanceIDCount; i++)
        {
            QuestInstanceIDs.Add(reader.ReadUInt32());
        }
    }

    public TESObjectREFRQuestItemSnapshotComponent(ComponentActions action, uint entity, uint resource) : base()
    {
        QuestInstanceIDs = [];
    }

    public override byte[] GetBytes()
    {
        BitStream writer = new BitStream();
        writer.WriteBit(MasterDisabled);
        // The written count comes from the list, not from QuestInstanceIDCount, and the cast keeps
        // its low 16 bits.
        writer.WriteUInt16((ushort)QuestInstanceIDs.Count);
        foreach (uint id in QuestInstanceIDs)
        {
            writer.WriteUInt32(id);
        }
        return writer.GetBytes();
    }
}
