/*
 * Wraps an ActorProjectileSnapshotComponent as a snapshot component. The reading constructor lets
 * it parse the stream, and GetBytes has it write into a fresh writer whose bytes become the
 * payload.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
    [ComponentTypeId(ComponentType.ClientAuthProjectileComponent)]
    public class ClientAuthProjectileComponent : Component
    {
        public ActorProjectileSnapshotComponent ProjectileComponent { get; set; }

        public ClientAuthProjectileComponent(ComponentHeader header, BitStream reader) : base(header)
        {
            ProjectileComponent = new(reader);
        }

        public ClientAuthProjectileComponent(ComponentActions action, uint entity, uint resource)
        {
            // A default instance, so GetBytes has an object to write from.
            ProjectileComponent = new();
        }

        public override byte[] GetBytes()
        {
            var writer = new BitStream(false);
            ProjectileComponent.GetBytes(writer);
            return writer.GetBytes();
        }
    }
}
