/*
 * A replicated actor-value component whose reading and encoding are done by
 * ActorValueBaseComponent. This class adds only its component type id and the fixed value 184
 * passed when one is built in code.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.LowPriorityActorValuesSnapshotComponentRepOne, 0U)]
public class LowPriorityActorValuesSnapshotComponentRepOne : BaseComponentTypes.ActorValueBaseComponent
{
    public LowPriorityActorValuesSnapshotComponentRepOne(ComponentHeader header, BitStream reader) : base(header,
        reader)
    {
    }

    public LowPriorityActorValuesSnapshotComponentRepOne(ComponentActions action, uint entity, uint resource) : base(
        action, entity, resource, 184)
    {
    }

    /// <summary>
    /// Wraps the base WriteBytes output in a fresh BitStream and returns its bytes.
    /// </summary>
    public override byte[] GetBytes()
    {
        var bitStream = new BitStream();
        WriteBytes(bitStream);
        return bitStream.GetBytes();
    }
}
