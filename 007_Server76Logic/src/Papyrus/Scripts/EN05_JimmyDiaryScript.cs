/*
 * Runs when a player reads the book this script is attached to. It sets the actor value named by
 * the ValueToSet property to 1.0, then raises a story manager event keyed by the
 * EN05_PatriotismQuestActiveKeyword property.
 */
using Server76.Logic.NetworkHandling;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class EN05_JimmyDiaryScript : ScriptBase
    {
        public override void OnRead(AccountSession session, TesObject bookHost)
        {
            var actor = session?.ActiveActor;
            if (actor == null) return;
            uint valueID = GetObjectProperty("ValueToSet");
            // A property ID of zero is treated as unset and skips its step, so the two steps run
            // independently of each other.
            if (valueID != 0)
            {
                actor.SetActorValue(valueID, 1.0f, true, 0, 0, 0, 1);
            }
            uint keywordID = GetObjectProperty("EN05_PatriotismQuestActiveKeyword");
            if (keywordID != 0)
            {
                // Skipped when StoryManager is null. objectRefID1 uses the book's originalFormID
                // when it is above zero, otherwise its EntityId, and 0 when bookHost is null; for
                // example, originalFormID 0 with EntityId 0x1234 yields 0x1234.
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
        public EN05_JimmyDiaryScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
