/*
 * Runs when a player reads the book carrying this script. It sets the actor value named by the
 * ValueToSet property to 1.0, then raises a story manager event keyed by the
 * EN05_QuestActiveKeyword property.
 */
using Server76.Logic.NetworkHandling;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class EN05_UniformLogScript : ScriptBase
    {
        public override void OnRead(AccountSession session, TesObject bookHost)
        {
            var actor = session?.ActiveActor;
            if (actor == null) return;

            uint valueID = GetObjectProperty("ValueToSet");
            // A zero ID means the property is unset, and that step is skipped.
            if (valueID != 0)
            {
                actor.SetActorValue(valueID, 1.0f, true, 0, 0, 0, 1);
            }

            uint keywordID = GetObjectProperty("EN05_QuestActiveKeyword");
            if (keywordID != 0)
            {
                // Nothing is raised if StoryManager is null. objectRefID1 takes originalFormID
                // when it is above zero, otherwise EntityId, and 0 if bookHost is null; for
                // example, originalFormID 0x5 gives 0x5.
                worldStateService.StoryManager?.InvokeScriptEvent(
                    new Server76.Logic.World.Managers.StoryManagerEventData
                    {
                        actor = actor,
                        keywordID = keywordID,
                        locationId = actor.LocationId,
                        objectRefID1 = bookHost?.originalFormID > 0 ? bookHost.originalFormID : (bookHost?.EntityId ?? 0),
                    },
                    keywordID);
            }
        }
        public override void Dispose()
        {
        }
        public EN05_UniformLogScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
