/*
 * Builds a delete-component message. Its header holds the DeleteComponent action, the entity and
 * the component id, and its payload is empty.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
    public class DeleteComponentComponent : Component
    {
        public DeleteComponentComponent(uint entityId, uint componentId)
        {
            Header.SetValues(ComponentActions.DeleteComponent, entityId, componentId, 0u, this);
        }

        public override byte[] GetBytes() { return []; }
    }
}
