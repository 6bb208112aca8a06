/*
 * Registers RE_TravelCMB06 as a story-manager quest under the RETravelNode node, keyed by FormId
 * 5414428; Init sets its quest index and then runs the base start-up.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    [StoryManagerQuestNode("RETravelNode", FormId)]
    public sealed class RE_TravelCMB06 : StoryTellerQuestBase
    {
        public const uint FormId = 5414428;
        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests.RE_TravelCMB06;
            base.Init(eventData);
        }
    }
}
