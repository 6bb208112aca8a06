/*
 * A component with no payload: the reading constructor consumes nothing from the stream and
 * GetBytes returns an empty array, so only the header carries information.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.net_InternalEntity_StubDeleteComponent, 0U)]
public class net_InternalEntity_StubDeleteComponent : Component
{
    public net_InternalEntity_StubDeleteComponent(ComponentHeader header, BitStream reader) : base(header)
    {
    }

    public net_InternalEntity_StubDeleteComponent(ComponentActions action, uint entity, uint resource)
    {
    }

    public override byte[] GetBytes()
    {
        return [];
    }
}
