/*
 * Ties one story-teller quest class to its quest index; everything else comes from
 * StoryTellerQuestBase.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class MQ_OverseerNukeHolotapeVisible : StoryTellerQuestBase
    {
        public override void Init(StoryManagerEventData data)
        {
            // Set before base.Init runs, so the base already sees this quest's index.
            QuestIndex = FormIndexLists.Quests._MQ_OverseerNukeHolotapeVisible_QUST_0003616A_Quests;
            base.Init(data);
        }
    }

}
