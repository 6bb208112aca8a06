/*
 * Fires a story-manager event when an actor adds the host item to their inventory, driven entirely
 * by VMAD properties. OnAddedToPlayer first applies optional power-armor and sitting blocks, then
 * reads the keyword. It builds the event from the item's form ID, an optional override reference,
 * the actor's location and two integer values.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Sends a data-driven story event when an actor adds the host item to their inventory.
    /// </summary>
    public class DefaultRefOnAddedToPlayerSendEvent(VMAD? esmData, WorldStateService worldStateService)
        : ScriptBase(esmData, worldStateService)
    {
        public override void OnAddedToPlayer(Actor actor, TesObject itemHost, uint itemBaseFormId)
        {
            if (actor is null || itemHost is null || worldStateService?.StoryManager is null)
                return;

            // Both blocks default to false, so they apply only when the record sets them; any
            // nonzero PowerArmorId counts as being in power armor.
            if (GetBooleanProperty("BlockWhilePlayerIsInPowerArmor", false) && actor.PowerArmorId != 0)
                return;
            if (GetBooleanProperty("BlockWhilePlayerIsSitting", false) && actor.IsBusyInFurniture)
                return;

            uint keywordFormId = GetObjectProperty("MyStoryManagerKeyword");
            if (keywordFormId == 0)
                return;

            uint objectFormId = itemHost.originalFormID != 0 ? itemHost.originalFormID : itemHost.EntityId;
            // A nonzero akRef1 replaces the item as objectRefID1, while the log line still reports
            // the item's own form ID.
            uint alternateReference = GetObjectProperty("akRef1");
            worldStateService.StoryManager.InvokeScriptEvent(new StoryManagerEventData
            {
                actor = actor,
                keywordID = keywordFormId,
                locationId = actor.LocationId,
                objectRefID1 = alternateReference != 0 ? alternateReference : objectFormId,
                objectRefID2 = unchecked((uint)(GetBooleanProperty("SendContainerAsRef2", false) ? (int)objectFormId : -1)),
                Value1 = GetIntProperty("iValue1", 0),
                Value2 = GetIntProperty("iValue2", 0)
            }, keywordFormId);

            Common.Logging.Write(Common.LogLevel.Normal,
                "DefaultRefOnAddedToPlayerSendEvent: player {0} acquired {1} ({2}), sent keyword {3}.",
                Server76.Common.TypeHelpers.ToHex(actor.EntityId), Server76.Common.TypeHelpers.ToHex(objectFormId),
                Server76.Common.TypeHelpers.ToHex(itemBaseFormId), Server76.Common.TypeHelpers.ToHex(keywordFormId));
        }

        public override void Dispose()
        {
        }
    }
}
