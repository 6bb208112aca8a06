using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Removes the host reference when an actor enters it, unless DeleteWhenTriggered is turned off.
    /// </summary>
    public class Defaultrefontriggerenter(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
        /// <summary>
        /// DeleteWhenTriggered defaults to true, so without the property the first entry removes
        /// the trigger. The Deleted check stops a second removal.
        /// </summary>
        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            if (actor is null || tesObject is null || tesObject.Deleted)
                return;

            if (GetBooleanProperty("DeleteWhenTriggered", true))
                worldStateService.ObjectManager.RemoveObject(tesObject.EntityId, tesObject.ResourceId, tesObject.ReferenceFormID, false);
        }
    }
}
