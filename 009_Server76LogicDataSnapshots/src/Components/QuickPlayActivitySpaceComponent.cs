/*
 * Sends a single 32-bit root object id and reads it back. Nothing else is encoded.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.QuickPlayActivitySpaceComponent, 0U)]
public class QuickPlayActivitySpaceComponent : Component
{
    public uint RootObjectId { get; set; }

    public QuickPlayActivitySpaceComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        RootObjectId = reader.ReadUInt32();
    }

    /// <summary>
    /// RootObjectId stays 0 until it is assigned, and GetBytes writes that value as is.
    /// </summary>
    public QuickPlayActivitySpaceComponent(ComponentActions action, uint entity, uint resource)
    {
    }

    public override byte[] GetBytes()
    {
        // The output is exactly one 32-bit value.
        var writer = new BitStream();
        writer.WriteUInt32(RootObjectId);
        return writer.GetBytes();
    }
}
