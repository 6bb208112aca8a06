/*
 * Registers RE_TravelMP02 under the RETravelNode story-manager node, keyed by FormId 3533830; Init
 * assigns its quest index before running the base start-up, and no other behaviour is overridden.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    [StoryManagerQuestNode("RETravelNode", FormId)]
    public sealed class RE_TravelMP02 : StoryTellerQuestBase
    {
        public const uint FormId = 3533830;
        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests.RE_TravelMP02;
            base.Init(eventData);
        }
    }
}
