/*
 * Drives a scout rank quest that counts merit badge challenges and daily quest completions and
 * sets stages as they add up. Starting or resuming the story starts a bound badge handler quest.
 * Stage events queue authored scenes, or skip ahead when a scene can't be queued. Most events end
 * in UpdateProgress, which recounts progress, updates the HUD text and sets completion stages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class P01C_Tadpole : P01QuestBase
    {
        public override void Init(World.Managers.StoryManagerEventData data)
        {
            QuestIndex = (FormIndexLists.Quests)927;
            base.Init(data);
        }

        internal override void OnStoryStarted()
        {
            base.OnStoryStarted();
            StartBoundQuest("P01C_Tadpole_BadgeHandlerQuest", "P01C_Tadpole_BadgeHandlerQuest_StartKeyword");
            UpdateProgress();
        }

        internal override void OnStoryResumed()
        {
            StartBoundQuest("P01C_Tadpole_BadgeHandlerQuest", "P01C_Tadpole_BadgeHandlerQuest_StartKeyword");
        }

        internal override void OnStoryStage(ushort stage)
        {
            // If the welcome scene cannot be queued, the quest moves straight to stage 500.
            if (stage == 400
                && !Story.TryQueueAuthoredScene("LeaderJaggyWelcome", 500))
                SetStage(500);
            if (stage == 500)
            {
                // Stage 500 gives the uniform and starts both daily quests, whose completion
                // OnRelatedStoryQuestCompleted handles.
                GiveItem(BoundForm("ScoutUniform"), 1);
                StartBoundQuest("OpTidyQuest", "TidyQuestKeyword");
                StartBoundQuest("StingsAndThingsQuest", "StingsQuestKeyword");
            }

            if (stage is 2100 or 2200 or 2300)
            {
                // 2200 picks PossumRankPompy, 2100 picks PossumRankJaggy and 2300 picks
                // PossumRankTreadly. If queuing fails, stage 9000 is set directly.
                var rankScene = stage == 2200
                    ? "PossumRankPompy"
                    : stage == 2100
                        ? "PossumRankJaggy"
                        : "PossumRankTreadly";
                if (!Story.TryQueueAuthoredScene(rankScene, 9000))
                    SetStage(9000);
            }
            UpdateProgress();
        }

        internal override bool HandleStoryChallengeCompleted(World.Classes.Actor actor, uint challengeFormId)
        {
            // Other challenges return false and leave progress untouched.
            if (!MeritBadges().Contains(challengeFormId)) return false;
            UpdateProgress();
            return true;
        }

        internal override void OnRelatedStoryQuestCompleted(StoryTeller.StoryTeller completedQuest)
        {
            // Each finished daily quest sets its bound stage, which defaults to 1200 or 1300.
            if (completedQuest.QuestFormID == BoundForm("OpTidyQuest"))
                SetStage((ushort)Story.BoundInt("DailyTidyStage", 1200));
            else if (completedQuest.QuestFormID == BoundForm("StingsAndThingsQuest"))
                SetStage((ushort)Story.BoundInt("DailyStingsStage", 1300));
            UpdateProgress();
        }

        private IReadOnlyCollection<uint> MeritBadges()
        {
            // Distinct non-zero challenge form ids from the script property; the set is empty when
            // the property is missing.
            return Property(ScriptContaining("P01C_TadpoleQuest"), "MeritBadgeChallenges")
                       ?.Data.ObjectDataArray
                       ?.Select(value => value.FormID).Where(value => value != 0).ToHashSet()
                   ?? [];
        }

        private void UpdateProgress()
        {
            // Three or more completed merit badges set the challenges-completed stage.
            var badges = MeritBadges().Count(Story.OwnerActor.CompletedChallenges.Contains);
            SetTextVariable("Badges", badges);
            if (badges >= 3)
                SetStage((ushort)Story.BoundInt("ChallengesCompletedStage", 1100));

            // Distinct merges stages bound to the same number: if two resolve to 1100, three
            // stages are required, not four.
            var requiredStages = new[]
            {
                (ushort)Story.BoundInt("ValueMinStage", 1000),
                (ushort)Story.BoundInt("ChallengesCompletedStage", 1100),
                (ushort)Story.BoundInt("DailyTidyStage", 1200),
                (ushort)Story.BoundInt("DailyStingsStage", 1300)
            }.Distinct().ToArray();
            var values = requiredStages.Count(Story.HasStage);
            SetTextVariable("Values", values);
            Story.RefreshHud();
            // The quest reaches the values-completed stage, 2000 by default, only when every
            // required stage is set.
            if (values == requiredStages.Length)
                SetStage((ushort)Story.BoundInt("ValuesCompletedStage", 2000));
        }
    }
}
