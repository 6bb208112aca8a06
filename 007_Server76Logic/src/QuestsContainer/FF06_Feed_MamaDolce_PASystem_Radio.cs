/*
 * When the story starts, fills the FactoryPASystem alias from the plan and, only if that succeeds,
 * queues the plan's first scene as a repeatable scene on that alias.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class FF06_Feed_MamaDolce_PASystem_Radio : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.FF06_Feed_MamaDolce_PASystem_Radio;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        uint paSystem = Story.AliasNamed("FactoryPASystem");
        if (!Story.TryFillAliasFromPlan(paSystem)) return;
        // FirstOrDefault yields 0 when the plan lists no scenes, and the check below then skips
        // queuing.
        uint scene = Story.Plan.Scenes.Select(value => value.FormID).FirstOrDefault();
        if (scene != 0) Story.TryQueueRepeatableScene(scene, paSystem);
    }
}
