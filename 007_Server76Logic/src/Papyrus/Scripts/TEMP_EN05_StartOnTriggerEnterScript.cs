/*
 * When a player actor enters the trigger's footprint, sends a story event and starts a quest for
 * that player, unless the quest is already running on them. Both steps share one
 * StoryManagerEventData built from the actor and the trigger.
 */
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

public class TEMP_EN05_StartOnTriggerEnterScript(VMAD esmData, WorldStateService worldStateService) :
    ScriptBase(esmData, worldStateService)
{
    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public override void OnTriggerEnter(Actor actor, TesObject trigger)
    {
        if (actor?.Session == null) return;
        var quest = GetObjectProperty("QuestToStart");
        var eventKeyword = GetObjectProperty("StoryEventToSend");
        // StoryEventToSend takes precedence, and ActiveQuestKeyword is used only when it is 0.
        if (eventKeyword == 0) eventKeyword = GetObjectProperty("ActiveQuestKeyword");
        // The trigger reference prefers originalFormID and falls back to EntityId. A null trigger
        // gives 0.
        var data = new StoryManagerEventData
        {
            actor = actor,
            keywordID = eventKeyword,
            locationId = actor.LocationId,
            objectRefID1 = trigger == null ? 0 : trigger.originalFormID != 0 ? trigger.originalFormID : trigger.EntityId,
            Value1 = GetIntProperty("Value1")
        };
        if (eventKeyword != 0) worldStateService.StoryManager?.InvokeScriptEvent(data, eventKeyword);
        // The event is sent even when the quest is skipped. An existing quest instance on the
        // actor prevents a second start when the trigger is entered again.
        if (quest == 0 || !worldStateService.StoryTellers.TryResolveQuest(quest, out var questKey) ||
            actor.GetQuestInstance(questKey) != null) return;
        worldStateService.StoryManager?.StartQuestPlayer(quest, actor.Session, data);
    }

    public override void Dispose()
    {
    }
}
