/*
 * At stage 50 it picks one branch: stage 100 when the start event has a keyword id other than 0 or
 * uint.MaxValue, otherwise 300; if either branch stage is already recorded, nothing is set.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class MTN_MQ_Missing : Server76.Logic.Quest.Base.StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.MTN_MQ_Missing;
        base.Init(eventData);
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage != 50 || Story.HasStage(100) || Story.HasStage(300))
            return;

        var start = Story.StartEvent;
        Story.SetStage(start?.keywordID is > 0 and not uint.MaxValue ? (ushort)100 : (ushort)300, true);
    }
}
