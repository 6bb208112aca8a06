/*
 * Runs a lure-based event in phases. While the story sits at the start-up stage, each lure alias
 * activation counts once; when every lure is counted, shared objective 10 completes and the
 * lures-enabled stage is set. After that, activating a not-yet-oriented lure while no wave is
 * running starts the encounter wave matching that lure's position in the alias list. Clearing the
 * last lure's wave reaches the orientation-complete stage, which arms a flee timer leading to the
 * wipe-out stage, and enemy deaths then drive the stages on to completion. Stage numbers and
 * counters come from quest script properties, and state and stage changes go to the shared story
 * when one exists, otherwise to this story.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// B.L.A.S.T. initialization, marker activation and wipe-out objective.
    /// </summary>
    public sealed class ENs02_Blast : ENCommendationEventBase
    {
        private const string QuestScript = "ENs02_BlastQuestScript";
        /// <summary>
        /// Used only when there is no shared story; otherwise State returns one instance held by
        /// the shared story, so every participant sees the same lure sets and wave.
        /// </summary>
        private readonly BlastState privateState = new BlastState();
        /// <summary>
        /// Indexed by a lure's position in LureAliases: the first lure starts "Wave One" and the
        /// sixth "Wave Six"; lures past the sixth start no wave.
        /// </summary>
        private static readonly string[] WaveNames =
        { "Wave One", "Wave Two", "Wave Three", "Wave Four", "Wave Five", "Wave Six" };

        protected override uint FormId => 0x0000D053;

        internal override void OnStoryStarted()
        {
            base.OnStoryStarted();
            // Each lure alias is filled from the plan, then the progress text variables are
            // published with their starting counts.
            foreach (uint lure in LureAliases()) Story.TryFillAliasFromPlan(lure);
            UpdateProgress(State);
        }

        internal override bool WatchesStoryAliasEvent(uint aliasId, string kind)
            => string.Equals(kind, "activated", StringComparison.OrdinalIgnoreCase) &&
               LureAliases().Contains(aliasId);

        internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        {
            if (!string.Equals(kind, "activated", StringComparison.OrdinalIgnoreCase) ||
                !LureAliases().Contains(aliasId)) return false;
            var state = State;
            ushort initialization = Stage("iStartUpStage");
            ushort luresEnabled = Stage("iLuresEnabledStage");
            if (Story.CurrentStage == initialization)
            {
                // HashSet.Add returns false for a lure already counted, so a repeat activation is
                // reported handled with no sound or progress change.
                if (!state.InitializedLures.Add(aliasId)) return true;
                LureSound(targetEntityId, "BroadcastInitSound");
                UpdateProgress(state);
                // Example: with 4 lure aliases, the fourth distinct activation brings the count to
                // 4, completing objective 10 and setting the lures-enabled stage.
                if (state.InitializedLures.Count == LureAliases().Count)
                {
                    CompleteSharedObjective(10);
                    SetSharedStage(luresEnabled);
                }
                return true;
            }
            // An activation is ignored but reported handled before lures are enabled, once all
            // enemies have spawned, or while a wave runs. Add is tested last, so a lure is marked
            // oriented only when every other check passes.
            if (Story.CurrentStage < luresEnabled || Story.CurrentStage >= Stage("iAllEnemiesSpawnedStage") ||
                state.ActiveWave >= 0 || !state.OrientedLures.Add(aliasId)) return true;
            int waveIndex = LureAliases().ToList().IndexOf(aliasId);
            if (waveIndex < 0 || waveIndex >= WaveNames.Length) return true;
            state.ActiveWave = waveIndex;
            LureSound(targetEntityId, "BroadcastSoundtoPlay");
            UpdateProgress(state);
            if (state.OrientedLures.Count == 1) SetSharedStage(Stage("iFirstOrientationStage"));
            // The wave runs on the shared story's first active participant, or on this story when
            // there is none.
            StoryTeller.StoryTeller teller = SharedStory?.ActiveParticipants.FirstOrDefault(t => t.Active) ?? Story;
            var wave = teller.Plan.WaveById(WaveNames[waveIndex]);
            // The teller's current stage is passed, raised to at least 1. The clear callback feeds
            // OnLureWaveCleared and the last-spawn callback sets the wave's authored stage.
            if (wave == null || !teller.StartEncounterWave(WaveNames[waveIndex], Math.Max((ushort)1, teller.CurrentStage), null,
                    () => OnLureWaveCleared(state, waveIndex, wave.StageToSetAtEnd),
                    _ => SetSharedStage(wave.StageToSetOnLastSpawn)))
            {
                // When the wave is missing or does not start, the lure is rolled back so a later
                // activation can retry it.
                state.ActiveWave = -1;
                state.OrientedLures.Remove(aliasId);
                UpdateProgress(state);
            }
            return true;
        }

        internal override void OnStoryStage(ushort stage)
        {
            if (stage == Stage("iOrientationCompleteStage"))
            {
                BlastState state = State;
                // Only one flee timer is armed per state, even if the orientation-complete stage
                // is reached again.
                if (state.FleeTimerArmed) return;
                state.FleeTimerArmed = true;
                BlastMarkerAudio("BroadcastArrayActiveAudio_Impl");
                // Taken from iFleeTimerLength, defaulting to 15 and never below 1.
                int fleeLength = Math.Max(1, ScriptInt(QuestScript, "iFleeTimerLength", 15));
                Story.World.TimerService.CreateTimer(fleeLength, _ =>
                {
                    // The bomb drops only if the shared story (or this story when there is none) is
                    // still at the orientation-complete stage when the timer fires.
                    if ((SharedStory?.CurrentStage ?? Story.CurrentStage) == stage)
                    {
                        BlastMarkerAudio("BroadcastBombDropAudio_Impl");
                        SetSharedStage(Stage("iWipeOutRemainingEnemiesStage"));
                    }
                });
            }
            else if (stage == Stage("iWipeOutRemainingEnemiesStage") && AllEnemiesDead())
                SetSharedStage(Stage("iEnemiesDeadStage"));
            else if (stage == Stage("iEnemiesDeadStage"))
                SetSharedStage(Stage("iCompletionStage"));
        }

        internal override bool HandleStoryActorDeath(Actor actor, Actor attacker)
        {
            // Deaths only matter at the wipe-out stage, and false is returned in every case, so
            // the death is never reported as consumed.
            if (Story.CurrentStage != Stage("iWipeOutRemainingEnemiesStage")) return false;
            if (AllEnemiesDead()) SetSharedStage(Stage("iEnemiesDeadStage"));
            return false;
        }

        private void LureSound(uint lureEntity, string function)
        {
            WorldStateService world = Story.World;
            TesObject lure = world.ObjectManager[lureEntity];
            if (lure == null) return;
            // Sends the named ENs02_LureRefScript function to clients within 6000 of the lure's
            // position.
            world.QueueAllInRange(lure.Position, 6000f, MessageTransformer.New<ScriptRMIMsgToClient>(msg =>
                msg.ScriptRMIMsg = new ScriptRMIMsg { m_entityId = lureEntity, m_scriptName = "ENs02_LureRefScript", m_functionName = function }), null, lureEntity);
        }

        private void BlastMarkerAudio(string function)
        {
            WorldStateService world = Story.World;
            // Anchored at the first lure alias that resolves to an existing object; if none
            // resolves, nothing is broadcast.
            TesObject anchor = LureAliases()
                .Select(alias => world.ObjectManager[Story.GetAliasEntityId(alias)])
                .FirstOrDefault(o => o != null);
            if (anchor != null) ENs02_BlastMarkerScript.Broadcast(world, anchor.Position, function, 12000f);
        }
        private BlastState State => SharedStory?.GetOrCreateRuntimeState("ENs02_Blast", () => new BlastState()) ?? privateState;
        private IReadOnlyList<uint> LureAliases() => ScriptAliases(QuestScript, "LureAliases");

        private bool AllEnemiesDead()
        {
            uint enemies = ScriptAlias(QuestScript, "AllEnemies");
            // An unfilled AllEnemies alias (uint.MaxValue) counts as all dead, so the wipe-out
            // stage advances at once.
            return enemies == uint.MaxValue || (SharedStory?.ActiveParticipants.FirstOrDefault(teller => teller.Active) ?? Story)
                .AliasActorsAllDead(enemies);
        }
        /// <summary>
        /// Values outside 0..65535 are clamped; a missing property gives 0, which SetSharedStage
        /// ignores.
        /// </summary>
        private ushort Stage(string property) => (ushort)Math.Clamp(ScriptInt(QuestScript, property, 0), 0, ushort.MaxValue);

        /// <summary>
        /// Lures counted during start-up, lures whose wave has started, the running wave index (-1
        /// for none), and whether the flee timer is armed.
        /// </summary>
        private sealed class BlastState
        {
            public HashSet<uint> InitializedLures { get; } = new HashSet<uint>();
            public HashSet<uint> OrientedLures { get; } = new HashSet<uint>();
            public int ActiveWave { get; set; } = -1;
            public bool FleeTimerArmed { get; set; }
        }
        private void OnLureWaveCleared(BlastState state, int waveIndex, ushort authoredEndStage)
        {
            // A clear callback for a wave that is no longer the active one changes nothing.
            if (state.ActiveWave != waveIndex) return;
            state.ActiveWave = -1;
            // Example: with 3 lures, clearing the third oriented lure's wave sets
            // orientation-complete, while earlier clears set that wave's own end stage.
            if (state.OrientedLures.Count == LureAliases().Count)
                SetSharedStage(Stage("iOrientationCompleteStage"));
            else
                SetSharedStage(authoredEndStage);
        }

        private void UpdateProgress(BlastState state)
        {
            SetTextVariable(ScriptString(QuestScript, "TotalLuresToInitialize"), LureAliases().Count);
            SetTextVariable(ScriptString(QuestScript, "LuresInitialized"), state.InitializedLures.Count);
            SetTextVariable(ScriptString(QuestScript, "LuresToOrientCount"), LureAliases().Count);
            SetTextVariable(ScriptString(QuestScript, "LuresOriented"), state.OrientedLures.Count);
            // The same four values go to the shared story, keyed by index in this quest's variable
            // list; names not found there are dropped.
            SharedStory?.SetTextVariables(new[]
            {
                TextValue(ScriptString(QuestScript, "TotalLuresToInitialize"), LureAliases().Count),
                TextValue(ScriptString(QuestScript, "LuresInitialized"), state.InitializedLures.Count),
                TextValue(ScriptString(QuestScript, "LuresToOrientCount"), LureAliases().Count),
                TextValue(ScriptString(QuestScript, "LuresOriented"), state.OrientedLures.Count)
            }.Where(value => value != null));
        }

        private TextVarVal TextValue(string variable, float value)
        {
            int index = Story.Definition.QTVR_Variables.FindIndex(candidate =>
                string.Equals(candidate, variable, StringComparison.OrdinalIgnoreCase));
            // The variable's position in QTVR_Variables becomes its id; an unknown name yields
            // null.
            return index < 0 ? null : new TextVarVal { Id = (uint)index, Value = value };
        }

        private void CompleteSharedObjective(short objective)
        {
            if (SharedStory != null) SharedStory.CompleteObjective(objective);
            else Story.CompleteObjective(objective);
        }

        private void SetSharedStage(ushort stage)
        {
            // Stage 0 means unset and is skipped, and no stage is set when the target story
            // already sits at that stage.
            if (stage == 0) return;
            if (SharedStory != null)
            {
                if (SharedStory.CurrentStage != stage) SharedStory.SetStage(stage, 0, true);
            }
            else if (Story.CurrentStage != stage) Story.SetStage(stage, true);
        }
    }
}
