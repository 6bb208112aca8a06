/*
 * Wraps a single optional keypad extra-data record: a presence bit, then the ExtraKeypadData
 * payload only when that bit is set. The reading constructor and GetBytes share this order, so
 * encoded data round-trips.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.ExtraKeypadDataSnapshotComponent, 0U)]
public class ExtraKeypadDataSnapshotComponent : Component
{
    public bool ExtraExists { get; set; }

    public ExtraKeypadData Data { get; set; } = new();

    public ExtraKeypadDataSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        ExtraExists = (bool)reader.ReadBit();
        if (ExtraExists)
        {
            Data = new ExtraKeypadData(reader, ExtraData.Extra_Keypad_Data);
        }
    }

    public ExtraKeypadDataSnapshotComponent(ComponentActions action, uint entity, uint resource)
    {
    }

    public override byte[] GetBytes()
    {
        var bitStream = new BitStream();
        // When ExtraExists is false, only the bit is written and Data is ignored.
        bitStream.WriteBit((Bit)ExtraExists);
        if (ExtraExists)
        {
            Data.WriteBytes(bitStream);
        }

        return bitStream.GetBytes();
    }
}
