/*
 * Wraps an actor motion record as a snapshot component, passing both decoding and encoding to
 * ActorMotionComponent over the stream. Unlike the behavior wrapper, the action constructor first
 * fills the header through SetValues with the action, the entity, a fixed 28 and the resource. It
 * then creates an empty inner record.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.RemoteServerActorMotionComponent)]
public class RemoteServerActorMotionComponent : Component
{
    public ActorMotionComponent MotionComponent { get; set; }

    public RemoteServerActorMotionComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        MotionComponent = new ActorMotionComponent(reader);
    }

    public RemoteServerActorMotionComponent(ComponentActions action, uint entity, uint resource)
    {
        Header.SetValues(action, entity, 28u, resource, this);
        MotionComponent = new ActorMotionComponent();
    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream(false);
        MotionComponent.GetBytes(writer);
        return writer.GetBytes();
    }
}
