/*
 * Handles a terminal menu selection: if the session has an active actor and the item matches the
 * script's menu ID, it sets a configured actor value to 1 and raises a story-manager event for a
 * configured keyword.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

public class MTR01_CompleteIntroScript : ScriptBase
{
    public override void OnMenuItemRun(
        AccountSession session,
        TesObject? terminalRef,
        uint menuItemId,
        uint terminalBaseId)
    {
        Actor? actor = session?.ActiveActor;
        if (actor == null || (int)menuItemId != GetIntProperty("iMenuID", 2))
            return;

        uint cachedGlobalId = GetObjectProperty("MTR01_Intro_Complete");
        // A zero ID skips only this step; the keyword event below still runs.
        if (cachedGlobalId != 0)
            actor.SetActorValue(cachedGlobalId, 1.0f, true, 0f, 0f, 0f, 1);

        uint keywordId = GetObjectProperty("MTR01_Intro_ActiveKeyword");
        if (keywordId != 0)
        {
            // The keyword goes both into the event data and as the dispatch key; with no terminal
            // reference, the object ID sent is 0.
            worldStateService.StoryManager.InvokeScriptEvent(new StoryManagerEventData
            {
                actor = actor,
                keywordID = keywordId,
                objectRefID1 = terminalRef?.EntityId ?? 0
            }, keywordId);
        }
    }

    public override void Dispose()
    {
    }

    public MTR01_CompleteIntroScript(VMAD esmData, WorldStateService? worldStateService)
        : base(esmData, worldStateService)
    {
    }
}
