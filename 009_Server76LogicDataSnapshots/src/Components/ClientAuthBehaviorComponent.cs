/*
 * Wraps an ActorBehaviorComponent as a snapshot component. The reading constructor lets it parse
 * the stream, and GetBytes has it write into a fresh writer whose bytes become the payload.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
    [ComponentTypeId(ComponentType.ClientAuthBehaviorComponent)]
    public class ClientAuthBehaviorComponent : Component
    {
        public ActorBehaviorComponent BehaviorComponent { get; set; }

        public ClientAuthBehaviorComponent(ComponentHeader header, BitStream reader) : base(header)
        {
            BehaviorComponent = new ActorBehaviorComponent(reader);
        }

        public ClientAuthBehaviorComponent(ComponentActions action, uint entity, uint resource)
        {
            // A default instance, so GetBytes has an object to write from.
            BehaviorComponent = new();
        }

        public override byte[] GetBytes()
        {
            var writer = new BitStream(false);
            BehaviorComponent.GetBytes(writer);
            return writer.GetBytes();
        }
    }
}
