/*
 * Sets QuestIndex to the Lite RaiderPunk camp quest before calling base Init; all other behavior
 * comes from CompanionLiteCampBase.
 */
namespace Server76.Logic.QuestsContainer;

public sealed class COMP_Quest_Camp_Lite_RaiderPunk : CompanionLiteCampBase
{
    public override void Init(Server76.Logic.World.Managers.StoryManagerEventData eventData)
    {
        QuestIndex = Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests.COMP_Quest_Camp_Lite_RaiderPunk;
        base.Init(eventData);
    }
}
