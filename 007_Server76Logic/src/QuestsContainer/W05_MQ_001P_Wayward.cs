/*
 * Two quest controllers share one story system. The first reacts to stage changes: it repoints the
 * Batter's aim alias, stages an execution of the Batter by Mort, makes the Batter attack or stand
 * down, grants a one-time reward taken from another quest's completion stage, and records who
 * killed the Batter. The second watches a conversation quest and, at stages 15 or 100, either
 * starts the first quest or moves it to a referral stage chosen by ReferralStage. Within the first
 * class, givingEarlyReward blocks a nested reward grant. The per-player executionStarted set lets
 * the execution run once and keeps the Batter from attacking after it has begun.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using LogLevel = Server76.Logic.Common.LogLevel;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Quest.Quests.TouristMawConstruction;

namespace Server76.Logic.QuestsContainer
{
    public class W05_MQ_001P_Wayward : StoryTellerQuestBase
    {
        /// <summary>
        /// Compared against an actor's DialogueQuest.QuestFormID to recognise actors whose dialogue
        /// state belongs to this quest.
        /// </summary>
        private const uint QuestFormId = 0x00405E14;
        private const int AliasOwningPlayer = 6;
        private const int AliasBatterAimTarget = 7;
        private const int AliasDuchess = 0;
        private const uint ThreatScene = 4242709u;
        private const uint PlayerKilledBatterAv = 5475845u;
        private const uint MortKilledBatterAv = 5636493u;
        private const int AliasBatter = 8;
        private const int AliasMort = 10;

        /// <summary>
        /// Set only while a supplemental reward is being granted, so a nested call during the grant
        /// returns at once.
        /// </summary>
        private bool givingEarlyReward;

        /// <summary>
        /// Resolves the routing value carried by the keyword-matched STORY_MANAGER_QUEST_STAGE event.  A missing,
        /// fractional, non-finite, or unauthored value preserves the existing start stage.
        /// </summary>
        internal static ushort ResolveReferralStartStage(QUST quest, StoryManagerEventData startEvent, ushort fallback)
        {
            // A null event yields 0 here and fails the keyword test, so the fallback is kept. For
            // example, a Value1 of 302 with the right keyword and an authored stage 302 gives 302.
            // A Value1 of 302.5, 70000 or NaN fails a comparison and keeps the fallback.
            var stage = startEvent?.Value1 ?? 0f;
            return startEvent?.keywordID == 0x00405EC6
                   && stage > 0f && stage <= ushort.MaxValue && stage == float.Truncate(stage)
                   && quest?.Stages?.Any(value => value.StageIndex == (ushort)stage) == true
                ? (ushort)stage
                : fallback;
        }

        /// <summary>
        /// True while the speaker is this quest's alias-0 dialogue actor and the player's story is active and
        /// not yet finished.
        /// </summary>
        internal static bool HoldsVendorMenu(WorldStateService world, Actor player, Actor speaker)
        {
            // Only an actor whose dialogue state is this quest with alias 0 filled qualifies;
            // every other speaker returns false.
            if (player == null || speaker?.DialogueQuest is not { QuestFormID: QuestFormId } state ||
                state.FilledAliasId != 0)
                return false;

            // A missing StoryTellers registry or story gives null, which fails the pattern test;
            // reaching stage 9000 counts as finished.
            StoryTeller.StoryTeller quest = world.StoryTellers?.Get(player.EntityId, FormIndexLists.Quests.W05_MQ_001P_Wayward);
            return quest is { Active: true } && !quest.HasStage(9000);
        }

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests.W05_MQ_001P_Wayward;
            base.Init(eventData);
            // The startStage in place after base.Init is the fallback, so it changes only when the
            // event carries a valid authored stage.
            startStage = ResolveReferralStartStage(getQuest, eventData, startStage);
        }

        /// <summary>
        /// The Batter first aims at the Duchess alias.
        /// </summary>
        internal override void OnStoryStarted() => AimBatterAt(AliasDuchess);

        internal override void OnStoryResumed()
        {
            // A resume after stage 705 retries the reward; the reward method's own actor-value
            // check stops a second payout once one has succeeded.
            if (Story.HasStage(705))
                GiveEarlyRadicalReward();

            float received;
            Story.OwnerActor.TryGetDisplayValue(5788394u, out received);
            // With stage 105 not reached and the display value below 1, nothing more is done on
            // resume.
            if (!Story.HasStage(105) && received < 1f)
                return;

            if (PenningtonDialogue.ShouldAdvance(105, Story.CurrentStage, Story.HasStage(105)))
                Story.SetStage(105);
            PenningtonDialogue.CompleteReferral(Story);
        }

        internal override bool PlaysSimpleScenesOnActivation => false;

        internal override bool OwnsStoryObjectives => true;

        internal override void OnStoryStage(ushort stage)
        {
            if (stage == 705)
                GiveEarlyRadicalReward();
            // At stage 500 the threat scene is stopped only if stage 425 was never reached.
            if (stage == 500 && !Story.HasStage(425))
                Story.World.DialogueManager.StopQuestScene(
                    Story.OwnerActor?.Session, Story.World.DataService.Get<SCEN>(ThreatScene));
            // Stages 500 and 510 aim the Batter at the owning player, while 102, 400, 515 and 516
            // aim it at the Duchess. Other stages leave the aim alias as it is.
            if (stage is 500 or 510)
                AimBatterAt(AliasOwningPlayer);
            else if (stage is 102 or 400 or >= 515 and <= 516)
                AimBatterAt(AliasDuchess);
            // Runs after any aim change, for every stage.
            OnDialogueSetStage(Story.OwnerActor, stage);
        }

        internal static QuestLogEntry EarlyRadicalReward(QUST radical, bool negotiated)
        {
            // Returns null when the quest, its stages or stage 9000 are missing.
            QuestStage completion = radical?.Stages?.FirstOrDefault(stage => stage.StageIndex == 9000);
            if (completion is null)
                return null;

            // The negotiated flag picks which currency global the reward row must carry.
            uint rewardGlobal = negotiated ? 5537980u : 5537979u;
            // Takes the first reward row, across all log entries of stage 9000, whose global
            // matches; null if none does.
            return completion.LogEntries
                .SelectMany(entry => entry.RewardRows)
                .FirstOrDefault(row => row.CurrencyAmountGlobal == rewardGlobal);
        }

        internal static bool NeedsEarlyRadicalReward(float received, bool radicalCompleted)
        {
            // For example, received 0 with the other quest not completed gives true, while
            // received 1 or a completed quest gives false.
            return received < 1f && !radicalCompleted;
        }

        private void GiveEarlyRadicalReward()
        {
            Actor player = Story.OwnerActor;
            if (player == null || givingEarlyReward)
                return;

            float received;
            player.TryGetDisplayValue(5537995u, out received);
            // Completion of quest index 748 or a display value of at least 1 means no early reward
            // is owed.
            if (!NeedsEarlyRadicalReward(received, player.completedQuestIndexes.Contains(748u)))
                return;

            float negotiated;
            player.TryGetDisplayValue(4242727u, out negotiated);
            // A display value of 1 or more counts as negotiated.
            QuestLogEntry reward = EarlyRadicalReward(Story.World.ESM.GetRawTyped<QUST>(4257214u, "QUST"), negotiated >= 1f);
            if (reward is null)
            {
                Logging.Write(LogLevel.Warning, "Wayward stage 705: authored Hunter for Hire reward row missing");
                return;
            }

            // The flag is cleared in finally, so an exception from the grant does not leave
            // further rewards blocked.
            givingEarlyReward = true;
            try
            {
                // The marker value is set only when the grant reports success, so a failed grant
                // is tried again on the next stage 705 or resume.
                if (Story.GrantSupplementalReward(reward))
                    player.SetActorValue(5537995u, 1f, true, 0f, 0f, 0f, 1);
            }
            finally
            {
                givingEarlyReward = false;
            }
        }

        internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        {
            // Only the Batter's death is handled; every event still returns false below.
            if (aliasId == AliasBatter && kind == "death")
            {
                Actor player = Story.OwnerActor;
                if (player != null && actorEntityId != 0)
                {
                    // If the owning player is the killer, the player-kill value is chosen; if
                    // Mort's filled alias entity is the killer, the Mort value is chosen. Any
                    // other killer leaves nothing recorded, and either value is always written on
                    // the owning player.
                    uint? killedAv = actorEntityId == player.EntityId
                        ? PlayerKilledBatterAv
                        : actorEntityId == Story.GetAliasEntityId(AliasMort)
                            ? MortKilledBatterAv
                            : null;
                    if (killedAv.HasValue)
                    {
                        player.SetActorValue(killedAv.Value, 1f, true, 0f, 0f, 0f, 1);
                        Logging.Write(LogLevel.Trace, "W05_MQ_001P_Wayward: the Batter was killed by 0x{0:X8} — set AV 0x{1:X8}",
                            actorEntityId, killedAv.Value);
                    }
                }
            }
            return false;
        }

        private void AimBatterAt(int alias)
        {
            if (Story.OwnerActor == null)
                return;
            // Alias 6 resolves straight to the owner; other aliases go through FindQuestActor, and
            // a 0 result leaves the aim alias unchanged.
            uint target = alias == AliasOwningPlayer
                ? Story.OwnerActor.EntityId
                : FindQuestActor(Story.OwnerActor, alias)?.EntityId ?? 0;
            if (target == 0)
                return;
            Story.FillAlias(AliasBatterAimTarget, target);
            // After the aim alias is refilled, the Batter's AI re-evaluates its spawn packages, if
            // it has any.
            if (FindQuestActor(Story.OwnerActor, AliasBatter) is { SpawnPackages: not null } batter)
                batter.AI?.ReevaluatePackages(batter.SpawnPackages);
        }

        private void OnDialogueSetStage(Actor player, int stage)
        {
            if (player == null) return;
            switch (stage)
            {
                // Stages 445 and 450 have Mort execute the Batter.
                case 445: case 450:
                    ExecuteQuestActor(player, AliasMort, AliasBatter, stage);
                    break;
                case 520: case 525:
                    // Once an execution has begun for this player, stages 520 and 525 no longer
                    // turn the Batter on the player.
                    if (!executionStarted.Contains(player.EntityId))
                        BatterAttacksPlayer(player, stage);
                    break;
                case 530:
                    BatterStandsDown(player);
                    break;
            }
        }

        /// <summary>
        /// Turns the Batter hostile to the current player.
        /// </summary>
        private void BatterAttacksPlayer(Actor player, int stage)
        {
            var batter = FindQuestActor(player, AliasBatter);
            if (batter?.AI == null)
            {
                Logging.Write(LogLevel.Trace,
                    "W05_MQ_001P_Wayward: stage {0} — no live Batter (alias 8) in player 0x{1:X8}'s instance",
                    stage, player.EntityId);
                return;
            }

            Logging.Write(LogLevel.Trace, "W05_MQ_001P_Wayward: stage {0} — Batter 0x{1:X8} turns hostile to player 0x{2:X8}", stage, batter.EntityId, player.EntityId);
            batter.AI.SetAggression(true);
            // A threat of 200 is registered before the player is set as combat target.
            batter.AI.Combat?.RegisterThreat(player, 200f);
            batter.AI.SetCombatTarget(player);
        }

        /// <summary>
        /// Turns the killer on the victim and, if the victim is still alive after two seconds, kills it
        /// directly on the killer's behalf.
        /// </summary>
        private void ExecuteQuestActor(Actor player, int killerAlias, int victimAlias, int stage)
        {
            Actor killer = FindQuestActor(player, killerAlias);
            Actor victim = FindQuestActor(player, victimAlias);
            // The step is skipped if the killer has no AI, or if the victim is missing or already
            // dead.
            if (killer?.AI == null || victim == null || victim.IsDead)
            {
                Logging.Write(LogLevel.Trace,
                    "W05_MQ_001P_Wayward: stage {0} — execution skipped (killer alias {1}: {2}, victim alias {3}: {4})",
                    stage, killerAlias, killer?.EntityId.ToHex() ?? "missing", victimAlias, victim?.EntityId.ToHex() ?? "missing");
                return;
            }
            // Add returns false for a player already recorded, so each player's execution starts
            // at most once; this class never removes entries.
            if (!executionStarted.Add(player.EntityId))
                return;

            // The victim's Essential flag is cleared before the attack.
            victim.Essential = false;
            Logging.Write(LogLevel.Trace, "W05_MQ_001P_Wayward: stage {0} — 0x{1:X8} executes 0x{2:X8}", stage, killer.EntityId, victim.EntityId);
            killer.AI.SetAggression(true);
            killer.AI.Combat?.RegisterThreat(victim, 500f);
            killer.AI.SetCombatTarget(victim);
            // After two seconds, a victim that is neither dead nor disabled is killed with damage
            // credited to the killer. A killer that is still alive then has its combat target and
            // aggression cleared.
            Story.World.TimerService.CreateTimer(2d, _ =>
            {
                if (!victim.IsDead && !victim.Disabled)
                {
                    Logging.Write(LogLevel.Trace, "W05_MQ_001P_Wayward: stage {0} failsafe — killing 0x{1:X8} directly (attributed to 0x{2:X8})",
                        stage, victim.EntityId, killer.EntityId);
                    victim.ApplyDamage(99999f, killer);
                }

                if (!killer.IsDead && killer.AI != null)
                {
                    killer.AI.SetCombatTarget(null);
                    killer.AI.SetAggression(false);
                }
            });
        }

        private void BatterStandsDown(Actor player)
        {
            Actor batter = FindQuestActor(player, AliasBatter);
            if (batter?.AI == null)
                return;
            batter.AI.SetCombatTarget(null);
            batter.AI.SetAggression(false);
            // The Batter sheathes and re-evaluates its spawn packages after its target and
            // aggression are cleared.
            batter.PlayAnimState(AnimState.WeaponSheathe);
            if (batter.SpawnPackages != null)
                batter.AI.ReevaluatePackages(batter.SpawnPackages);
        }

        private Actor FindQuestActor(Actor player, int aliasId)
        {
            // A living actor in the story's explicit alias fill is preferred. Otherwise the first
            // living actor found with this quest's dialogue state, a matching alias and the
            // player's location is returned; null if none matches.
            if (Story.ResolveEntity(Story.GetAliasEntityId((uint)aliasId)) is Actor explicitFill && !explicitFill.IsDead)
                return explicitFill;
            foreach (var actor in Story.World.ActorManager.GetActors())
            {
                if (actor?.DialogueQuest is { QuestFormID: QuestFormId } dialogue &&
                    dialogue.FilledAliasId == aliasId && actor.LocationId == player.LocationId && !actor.IsDead)
                    return actor;
            }

            return null;
        }

        /// <summary>
        /// Keyed by player entity id; ExecuteQuestActor adds entries and OnDialogueSetStage reads
        /// them.
        /// </summary>
        private readonly HashSet<uint> executionStarted = [];
    }

    public sealed class W05_MQ_001P_Wayward_LaceyIselaScene : StoryTellerQuestBase
    {
        private const FormIndexLists.Quests Wayward = FormIndexLists.Quests.W05_MQ_001P_Wayward;
        private const uint IntroScene = 4218571u;
        private const uint LoopScene = 4218572u;
        private const uint MainConversationStarted = 5484374u;

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests.W05_MQ_001P_Wayward_LaceyIselaScene;
            base.Init(eventData);
        }

        internal override void OnStoryStarted()
        {
            // If both stages are already set at start, stage 100 takes precedence over 15.
            if (Story.HasStage(100))
                ReferToWayward(100);
            else if (Story.HasStage(15))
                ReferToWayward(15);
        }

        internal override void OnStoryStage(ushort stage)
        {
            if (stage is 15 or 100)
                ReferToWayward(stage);
            else if (stage == 30)
            {
                // Stage 30 stops both the intro and loop scenes, then sets the main-conversation
                // actor value on the owner.
                Story.World.DialogueManager.StopQuestScene(
                    Story.OwnerActor?.Session, Story.World.DataService.Get<SCEN>(IntroScene));
                Story.World.DialogueManager.StopQuestScene(
                    Story.OwnerActor?.Session, Story.World.DataService.Get<SCEN>(LoopScene));
                Story.OwnerActor?.SetActorValue(MainConversationStarted, 1f, true, 0f, 0f, 0f, 1);
            }
            else if (stage == 200)
                Story.StopQuest();
        }

        private void ReferToWayward(ushort conversationStage)
        {
            var player = Story.OwnerActor;
            if (player?.Session == null)
                return;

            // The story may be null; then it counts as inactive and hasStage answers false for
            // every stage.
            var wayward = Story.World.StoryTellers.Get(player.EntityId, Wayward);
            bool waywardActive = wayward?.Active == true;
            ushort? referralStage = ReferralStage(conversationStage, waywardActive, player.completedQuestIndexes.Contains((uint)Wayward),
                stage => wayward?.HasStage(stage) == true);
            if (referralStage is not { } obtainStage)
                return;

            // An active story jumps to the referral stage; otherwise the quest is started at that
            // stage for the player's session.
            if (waywardActive)
            {
                wayward.SetStage(obtainStage);
                return;
            }

            Story.World.StoryTellers.StartQuest(player.Session, Wayward, obtainStage,
                new StoryManagerEventData { actor = player });
        }

        internal static ushort? ReferralStage(ushort conversationStage, bool active, bool completed, Func<ushort, bool> hasStage)
        {
            // For example, conversation stage 15 gives 200 when the quest is inactive, not
            // completed and lacks stages 302, 310, 400 and 9000. Stage 100 gives 302 whether or
            // not the quest is active, and stage 15 on an active quest gives null.
            if (completed || hasStage(302) || hasStage(310) || hasStage(400) || hasStage(9000))
                return null;
            if (conversationStage == 15 && !active)
                return 200;
            if (conversationStage == 100)
                return 302;
            return null;
        }
    }
}
