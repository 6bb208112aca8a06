/*
 * Wraps a StatsComponent, handing it the reader to parse and the shared writer to serialize. All
 * of the wire layout lives in that type.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;
[ComponentTypeId(ComponentType.PlayerStats_StatsComponent, 0U)]
public class PlayerStats_StatsComponent : Component
{
    public StatsComponent Stats { get; set; }
    public PlayerStats_StatsComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        // StatsComponent consumes the rest of this component's bits from the same reader.
        Stats = new StatsComponent(reader);
    }
    
    
    public PlayerStats_StatsComponent(ComponentActions action, uint entity, uint resource) : base()
    {
        Stats = new StatsComponent();
    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream();
        // StatsComponent writes into the writer passed in, and only then are the bytes collected.
        Stats.GetBytes(writer);
        return writer.GetBytes();
    }
}
