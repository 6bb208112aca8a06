/*
 * Starts the quest named by UniqueQuestToStart when a qualifying actor enters the trigger
 * footprint. OnTriggerEnter skips actors without a session, an unset quest, and a quest the actor
 * already has an instance of. It then packs the actor, its location and the trigger's reference id
 * into StoryManagerEventData and asks the story manager to start the quest for the actor's
 * session.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Starts a configurable quest when the player enters a trigger zone.
/// </summary>
public class DefaultStartQuestOnTriggerEnter: ScriptBase
{
    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public DefaultStartQuestOnTriggerEnter(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService) {}

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        // Without a story manager there is nothing to start the quest with.
        if (actor == null || worldStateService?.StoryManager == null) return;
        // PlayerTriggerOnly defaults to true; even when it is false, the next check still drops
        // actors without a session, since the quest is started for that session.
        if (GetBooleanProperty("PlayerTriggerOnly", true) && !actor.IsSessionBound) return;
        if (actor.Session == null) return;
        uint questId = GetObjectProperty("UniqueQuestToStart");
        if (questId == 0) return;
        // An id that fails to resolve skips the duplicate check and still requests the quest.
        if (worldStateService.StoryTellers.TryResolveQuest(questId, out FormIndexLists.Quests questTarget) &&
            actor.GetQuestInstance(questTarget) != null) return;
        StoryManagerEventData triggerData = new()
        {
            actor = actor,
            locationId = actor.LocationId,
            objectRefID1 = tesObject?.originalFormID is > 0 ? tesObject.originalFormID : (tesObject?.EntityId ?? 0),
        };
        worldStateService.StoryManager.StartQuestPlayer(questId, actor.Session, triggerData);
        Logging.Write(LogLevel.Info, "DefaultStartQuestOnTriggerEnter: actor {0} entered {1}; requested quest {2}.",
            actor.EntityId.ToHex(), triggerData.objectRefID1.ToHex(), questId.ToHex());
    }

    public override void Dispose()
    {
    }
}
