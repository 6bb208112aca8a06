/*
 * Ties the X1 MonongahNukeSilo cache quest class to its quest index; all other behaviour comes
 * from MQOverseerCacheQuestBase.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class MQ_Overseer_CacheQuest_X1_MonongahNukeSilo : MQOverseerCacheQuestBase
    {
        public override void Init(StoryManagerEventData data)
        {
            // Set before base.Init runs, so the base already sees this quest's index.
            QuestIndex = FormIndexLists.Quests._MQ_Overseer_CacheQuest_X1_MonongahNukeSilo_QUST_000287AB_Quests;
            base.Init(data);
        }
    }

}
