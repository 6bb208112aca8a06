/*
 * Wraps an ActorMotionComponent as a snapshot component. The reading constructor lets it parse the
 * stream, and GetBytes has it write into a fresh writer whose bytes become the payload.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
    [ComponentTypeId(ComponentType.ClientAuthPlayerMotionComponent)]
    public class ClientAuthPlayerMotionComponent : Component
    {
        public ActorMotionComponent MotionComponent { get; set; }

        public ClientAuthPlayerMotionComponent(ComponentHeader header, BitStream reader) : base(header)
        {
            MotionComponent = new(reader);
        }

        public ClientAuthPlayerMotionComponent(ComponentActions action, uint entity, uint resource)
        {
            // A default instance, so GetBytes has an object to write from.
            MotionComponent = new();
        }

        public override byte[] GetBytes()
        {
            var writer = new BitStream(false);
            MotionComponent.GetBytes(writer);
            return writer.GetBytes();
        }
    }
}
