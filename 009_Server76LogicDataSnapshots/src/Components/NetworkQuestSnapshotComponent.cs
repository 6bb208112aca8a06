/*
 * Carries a quest reference: a one-bit quest type followed by a 32-bit quest id and a 32-bit quest
 * instance id, in that order for both reading and GetBytes.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.NetworkQuestSnapshotComponent, 0U)]
public class NetworkQuestSnapshotComponent : Component
{
    public byte NetworkQuestType { get; set; }

    public uint QuestId { get; set; }

    public uint QuestInstanceId { get; set; }

    public NetworkQuestSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        // Only one bit is read, so NetworkQuestType ends up as 0 or 1.
        NetworkQuestType = (byte)reader.ReadBit();
        QuestId = reader.ReadUInt32();
        QuestInstanceId = reader.ReadUInt32();
    }

    public NetworkQuestSnapshotComponent(ComponentActions action, uint entity, uint resourceId)
    {
        Header.SetValues(action, entity, (uint)ComponentType.NetworkQuestSnapshotComponent, resourceId, this);
    }

    public override byte[] GetBytes()
    {
        var bitStream = new BitStream();
        // The type is written back as a single bit, so only 0 or 1 round-trips. The two ids follow
        // as full uint32 values.
        bitStream.WriteBit((Bit)(int)NetworkQuestType);
        bitStream.WriteUInt32(QuestId);
        bitStream.WriteUInt32(QuestInstanceId);
        return bitStream.GetBytes();
    }
}
