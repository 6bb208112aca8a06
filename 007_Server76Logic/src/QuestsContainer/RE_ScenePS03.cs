/*
 * Runs a scripted encounter as a state machine keyed by stage numbers. When the story starts, a
 * repeating quarter-second timer watches the "Handy" alias's combat target. Once that target is
 * session-bound, the timer sets stage 250, which stops the delivery scene and arms a five-second
 * timer that moves the story to 300. Stage 300 drops the robot's threat and queues a give-up
 * scene. Stage 200 instead pays a leveled-list reward and jumps to 400, which clears the timers
 * and stops the scene before 1000 completes the quest.
 */
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Dispatcher-backed authored encounter from the Power Service Office.
    /// The player initiates delivery of the robot's message. If the robot
    /// engages the player, five seconds later Don Marbles gives up.
    /// A Deliver result pays the authored chip reward.
    /// </summary>
    public sealed class RE_ScenePS03 : StoryTellerQuestBase
    {
        /// <summary>
        /// The checks below depend on this order: any current stage at or above 250 means the robot
        /// has already engaged.
        /// </summary>
        private const ushort RewardStage = 200;
        private const ushort AttackedStage = 250;
        private const ushort GiveUpStage = 300;
        private const ushort EndStage = 400;
        private const ushort StopStage = 1000;
        private const uint DeliveryScene = 4070226;
        private const double CombatPollSeconds = 0.25;
        private const double GiveUpDelaySeconds = 5.0;
        /// <summary>
        /// Zero means no timer is pending; every delete resets the id, so a second delete does
        /// nothing.
        /// </summary>
        private uint combatTimerId;
        private uint giveUpTimerId;
        private bool rewardDelivered;
        internal override bool GrantsOwnRewards => true;
        internal override bool PlaysSimpleScenesOnActivation => false;

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests.RE_ScenePS03;
            base.Init(eventData);
        }

        internal override void OnStoryStarted()
        {
            // Reading the flag from stage history keeps a restarted story from paying the reward
            // twice.
            rewardDelivered = Story.HasStage(RewardStage);
            FillPlayerAlias("PrizePlayer");
            // Polling starts only before the attack; past that point there is nothing left to
            // watch for.
            if (Story.CurrentStage >= AttackedStage) return;
            combatTimerId = Story.World.TimerService.CreateTimer(
                CombatPollSeconds, _ => PollRobotCombat());
        }

        internal override void OnStoryResumed()
        {
            // Re-runs the current stage's handler so that, for example, a story resumed at 250
            // re-arms the give-up timer if none is pending.
            if (Story.CurrentStage >= AttackedStage)
                OnStoryStage(Story.CurrentStage);
        }

        internal override bool CanEnterStoryStage(ushort stage)
        {
            // Stages other than 100 and 200 always pass. Those two are refused once the reward is
            // paid or the robot has attacked or given up; for example, at current stage 250 a
            // request for 200 returns false.
            return stage is not (100 or RewardStage) ||
                   !rewardDelivered &&
                   Story.CurrentStage < AttackedStage &&
                   !Story.HasStage(AttackedStage) &&
                   !Story.HasStage(GiveUpStage);
        }

        internal override void OnStoryStage(ushort stage)
        {
            if (stage == RewardStage)
            {
                FillPlayerAlias("PrizeWinner");
                DeliverReward();
                // The reward path goes straight to 400 and skips 250 and 300.
                Story.SetStage(EndStage);
                return;
            }
            if (stage == AttackedStage)
            {
                DeleteCombatTimer();
                Story.World.DialogueManager.StopQuestScene(
                    Story.Owner, Story.World.DataService.Get<SCEN>(DeliveryScene));
                // A give-up timer that is already pending is kept rather than duplicated when this
                // handler runs again.
                if (giveUpTimerId != 0) return;
                giveUpTimerId = Story.World.TimerService.CreateTimer(
                    GiveUpDelaySeconds, _ =>
                    {
                        // The id is cleared first so it never refers to a timer that has already
                        // fired.
                        giveUpTimerId = 0;
                        // The story may have ended or moved on during the five seconds; in that
                        // case nothing happens.
                        if (Story.Active &&
                            Story.CurrentStage == AttackedStage)
                            Story.SetStage(GiveUpStage);
                    }, false);
                return;
            }
            if (stage == GiveUpStage)
            {
                StopRobotCombat();
                // If no authored scene can be queued, the story moves to 400 at once; otherwise
                // 400 is handed over together with the queued scene.
                if (!Story.TryQueueAuthoredScene("GiveUp", EndStage))
                    Story.SetStage(EndStage);
                return;
            }
            if (stage == EndStage)
            {
                DeleteTimers();
                Story.World.DialogueManager.StopQuestScene(
                    Story.Owner, Story.World.DataService.Get<SCEN>(DeliveryScene));
                Story.SetStage(StopStage);
                return;
            }
            // The Active check keeps a repeated stage 1000 from completing the quest twice.
            if (stage == StopStage && Story.Active) Story.CompleteQuest();
        }

        /// <summary>
        /// Deleting the timers here stops their callbacks from changing stages after the story
        /// ends.
        /// </summary>
        internal override void OnStoryFinishing(bool failed) => DeleteTimers();

        public override void Dispose()
        {
            DeleteTimers();
            base.Dispose();
        }

        private void PollRobotCombat()
        {
            if (!Story.Active)
            {
                DeleteCombatTimer();
                return;
            }
            if (Story.CurrentStage >= AttackedStage ||
                Story.HasStage(AttackedStage))
            {
                DeleteCombatTimer();
                return;
            }
            var robot = Robot();
            // Only a session-bound combat target counts as an attack. A null anywhere in the chain
            // leaves the poll running.
            if (robot?.AI?.Combat?.Target?.IsSessionBound != true) return;
            DeleteCombatTimer();
            Story.SetStage(AttackedStage);
        }

        private void StopRobotCombat()
        {
            var robot = Robot();
            var target = robot?.AI?.Combat?.Target;
            // The robot drops its current target, so it stops fighting when it gives up.
            if (target != null) robot.AI.Combat.ForgetThreat(target);
        }

        private Actor Robot()
        {
            var handy = Story.AliasNamed("Handy");
            // A missing alias (uint.MaxValue) and an unfilled alias (entity 0) both yield null.
            var entityId = handy == uint.MaxValue
                ? 0
                : Story.GetAliasEntityId(handy);
            return entityId == 0
                ? null
                : Story.World.ActorManager.GetActor(entityId);
        }

        private void FillPlayerAlias(string name)
        {
            var alias = Story.AliasNamed(name);
            if (alias != uint.MaxValue && Story.OwnerActor != null)
                Story.FillAlias(alias, Story.OwnerActor.EntityId);
        }

        private void DeliverReward()
        {
            // These early returns happen before the flag is set, so a missing owner or reward list
            // leaves the reward payable later.
            if (rewardDelivered || Story.OwnerActor == null) return;
            var rewardFormId = Story.BoundForm(
                "LL_Reward_RE_ScenePS03");
            var reward = rewardFormId == 0
                ? null
                : Story.World.DataService.Get<LVLI>(rewardFormId);
            if (reward == null) return;
            rewardDelivered = true;
            var player = Story.OwnerActor;
            // Counts are taken per SerializeID before the leveled list runs. Afterwards, each
            // stack whose count grew is reported with only the increase: 3 before and 5 after
            // reports 2, and a new stack counts up from 0.
            var before = player.Inventory.GetAllItems().ToDictionary(
                item => item.SerializeID, item => item.Count);
            Story.World.Inventories.ProcessLeveledItemList(
                reward, player.EntityId,
                Actor.NormalizePlayerLevel(player.Session?.PlayerSession?.Level ?? 1));
            var rewarded = new List<RewardItem>();
            foreach (var item in player.Inventory.GetAllItems())
            {
                var old = before.TryGetValue(item.SerializeID, out var count)
                    ? count
                    : 0u;
                if (item.Count <= old) continue;
                rewarded.Add(new RewardItem
                {
                    itemHandle = item.SerializeID,
                    LeveledListFormID = rewardFormId,
                    itemID = item.ItemFormID,
                    numOfRewardedItems = item.Count - old
                });
            }
            // Vanilla delivers the reward through Villa_DonMarbles. It is not
            // represented as an expandable quest reward, so this event must not
            // be recorded in QRD as a claimed reward.
            Story.SendRewardItems(rewarded);
            Logging.Write(Common.LogLevel.Wire,
                "RE_ScenePS03: delivered {0} reward stack(s) from 0x{1:X8} to player 0x{2:X8}.",
                rewarded.Count, rewardFormId, player.EntityId);
        }

        private void DeleteCombatTimer()
        {
            if (combatTimerId == 0) return;
            Story.World.TimerService.Delete(combatTimerId);
            combatTimerId = 0;
        }

        private void DeleteTimers()
        {
            DeleteCombatTimer();
            if (giveUpTimerId == 0) return;
            Story.World.TimerService.Delete(giveUpTimerId);
            giveUpTimerId = 0;
        }
    }
}
