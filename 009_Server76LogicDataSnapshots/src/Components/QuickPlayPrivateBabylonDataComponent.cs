/*
 * Carries a single 32-bit team rank and reads it back unchanged.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.QuickPlayPrivateBabylonDataComponent, 0U)]
public class QuickPlayPrivateBabylonDataComponent : Component
{
    public uint TeamRank { get; set; }

    public QuickPlayPrivateBabylonDataComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        TeamRank = reader.ReadUInt32();
    }

    /// <summary>
    /// TeamRank stays 0 until it is assigned.
    /// </summary>
    public QuickPlayPrivateBabylonDataComponent(ComponentActions action, uint entity, uint resource)
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteUInt32(TeamRank);
        return writer.GetBytes();
    }
}
