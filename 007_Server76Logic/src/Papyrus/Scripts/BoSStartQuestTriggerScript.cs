/*
 * QuestToStart is resolved to a quest index so the code can test whether the player already has
 * that quest. QuestKeyword, when set, goes to StoryManager.InvokeScriptEvent before
 * StartQuestPlayer is tried. Both calls receive the same event data, which carries the actor, the
 * keyword, the trigger object and the actor's location. Only the enter handler acts; the Run
 * overloads and Dispose do nothing.
 */
namespace Server76.Logic.Papyrus.Scripts;

using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

/// <summary>
/// Mission-start touch volume: starts the configured quest for the entering player after
/// forwarding the configured quest keyword as a story event.
/// </summary>
public sealed class BoSStartQuestTriggerScript : ScriptBase
{
    public override TrapVolume? ContactVolume => TrapVolume.Footprint;

    public BoSStartQuestTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void OnTriggerEnter(Actor? actor, TesObject tesObject)
    {
        // Actors without a session are ignored, since StartQuestPlayer is given actor.Session.
        if (actor?.Session is null)
            return;

        var questId = GetObjectProperty("QuestToStart");
        if (questId == 0)
            return;

        var quest = (Quests)worldStateService.DataService.GetQUSTIndex(questId);
        // Entering again once the quest exists does nothing, and the story event is not sent
        // either.
        if (actor.GetQuestInstance(quest) is not null)
            return;

        var keyword = GetObjectProperty("QuestKeyword");
        var eventData = new StoryManagerEventData
        {
            actor = actor,
            keywordID = keyword,
            objectRefID1 = tesObject?.originalFormID ?? tesObject?.EntityId ?? 0,
            locationId = actor.LocationId
        };

        // A zero keyword skips the story event, but the quest is still started below.
        if (keyword != 0)
            worldStateService.StoryManager.InvokeScriptEvent(eventData, keyword);

        // The story event may already have started the quest; never start it a second time.
        if (actor.GetQuestInstance(quest) is null)
            worldStateService.StoryManager.StartQuestPlayer(questId, actor.Session, eventData);
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
    }

    public override void Run(TesObject tesObject)
    {
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
    }

    public override void Dispose()
    {
    }
}
