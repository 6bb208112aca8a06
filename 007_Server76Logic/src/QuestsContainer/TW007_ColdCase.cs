/*
 * Runs this quest's opening branch. When the story starts, it fills the quest-giver alias from the
 * plan. When stage 1 arrives, it sets stage 99 if the owning player is within range of that
 * alias's entity, and stage 100 if not. When the owning player activates that alias, a delayed
 * timer sets stage 200.
 */
namespace Server76.Logic.QuestsContainer
{
    public sealed class TW007_ColdCase : Quest.Base.StoryTellerQuestBase
    {
        /// <summary>
        /// NearAnnie compares this against a squared distance, so it is squared there rather than
        /// used directly.
        /// </summary>
        private const float ProximityStartRange = 8192f;
        private const float GreetingSeconds = 6f;

        public override void Init(World.Managers.StoryManagerEventData eventData)
        {
            QuestIndex = Common.FormIDRemapper.FormIndexLists.Quests.TW007_ColdCase;
            base.Init(eventData);
        }

        internal override void OnStoryStarted()
        {
            uint nanny = Story.AliasNamed("QuestGiver_Nanny");
            if (nanny != uint.MaxValue)
                Story.TryFillAliasFromPlan(nanny);
        }

        internal override void OnStoryStage(ushort stage)
        {
            // Branching happens only once: if stage 99, 100 or 200 is already set, reaching stage
            // 1 again does nothing.
            if (stage != 1 || Story.HasStage(99) || Story.HasStage(100) || Story.HasStage(200))
                return;

            Story.SetStage(NearAnnie() ? (ushort)99 : (ushort)100);
        }

        internal override bool WatchesStoryAliasEvent(uint aliasId, string kind)
        {
            uint annie = Story.AliasNamed("QuestGiver_Nanny");
            return kind == "activated" && aliasId == annie;
        }

        internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        {
            uint annie = Story.AliasNamed("QuestGiver_Nanny");
            if (kind != "activated" || aliasId != annie || actorEntityId != Story.OwningPlayer || Story.HasStage(200))
                return false;

            // The timer checks Active and stage 200 again when it fires, because the story can end
            // or reach stage 200 during the six-second wait.
            Story.World.TimerService.CreateTimer(GreetingSeconds, _ =>
            {
                if (Story.Active && !Story.HasStage(200))
                    Story.SetStage(200);
            }, false, true);
            return false;
        }

        private bool NearAnnie()
        {
            World.Classes.Actor? player = Story.OwnerActor;
            uint annie = Story.AliasNamed("QuestGiver_Nanny");
            // uint.MaxValue means the alias name is unknown, and both 0 and uint.MaxValue count as
            // no entity.
            uint annieRef = annie == uint.MaxValue ? 0 : Story.GetAliasEntityId(annie);
            System.Numerics.Vector3? annieAt = annieRef == uint.MaxValue || annieRef == 0
                ? null
                : Story.ResolvePosition(annieRef);
            // Squared distances avoid a square root. A player 8000 units away gives 64,000,000,
            // which is within 8192² (67,108,864), so the result is true.
            return player is not null
                && annieAt is not null
                && System.Numerics.Vector3.DistanceSquared(player.Position, annieAt.Value) <= ProximityStartRange * ProximityStartRange;
        }
    }
}
