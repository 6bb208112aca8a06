/*
 * Holds a fixed block of 62 unsigned 32-bit global values with no count on the wire. The reader
 * fills the array in index order, and GetBytes writes it in the same order.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.NetworkedGlobalVariableSnapshotComponent, 0U)]
public class NetworkedGlobalVariableSnapshotComponent : Component
{
    public uint[] GlobalValues { get; set; } = new uint[62];

    public NetworkedGlobalVariableSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        for (var i = 0; i < GlobalValues.Length; i++)
        {
            GlobalValues[i] = reader.ReadUInt32();
        }
    }

    public NetworkedGlobalVariableSnapshotComponent(ComponentActions action, uint entity, uint resource)
    {
    }

    public override byte[] GetBytes()
    {
        var bitStream = new BitStream();
        // Writes as many values as the array holds, so keep it at 62 entries for the reader to
        // consume exactly what was written.
        foreach (var i in GlobalValues)
        {
            bitStream.WriteUInt32(i);
        }

        return bitStream.GetBytes();
    }
}
