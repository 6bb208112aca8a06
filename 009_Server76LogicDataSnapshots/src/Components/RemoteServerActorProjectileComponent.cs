/*
 * Wraps an actor projectile snapshot record as a component. The reader is passed straight to
 * ActorProjectileSnapshotComponent, and GetBytes has that record write into a new stream whose
 * bytes are returned. The action constructor creates an empty projectile record and does not set
 * the header.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.RemoteServerActorProjectileComponent)]
public class RemoteServerActorProjectileComponent : Component
{
    public ActorProjectileSnapshotComponent ProjectileComponent { get; set; }

    public RemoteServerActorProjectileComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        ProjectileComponent = new ActorProjectileSnapshotComponent(reader);
    }

    public RemoteServerActorProjectileComponent(ComponentActions action, uint entity, uint resource)
    {
        ProjectileComponent = new ActorProjectileSnapshotComponent();
    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream(false);
        ProjectileComponent.GetBytes(writer);
        return writer.GetBytes();
    }
}
