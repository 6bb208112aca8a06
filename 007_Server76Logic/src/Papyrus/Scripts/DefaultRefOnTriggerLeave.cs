/*
 * Removes the host reference from the world when an actor leaves it, unless the record sets
 * DeleteWhenTriggered to false. Null arguments and objects already marked Deleted are ignored.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class DefaultRefOnTriggerLeave(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
        public override void OnTriggerLeave(Actor actor, TesObject tesObject)
        {
            if (actor is null || tesObject is null || tesObject.Deleted)
                return;

            if (GetBooleanProperty("DeleteWhenTriggered", true))
                worldStateService.ObjectManager.RemoveObject(tesObject.EntityId, tesObject.ResourceId, tesObject.ReferenceFormID, false);
        }
    }
}
