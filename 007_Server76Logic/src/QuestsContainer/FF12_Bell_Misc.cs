/*
 * Runs a two-stage misc quest in which stage 100 shows objective 10 and stage 200 completes that
 * objective and the quest.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class FF12_Bell_Misc : FFStoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.FF12_Bell_Misc_868;
        base.Init(eventData);
    }

    internal override bool ApplyStoryStageObjectives(ushort stage)
    {
        // Other stages are reported as not handled.
        if (stage == 100) ApplyObjectives((10, false));
        else if (stage == 200) ApplyObjectives((10, true));
        else return false;
        return true;
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 200)
            Story.CompleteQuest();
    }
}
