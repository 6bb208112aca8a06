/*
 * Wraps one optional player-storage extra-data record: a presence bit, followed by the
 * ExtraDataPlayerStorage payload only when the bit is set. GetBytes writes the same layout that
 * the reading constructor consumes.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.ExtraPlayerStorage_SnapshotComponent, 0U)]
public class ExtraPlayerStorage_SnapshotComponent : Component
{
    public bool ExtraExists { get; set; }

    public ExtraDataPlayerStorage Data { get; set; } = new();

    public ExtraPlayerStorage_SnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        ExtraExists = (bool)reader.ReadBit();
        if (ExtraExists)
        {
            Data = new ExtraDataPlayerStorage(reader, ExtraData.Extra_Player_Storage);
        }
    }

    public ExtraPlayerStorage_SnapshotComponent(ComponentActions action, uint entity, uint resource)
    {
        // A component built in code starts with no record, so it encodes as a single cleared bit
        // until ExtraExists is set and Data is filled.
        ExtraExists = false;
    }

    public override byte[] GetBytes()
    {
        var bitStream = new BitStream();
        bitStream.WriteBit((Bit)ExtraExists);
        if (ExtraExists)
        {
            Data.WriteBytes(bitStream);
        }

        return bitStream.GetBytes();
    }
}
