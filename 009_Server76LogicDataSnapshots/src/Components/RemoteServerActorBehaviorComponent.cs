/*
 * Wraps an actor behavior record so it can travel as a snapshot component. The reading constructor
 * hands the whole stream to ActorBehaviorComponent, and GetBytes lets that record write into a
 * fresh stream before returning its bytes. The action constructor only creates an empty inner
 * record.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.RemoteServerActorBehaviorComponent)]
public class RemoteServerActorBehaviorComponent : Component
{
    public ActorBehaviorComponent BehaviorComponent { get; set; }

    public RemoteServerActorBehaviorComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        BehaviorComponent = new ActorBehaviorComponent(reader);
    }

    public RemoteServerActorBehaviorComponent(ComponentActions action, uint entity, uint resource)
    {
        BehaviorComponent = new ActorBehaviorComponent();
    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream(false);
        BehaviorComponent.GetBytes(writer);
        return writer.GetBytes();
    }
}
