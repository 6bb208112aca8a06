/*
 * Builds a delete-entity message whose header names only the entity, with zeros in the other
 * slots, and whose payload is empty.
 */
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
    public class DeleteEntityComponent : Component
    {
        public DeleteEntityComponent(uint entityId)
        {
            Header.SetValues(ComponentActions.DeleteEntity, entityId, 0, 0, this);
        }

        public override byte[] GetBytes() {  return []; }
    }
}
