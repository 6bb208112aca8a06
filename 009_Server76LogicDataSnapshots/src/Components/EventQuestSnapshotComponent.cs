/*
 * Wraps a NetworkQuestComponent as a snapshot component. The reading constructor lets it parse the
 * stream, and GetBytes has it write into a fresh writer. The building constructor fills the header
 * with a fixed value in the third slot.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
    [ComponentTypeId(ComponentType.EventQuestSnapshotComponent)]
    public class EventQuestSnapshotComponent : Component
    {
        public NetworkQuestComponent QuestComponent { get; set; }
        public EventQuestSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
        {
            QuestComponent = new(reader);
        }

        public EventQuestSnapshotComponent(ComponentActions action, uint entity, uint resourceId)
        {
            Header.SetValues(action, entity, 76, resourceId, this);
            // A default quest, so GetBytes has an object to write from.
            QuestComponent = new();
        }

        public override byte[] GetBytes()
        {
            var writer = new BitStream(false);
            QuestComponent.GetBytes(writer);
            return writer.GetBytes();
        }
    }
}
