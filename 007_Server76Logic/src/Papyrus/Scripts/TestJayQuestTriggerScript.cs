/*
 * Trigger script that starts a quest for a player actor entering its footprint volume.
 * OnTriggerEnter reads the QuestToStart object property, resolves it through the story tellers,
 * skips actors that already hold an instance of that quest, then asks the story manager to start
 * it with the actor, its location and the trigger as event data.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Papyrus.Scripts;

public sealed class TestJayQuestTriggerScript : ScriptBase
{
    /// <summary>
    /// Contact is tested against the footprint volume rather than any other TrapVolume kind.
    /// </summary>
    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public TestJayQuestTriggerScript(VMAD data, WorldStateService world) : base(data, world)
    {
    }

    /// <summary>
    /// Starts <c>QuestToStart</c> when an actor crosses this trigger (<c>OnTriggerEnter</c>).
    /// </summary>
    public override void OnTriggerEnter(Actor? actor, TesObject? trigger)
    {
        // A null actor or one without a session is ignored, because StartQuestPlayer is given the
        // actor's session.
        if (actor?.Session == null)
            return;
        uint qID = GetObjectProperty("QuestToStart");
        if (qID == 0)
            return;
        if (!worldStateService.StoryTellers.TryResolveQuest(qID, out FormIDRemapper.FormIndexLists.Quests foundQuest))
            return;
        // Prevents a second start when the actor already has this quest.
        if (actor.GetQuestInstance(foundQuest) != null)
            return;
        // StoryManager may be null, in which case nothing starts. The trigger reference is
        // originalFormID when non-zero, else EntityId; with no trigger it is 0.
        worldStateService.StoryManager?.StartQuestPlayer(
            qID,
            actor.Session,
            new StoryManagerEventData
            {
                actor = actor,
                locationId = actor.LocationId,
                objectRefID1 = trigger != null
                    ? (trigger.originalFormID != 0 ? trigger.originalFormID : trigger.EntityId)
                    : 0,
            });
    }

    public override void Dispose()
    {
    }
}
