/*
 * Runs one shared stage hook for the Overseer cache quests: reaching stage 100 also sets stage
 * 9999. Each sealed subclass only picks its quest index and then defers to the base Init.
 */
using Server76.Logic.Common;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer
{
    public abstract class MQOverseerCacheQuestBase : StoryTellerQuestBase
    {
        internal override void OnStoryStage(ushort stage)
        {
            // The HasStage check keeps a repeated stage-100 notification from setting 9999 a
            // second time.
            if (stage == 100 && !Story.HasStage(9999))
                Story.SetStage(9999);
        }
    }

    public sealed class MQ_Overseer_CacheQuest_04_Firehouse : MQOverseerCacheQuestBase
    {
        public override void Init(StoryManagerEventData data)
        {
            // The index is assigned before base.Init, so it is already in place when the base
            // initialisation runs.
            QuestIndex = FormIDRemapper.FormIndexLists.Quests.STORYSTEPOneCalculatedSnowySleet;
            base.Init(data);
        }
    }

    public sealed class MQ_Overseer_CacheQuest_01_OverseersCamp : MQOverseerCacheQuestBase
    {
        public override void Init(StoryManagerEventData data)
        {
            QuestIndex = FormIDRemapper.FormIndexLists.Quests.MqOverseerCacheQuest01OverseersCamp;
            base.Init(data);
        }
    }
}
