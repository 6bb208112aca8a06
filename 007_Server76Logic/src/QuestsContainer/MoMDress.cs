/*
 * Fills the production alias when the starting Claim the Garb stage becomes current. Crafting the
 * Mistress of Mystery outfit output completes objective 10 and sets the Complete stage.
 */
using Server76.Logic.Common;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer
{
    public sealed class MoMDress : MoMQuestBase
    {
        protected override ushort InitialPlayableStage => Story.StageMentioning("Claim the Garb");

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIDRemapper.FormIndexLists.Quests.MoMDress;
            base.Init(eventData);
        }

        internal override void OnStoryStage(ushort stage)
        {
            base.OnStoryStage(stage);
            if (Story.Active && Story.CurrentStage == stage && stage == InitialPlayableStage)
                Fill("QT_MoMProduction");
        }

        /// <summary>
        /// The &amp;&amp; short-circuits, so CompleteAndSet runs only for the matching output. Any
        /// other craft returns false.
        /// </summary>
        internal override bool HandleStoryItemCrafted(Actor actor, uint itemFormId)
            => IsCraftedOutput(itemFormId, "co_MoM_MistressOfMysteryOutfit") &&
               CompleteAndSet(10, Story.StageMentioning("Complete"));
    }
}
