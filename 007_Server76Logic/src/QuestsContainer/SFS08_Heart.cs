/*
 * Runs a timed swamp event around one destructible heart object. Init picks one of three markers
 * at random and spawns the marker object, the heart and a gas fog there. It then builds one HUD
 * target and publishes the event. Tick drives the rest from shared fields: it flips the heart
 * between open and closed on a timer, handles each newly crossed destruction stage by broadcasting
 * a stage and summoning enemies, and pushes a throttled health bar. It also poisons nearby players
 * and ends the event once the heart falls. Every spawned enemy is tracked by entity ID in one set,
 * so EndEvent can kill the survivors.
 */
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
// SFS08 — Heart of the Swamp.
//
// A strangler heart is spawned at one of three swamp locations. It alternates between open (vulnerable)
// and closed (immune), vents a poisoning gas on nearby players, and summons enemy waves as its
// destruction stages advance. Destroying it completes the event.
namespace Server76.Logic.QuestsContainer
{
    using Server76.Logic.Data.Snapshots.Components;
    using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
    using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
    using Server76.Logic.Data.Snapshots.Models;
    using Server76.Logic.ESM.Signatures;
    using Server76.Logic.StoryTeller;
    using Server76.Logic.Quest.Base;
    using Server76.Logic.World.Classes;
    using Server76.Logic.World.Helpers;
    using Server76.Common;
    using Server76.Logic.Common;
    using Server76.Logic.Common.FormIDRemapper;
    using Server76.Logic.NetworkHandling;
    using Server76.Logic.Services.ServiceClasses;
    using Server76.Logic.World.Managers;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Numerics;

    /// <summary>
    /// The ended flag is checked by Tick, HeartDestroyed, EndEvent and SpawnWave, so completion,
    /// enemy cleanup and further spawns happen at most once after the heart falls.
    /// </summary>
    public class SFS08_Heart : EventQuestBase
    {
        /// <summary>Strangler heart ACTI.</summary>
        private const uint HeartBase = 0x0035EDB7;
        /// <summary>HP fallback when the server has no destructible data for the heart.</summary>
        private const float HeartHealthFallback = 10_000f;
        /// <summary>Enemy keywords for the waves the heart summons.</summary>
        private const uint MirelurkKeyword = 0x0052C785;
        /// <summary>
        /// SpawnWave receives these as EncounterTypeKeyword values. Queen and Grafton spawn as boss
        /// waves at destruction stage 3, and Mix spawns at stage 4.
        /// </summary>
        private const uint GhoulKeyword = 0x0052C786;
        private const uint QueenKeyword = 0x0052C784;
        private const uint GraftonKeyword = 0x0052C787;
        private const uint MixKeyword = 0x0030CB7C;
        /// <summary>Poison spell applied by the gas.</summary>
        private const uint PoisonSpell = 0x0036B847;
        /// <summary>The gas fog MSTT spawned at the heart.</summary>
        private const uint GasFogMstt = 0x0039BADB;
        /// <summary>
        /// Also serves as the ring radius for the stage 3 boss waves, so those bosses appear
        /// between 350 and 700 units from the heart.
        /// </summary>
        private const float GasRadius = 700f;
        /// <summary>
        /// Compared against worldState.Timestamp differences, so the gas pulses at most once per 3
        /// seconds.
        /// </summary>
        private const int GasIntervalMs = 3_000;
        /// <summary>A Mirelurk-Crab base for the <see cref="AmbushMirelurks"/> ambush.</summary>
        private const uint MirelurkCrabBase = 0x0009318E;
        private const uint ClosingMessage = 4525429;
        private const uint ReopeningMessage = 4525427;
        /// <summary>
        /// Used only by BroadcastReinforcements, which plays these as dialog on each player's own
        /// actor: start jingle, then boss info, then end jingle.
        /// </summary>
        private const uint EbsBossInfo = 5438989;
        private const uint EbsJingleStart = 3945338;
        private const uint EbsJingleEnd = 3945339;
        /// <summary>
        /// One full cycle lasts 37 seconds. Init starts the heart open, so the first close comes 25
        /// s after Init, the reopen 12 s after that, and so on.
        /// </summary>
        private const int HeartOpenMs = 25_000;
        private const int HeartClosedMs = 12_000;
        /// <summary>
        /// Written as the single entry of the heart's script synced states. HeartDestroyed writes 6
        /// instead.
        /// </summary>
        private const uint HeartAnimOpen = 1;
        private const uint HeartAnimClosed = 2;

        /// <summary>
        /// HealthObjective carries the 0-255 progress bar, and DestroyObjective is the index stored
        /// in the heart target's QuestKey.
        /// </summary>
        private const short HealthObjective = 50; // Strangler Heart health bar
        private const short DestroyObjective = 100; // Destroy the Strangler Heart

        /// <summary>
        /// The event is published at stage 10. Destruction stages 0-4 broadcast 200-600, and
        /// EndEvent sends DestroyedStage and then CompleteStage.
        /// </summary>
        private const ushort StartStageConst = 10;
        private const ushort CompleteStage = 1000;
        /// <summary>Penultimate stage, sent before the completion stage.</summary>
        private const ushort DestroyedStage = 700;

        /// <summary>
        /// Both lists go to JoinAsHudQuest for every joining player. addedTargets holds the single
        /// heart target built in Init.
        /// </summary>
        private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new List<LargeDataQuestTargetUpdate.RemovedTarget>();
        private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = new List<LargeDataQuestTargetUpdate.Target>();
        /// <summary>
        /// Filled by SpawnWave and AmbushMirelurks. Each entry removes itself through an OnDeath
        /// handler, and EndEvent kills and clears whatever remains.
        /// </summary>
        private readonly HashSet<uint> enemies = new HashSet<uint>(); // ENTITY IDs (not FormIDs)

        // Per-location ghoul spawn pair used by the wave-spawn stages.
        private static readonly Dictionary<uint, (Vector3 A, Vector3 B)> GhoulSpawnsByCenter = new()
        {
            [0x00144D1F] = (
                new Vector3(165659.7f, 101425.02f, 8959.15f),
                new Vector3(166365.86f, 100167.7f, 8896f)),
            [0x00144D43] = (
                new Vector3(143166.75f, 55297.59f, 12451.86f),
                new Vector3(147952.16f, 54991.8f, 12237.94f)),
            [0x00148669] = (
                new Vector3(191403.22f, 20025.32f, 10017.92f),
                new Vector3(186675.89f, 21508.18f, 9926.55f)),
        };

        // The heart REFR markers the event picks its location from.
        private static readonly uint[] HeartMarkers =
        {
            0x00144D1F,
            0x00144D43,
            0x00148669,
        };

        /// <summary>
        /// Stays null when Init bails out early, and Tick then returns at once, so a failed Init
        /// leaves the event inert.
        /// </summary>
        private Server76.Logic.World.Classes.TesObject heart;
        private Vector3 heartPos;
        /// <summary>
        /// Both fall back to heartPos when the chosen marker has no entry in GhoulSpawnsByCenter.
        /// </summary>
        private Vector3 ghoulSpawn1, ghoulSpawn2;
        /// <summary>
        /// Used as a divisor for the health bar. Init only ever stores a positive value here, so
        /// the division cannot be by zero.
        /// </summary>
        private float maxHeartHealth = HeartHealthFallback;

        /// <summary>
        /// Millisecond stamps on the worldState.Timestamp clock. The two "last" stamps start at 0,
        /// so the first bar update and the first gas pulse fire on the first Tick once Timestamp
        /// has passed their intervals.
        /// </summary>
        private uint lastBarUpdateMs, lastGasMs, nextHeartToggleMs;
        /// <summary>
        /// Starts at -1 so that destruction stage 0 is handled, because Init sets the heart's
        /// DestructibleStage to -1.
        /// </summary>
        private int lastStageHandled = -1;
        /// <summary>
        /// Matches the SetHeartVulnerable(true) call in Init; ToggleHeartOpen flips it.
        /// </summary>
        private bool heartOpen = true;
        private bool ended;

        /// <summary>
        /// The order matters here: the heart must exist before its target is built, and the
        /// target's instance ID can only be patched after PublicEvent assigns it.
        /// </summary>
        public override void Init()
        {
            this.questIndex = FormIndexLists.Quests.SFS08;
            base.Init();

            this.EntryRadius = 3_000f;
            this.ExitRadius = 3_000f;
            this.dialogToPlay.Add(0x00336B46);

            // Pick where the heart is to be opened.
            uint markerFormID = HeartMarkers[MersenneRandom.Random(0, HeartMarkers.Length)];
            REFR heartRef = this.worldState.DataService.Get<REFR>(markerFormID);
            // If the marker is missing, Init returns before anything is spawned or published.
            // heart stays null, so Tick does nothing.
            if (heartRef == null)
            {
                Logging.Write(LogLevel.Warn, "SFS08_Heart: heart marker 0x{0:X8} not found; event not started.", markerFormID);
                return;
            }
            this.heartPos = heartRef.Position.ToVector3();

            // Example: the marker 0x00144D43 yields the two points listed for it; a marker absent
            // from the table puts both ghoul waves on the heart itself.
            if (!GhoulSpawnsByCenter.TryGetValue(markerFormID, out var ringSpawns))
                ringSpawns = (this.heartPos, this.heartPos);
            this.ghoulSpawn1 = ringSpawns.A;
            this.ghoulSpawn2 = ringSpawns.B;

            // Spawns the marker's own object at heartPos and flags it as a quest item.
            this.worldState.ObjectManager.CreateAndSpawnObject(heartRef.FormID, 0, heartRef.Reference, 1, heartPos, default, WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, Server76.Common.Common.LockLevel.Level1, false, false, false, default, Server76.Common.Common.WorldSpaceSignature.Appalachia, null, null, 0)!.IsQuestItem = true;
            // qpRoot is passed to PublicEvent as the event's root reference.
            this.qpRoot = heartRef.FormID;

            // --- The heart itself: the strangler-heart ACTI, destructible and vulnerable. ---
            ACTI heartBase = this.worldState.DataService.Get<ACTI>(HeartBase);
            // By this point the marker object has already been spawned, but the event has not been
            // published and heart is still null.
            if (heartBase == null)
            {
                Logging.Write(LogLevel.Warn, "SFS08_Heart: strangler heart ACTI 0x{0:X8} not found; event not started.", HeartBase);
                return;
            }
            // The heart takes a fresh entity ID from the ENTITY pool and copies its rotation from
            // the marker reference.
            this.heart = this.worldState.ObjectManager.CreateAndSpawnObject(
                this.worldState.PoolService.GetFreeID(PoolTypes.ENTITY),
                heartBase.FormID, heartBase.FormID, 1,
                heartRef.Rotation.ToVector3(), this.heartPos, WorldStateService.Appalachia, 1, 0, 0);
            heart.IsDestructible = true;
            // Missing destructible data, or a health value of zero or less, falls back to 10,000.
            // Otherwise the stored health is used as both max and starting health.
            float heartHp = this.worldState.DataService.GetDestructibleInfo(heart.ReferenceFormID)?.Health ?? 0f;
            this.maxHeartHealth = heartHp > 0f ? heartHp : HeartHealthFallback;

            // The component is enabled first and then initialized in the lambda: not destroyed,
            // taking damage, and at full health.
            this.heart.EnableComponent<DestructibleObjectSnapshotComponent>();
            this.heart.UpdateComponent<DestructibleObjectSnapshotComponent>(item =>
            {
                item.Reference = heart.ReferenceFormID;
                item.RefrDestroyed = false;
                item.IgnoreDamage = false; // heart opens: vulnerable
                item.Health = this.maxHeartHealth;
            });
            // Because the stage starts at -1, Tick's stage loop first fires once the heart reaches
            // stage 0.
            this.heart.DestructibleStage = -1; // start at the intact stage
            this.SetHeartVulnerable(true);
            // Schedules the first close for 25 s from now.
            this.nextHeartToggleMs = this.worldState.Timestamp + HeartOpenMs;

            // The gas fog at the heart.
            TesObject gas = this.worldState.ObjectManager.CreateAndSpawnObject(
                this.worldState.PoolService.GetFreeID(PoolTypes.ENTITY),
                GasFogMstt, GasFogMstt, 1, Vector3.Zero, this.heartPos, WorldStateService.Appalachia, 1, 0, 0);
            // The fog is flagged only if the spawn returned an object. It is not kept in a field
            // afterwards.
            if (gas != null) gas.IsQuestItem = true;

            // One 'Destroy the Strangler Heart' target on the heart.
            this.addedTargets.Add(new LargeDataQuestTargetUpdate.Target
            {
                TargetInstanceID = (ushort)this.instanceid, cFlags = 128, _Radius = 0, TargetRefsSize = 1,
                TargetRefs = new List<LargeDataQuestTargetUpdate.TargetRef>
                {
                    new LargeDataQuestTargetUpdate.TargetRef
                    {
                        // All three tracking fields point at the heart entity, and FallbackCoords
                        // uses the heart's X and Y.
                        Target = this.heart.EntityId, LocalTrackingTarget = this.heart.EntityId,
                        WorldTrackingTarget = this.heart.EntityId,
                        FallbackCoords = new Vector2(this.heart.Position.X, this.heart.Position.Y),
                        QuestItem = false, Flags = 0x10
                    }
                },
                _QuestKey = new QuestKey { QuestIndex = this.questIndex, QuestInstanceID = this.instanceid, ObjectiveIndex = (ushort)DestroyObjective }
            });

            // --- Start the event. ---
            this.worldState.EventQuestManager.PublicEvent(this.questFormID, this.questIndex, this.qpRoot,
                true, StartStageConst, new List<ushort> { StartStageConst },
                false, false, widgets: new(),
                18000, true);
            // Reads back the instance ID that PublicEvent gave this event.
            this.instanceid = this.worldState.EventQuestManager[this.questIndex].QuestInstanceId;
            // The heart target carries the instance ID that PublicEvent assigned.
            var heartTarget = this.addedTargets[0];
            heartTarget.TargetInstanceID = (ushort)this.instanceid;
            heartTarget._QuestKey = new QuestKey { QuestIndex = this.questIndex, QuestInstanceID = this.instanceid, ObjectiveIndex = (ushort)DestroyObjective };
            this.addedTargets[0] = heartTarget;
            // TryAdd leaves any event already registered under this quest index in place.
            this.worldState.QuestManager.ActiveEventQuests.TryAdd(this.questIndex, this);

            // Both objectives are marked current, and CompleteObjective later moves them to
            // completedObjective.
            this.currentObjective.Add(DestroyObjective); // Destroy the Strangler Heart
            this.currentObjective.Add(HealthObjective); // Strangler Heart health bar
            this.currentStage.Add(StartStageConst);
            this.IsRunning = true;
            Logging.Write(LogLevel.Info,
                "SFS08_Heart: Heart of the Swamp started (instance 0x{0:X8}); heart 0x{1:X8} at 0x{2:X8}.",
                this.instanceid, this.heart.EntityId, markerFormID);
        }

        public override void ActorJoinQuest(AccountSession session)
        {
            base.ActorJoinQuest(session);
            // Sends the joining player the heart target, so they see it on the HUD.
            this.JoinAsHudQuest(session, this.addedTargets, this.removedTargets);
        }

        public override void ActorExitQuest(AccountSession session)
        {
            base.ActorExitQuest(session);
        }

        /// <summary>
        /// Each tick runs these steps in a fixed order: toggle, stage waves, health bar, gas, then
        /// the destruction check. Waves for stages crossed in the same tick as the kill still spawn
        /// and are then cleared by EndEvent.
        /// </summary>
        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);
            if (this.ended || this.heart == null)
                return;

            // 1. Heart open/close loop (25 s open / 12 s closed).
            if (this.worldState.Timestamp >= this.nextHeartToggleMs)
                this.ToggleHeartOpen();

            // dc may be null, and the steps below treat a missing component as full health and not
            // destroyed.
            DestructibleObjectSnapshotComponent dc = this.heart.GetComponent<DestructibleObjectSnapshotComponent>();
            int stage = this.heart.DestructibleStage;

            // 2. Destruction stages summon the waves.
            if (stage > this.lastStageHandled)
            {
                // Handles every stage skipped between ticks. Example: a jump from 1 to 5 runs 2, 3
                // and 4 (waves) and 5 (no case); then step 5 ends the event.
                for (int si = this.lastStageHandled + 1; si <= stage; si++)
                    this.OnDestructionStage(si);
                this.lastStageHandled = stage;
            }

            // 3. HUD health bar (0-255) — throttled.
            if (this.worldState.Timestamp - this.lastBarUpdateMs >= 1_500)
            {
                this.lastBarUpdateMs = this.worldState.Timestamp;
                // Example: a heart with 2,500 of 10,000 HP gives 0.25 × 255 = 63.75, which rounds
                // to a progress of 64.
                float hp = Math.Clamp(dc?.Health ?? maxHeartHealth, 0f, maxHeartHealth);
                byte progress = (byte)Math.Clamp(MathF.Round((hp / maxHeartHealth) * 255f), 0, 255);
                this.UpdateProgress(HealthObjective, progress);
            }

            // 4. The gas.
            if (this.worldState.Timestamp - this.lastGasMs >= GasIntervalMs)
            {
                this.lastGasMs = this.worldState.Timestamp;
                this.ApplyPoisonGas();
            }

            // 5. The heart falls.
            if (!this.ended && (stage >= 5 || dc?.RefrDestroyed == true || (dc != null && dc.Health <= 0f)))
                this.HeartDestroyed();
        }

        private void OnDestructionStage(int stageIndex)
        {
            Logging.Write(LogLevel.Info, "SFS08_Heart: heart crossed destruction stage {0} — summoning its wave.", stageIndex);
            // Maps destruction stages 0-4 to broadcast stages 200-600 and their waves. Any other
            // index only logs.
            switch (stageIndex)
            {
                case 0:
                    this.BroadcastStage(200);
                    // The mirelurk wave centers on a ring 450-900 units from the heart, and the
                    // ambush crabs come on top of it.
                    this.SpawnWave(MirelurkKeyword, boss: false, difficulty: 2, spawnCenter: this.RingPosition(900f));
                    this.AmbushMirelurks(3);
                    break;
                case 1:
                    this.BroadcastStage(300);
                    this.SpawnWave(GhoulKeyword, boss: false, difficulty: 2, spawnCenter: this.ghoulSpawn1);
                    this.SpawnWave(GhoulKeyword, boss: false, difficulty: 2, spawnCenter: this.ghoulSpawn2);
                    break;
                case 2:
                    this.BroadcastStage(400);
                    this.SpawnWave(MirelurkKeyword, boss: false, difficulty: 3, spawnCenter: this.RingPosition(900f));
                    this.AmbushMirelurks(4);
                    break;
                case 3: // reinforcements: the boss waves turn up.
                    this.BroadcastStage(500);
                    this.BroadcastReinforcements();
                    // Both boss waves use separate random ring points, each 350-700 units out.
                    this.SpawnWave(QueenKeyword, boss: true, difficulty: 1, spawnCenter: this.RingPosition(GasRadius));
                    this.SpawnWave(GraftonKeyword, boss: true, difficulty: 1, spawnCenter: this.RingPosition(GasRadius));
                    break;
                case 4:
                    this.BroadcastStage(600);
                    this.SpawnWave(MixKeyword, boss: false, difficulty: 3, spawnCenter: this.ghoulSpawn1);
                    break;
            }
        }

        private void ToggleHeartOpen()
        {
            // Example: when the heart closes at time T, the next toggle is at T + 12,000; when it
            // reopens, the next is 25,000 later.
            this.heartOpen = !this.heartOpen;
            this.SetHeartVulnerable(this.heartOpen);
            this.nextHeartToggleMs = this.worldState.Timestamp + (uint)(this.heartOpen ? HeartOpenMs : HeartClosedMs);
            // One HUD message number is used for opening and another for closing, and it is shown
            // to every present player.
            uint alert = this.heartOpen ? 1842u : 1844u;
            // Iterates a copy of players, so the collection is not enumerated live while messages
            // are sent. Players without an active actor are skipped.
            foreach (uint characterId in this.players.ToArray())
            {
                if (this.worldState.ActorManager.TryGetPeer(characterId, out var session) && session.ActiveActor != null)
                    this.worldState.ShowHUDMessage(session, alert);
            }
            Logging.Write(LogLevel.Info, "SFS08_Heart: strangler heart {0}.", this.heartOpen ? "reopens (vulnerable)" : "closes (immune)");
        }

        /// <summary>
        /// Sets the damage immunity and the synced animation state together. The script component
        /// is created on first use, so the update never targets a missing component.
        /// </summary>
        private void SetHeartVulnerable(bool open)
        {
            if (this.heart == null) return;
            this.heart.UpdateComponent<DestructibleObjectSnapshotComponent>(item => item.IgnoreDamage = !open);
            if (this.heart.GetComponent<ScriptObjectSnapshotComponent>() == null)
                heart.EnableComponent<ScriptObjectSnapshotComponent>();
            uint anim = open ? HeartAnimOpen : HeartAnimClosed;
            this.heart.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
            {
                item.CurrentSyncedStates = new List<uint> { anim };
                item.CurrentSyncedStatesCount = 1;
            });
        }

        /// <summary>
        /// Guarded by ended, so repeated Tick triggers cannot complete the objectives twice.
        /// </summary>
        private void HeartDestroyed()
        {
            if (this.ended) return;
            // Heart viscera: a "dead" synced state.
            if (this.heart?.GetComponent<ScriptObjectSnapshotComponent>() != null)
            {
                this.heart!.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
                {
                    item.CurrentSyncedStates = new List<uint> { 6 };
                    item.CurrentSyncedStatesCount = 1;
                });
            }

            // Both objectives are completed before EndEvent sends the final stages.
            this.CompleteObjective(HealthObjective);
            this.CompleteObjective(DestroyObjective);
            Logging.Write(LogLevel.Info, "SFS08_Heart: the Strangler Heart is destroyed — event complete.");
            this.EndEvent(DestroyedStage);
        }

        /// <summary>
        /// ended is set first, so SpawnWave and any re-entry stop before the enemies are killed and
        /// the stages are sent.
        /// </summary>
        private void EndEvent(ushort penultimateStage)
        {
            if (this.ended) return;
            this.ended = true;
            this.IsRunning = false;

            // Clear the brood.
            foreach (uint entityId in this.enemies.ToArray())
                if (this.worldState.ObjectManager[entityId] is Actor a) a.SetDead("Heart of the Swamp ended", false, false, false, false);
            this.enemies.Clear();

            // The same flag bits that BroadcastStage sets, ORed into getFlags before the final
            // stages are invoked.
            this.getFlags |= (QuestFlags)32;
            this.getFlags |= (QuestFlags)2048;
            foreach (uint characterId in this.players.ToArray())
            {
                if (this.worldState.ActorManager.TryGetPeer(characterId, out var session) && session.ActiveActor != null)
                {
                    // The penultimate stage, then the completion stage.
                    this.worldState.QuestManager.InvokeQuest(session.ActiveActor, this.instanceid, this.questIndex,
                        penultimateStage, this.getFlags, 0, 6, 1, 0,
                        false, true);
                    this.worldState.QuestManager.InvokeQuest(session.ActiveActor, this.instanceid, this.questIndex,
                        CompleteStage, this.getFlags, 0, 7, 1, 0,
                        false, true);
                }
            }
            // Records completion once, even if the stage is already listed.
            if (!this.completedStage.Contains(CompleteStage)) this.completedStage.Add(CompleteStage);
            this.FinishEvent(success: true);
        }

        /// <summary>Summons one keyword-driven encounter wave at the height-fitted spawn center.</summary>
        private void SpawnWave(uint keyword, bool boss, int difficulty, Vector3 spawnCenter)
        {
            if (this.ended) return;
            uint location = WorldStateService.Appalachia;
            Vector3 center = this.worldState.WorldSim?.SetHeight(spawnCenter, location, false) ?? spawnCenter;
            List<Actor> wave = EncounterWaveSpawner.Spawn(this.worldState,
                new QuestWave { Id = $"SFS08 wave 0x{keyword:X8}", EncounterTypeKeyword = keyword, BossWave = boss, Difficulty = difficulty },
                center, location);
            foreach (Actor actor in wave)
            {
                actor.AI?.SetAlwaysActive(true);
                uint entityId = actor.EntityId;
                this.enemies.Add(entityId);
                // The handler captures a per-iteration copy of the ID, so each death removes its
                // own entry.
                actor.OnDeath += _ => this.enemies.Remove(entityId);
            }
            // An empty wave is only logged; the event carries on without those enemies.
            if (wave.Count == 0)
                Logging.Write(LogLevel.Warn, "SFS08_Heart: wave keyword 0x{0:X8} spawned nothing.", keyword);
        }

        /// <summary>The heart's ambushes are fixed Mirelurk-Crab groups, not keyword encounters — spawned directly.</summary>
        private void AmbushMirelurks(int count)
        {
            uint location = WorldStateService.Appalachia;
            for (int i = 0; i < count; i++)
            {
                Vector3 pos = this.worldState.WorldSim?.SetHeight(this.RingPosition(450f), location, false) ?? this.RingPosition(450f);
                Actor? actor = this.SpawnCreatureDirect(MirelurkCrabBase, pos, location);
                if (actor != null)
                {
                    actor.AI?.SetAlwaysActive(true);
                    uint entityId = actor.EntityId;
                    this.enemies.Add(entityId);
                    actor.OnDeath += _ => this.enemies.Remove(entityId);
                }
            }
        }

        /// <summary>Direct creature spawn for fixed ambush bases.</summary>
        private Actor? SpawnCreatureDirect(uint baseFormId, Vector3 pos, uint location)
        {
            var npcBase = this.worldState.DataService.GetNPCBaseData(baseFormId)
                       ?? this.worldState.NPCDataHelper.ProcessLevelledNPC(this.worldState.ESM?.GetRawLvln(baseFormId), location);
            if (npcBase == null) return null;
            // The race and NPC parse results are ignored, so a failed parse leaves the enum's
            // default value. The template falls back to the NPC value.
            Enum.TryParse<FormIndexLists.RaceList>("RACE_" + npcBase.RaceID.ToHex(), out var race);
            Enum.TryParse<FormIndexLists.NPCs>("NPC_" + npcBase.FormID.ToHex(), out var npc);
            if (!Enum.TryParse<FormIndexLists.NPCs>("NPC_" + npcBase.DefaultTemplateID.ToHex(), out var templateNPC))
                templateNPC = npc;
            // The name falls back to ShortName when FullName is empty, and health falls back to
            // 500 when the base health is not positive.
            var def = new NPCDefinition
            {
                achrID = 0, npcID = npcBase.FormID, npc = npc, templateNPC = templateNPC, race = race,
                Name = string.IsNullOrEmpty(npcBase.FullName) ? npcBase.ShortName : npcBase.FullName,
                position = pos, rotation = Vector3.Zero, spawnlocationCell = location, realCellID = location,
                dialog = new List<ActorDialog>(),
                health = npcBase.BaseHealth > 0 ? npcBase.BaseHealth : 500f, resourceId = npcBase.FormID
            };
            return this.worldState.NPCDataHelper.BuildNPC(def, false);
        }

        /// <summary>Gas damage: the poison spell on every player within GasRadius of the heart.</summary>
        private void ApplyPoisonGas()
        {
            if (this.heart == null) return;
            foreach (uint characterId in this.players.ToArray())
            {
                if (this.worldState.ActorManager.TryGetPeer(characterId, out var session) && session.ActiveActor != null
                    && Vector3.Distance(session.ActiveActor.Position, this.heartPos) <= GasRadius)
                {
                    this.worldState.AddInstantEffect(session.ActiveActor, this.heart.EntityId, PoisonSpell,
                        this.heart.EntityId, Server76.Common.Common.CastingSource.Script);
                }
            }
        }

        /// <summary>Stage 500 — reinforcements: plays the opening jingle, the boss info line and the closing jingle to each player.</summary>
        private void BroadcastReinforcements()
        {
            foreach (uint characterId in this.players.ToArray())
            {
                if (this.worldState.ActorManager.TryGetPeer(characterId, out var session) && session.ActiveActor != null)
                {
                    Actor speaker = session.ActiveActor;
                    this.worldState.DialogueManager.PlayDialog(EbsJingleStart, speaker.EntityId, speaker, 0xFFFFFFFF, 0u);
                    this.worldState.DialogueManager.PlayDialog(EbsBossInfo, speaker.EntityId, speaker, 0xFFFFFFFF, 0u);
                    this.worldState.DialogueManager.PlayDialog(EbsJingleEnd, speaker.EntityId, speaker, 0xFFFFFFFF, 0u);
                }
            }
        }

        /// <summary>Ring point around the heart at a distance between 0.5R and R, at the heart's height.</summary>
        private Vector3 RingPosition(float radius)
        {
            double angle = MersenneRandom.Random(0, 628) * 0.01;
            float dist = radius * 0.5f + MersenneRandom.Random(0, (int)(radius * 0.5f));
            return new Vector3(this.heartPos.X + (float)(Math.Cos(angle) * dist),
                this.heartPos.Y + (float)(Math.Sin(angle) * dist), this.heartPos.Z);
        }

        /// <summary>
        /// Sends an Updated objective event carrying the progress byte to each present player.
        /// </summary>
        private void UpdateProgress(short objective, byte progress)
        {
            foreach (uint characterId in this.players.ToArray())
            {
                if (this.worldState.ActorManager.TryGetPeer(characterId, out var session) && session.ActiveActor != null)
                    this.worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(session.ActiveActor,
                        this.instanceid, this.questIndex, new List<short> { (short)Server76.Common.Common.QuestObjectiveInstanceEvent.Updated },
                        new List<short> { objective }, new List<short> { 1 }, 0, false, 0, null, progress, false, true);
            }
        }

        /// <summary>
        /// Moves the objective from current to completed without duplicates, then sends each
        /// present player an event with full progress (255).
        /// </summary>
        private void CompleteObjective(short objective)
        {
            this.currentObjective.Remove(objective);
            if (!this.completedObjective.Contains(objective))
                this.completedObjective.Add(objective);
            foreach (uint characterId in this.players.ToArray())
            {
                if (this.worldState.ActorManager.TryGetPeer(characterId, out var session) && session.ActiveActor != null)
                    this.worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(session.ActiveActor,
                        this.instanceid, this.questIndex, new List<short> { 3 },
                        new List<short> { objective }, new List<short> { 3 }, 0, false, 0, null, 255, false, true);
            }
        }

        /// <summary>
        /// The stage is invoked for each present player with the flag bits set; it is not added to
        /// currentStage.
        /// </summary>
        private void BroadcastStage(ushort stage)
        {
            this.getFlags |= (QuestFlags)32;
            this.getFlags |= (QuestFlags)2048;
            foreach (uint characterId in this.players.ToArray())
            {
                if (this.worldState.ActorManager.TryGetPeer(characterId, out var session) && session.ActiveActor != null)
                    this.worldState.QuestManager.InvokeQuest(session.ActiveActor, this.instanceid, this.questIndex, stage,
                        this.getFlags, 0, 6, 1, 0, false, true);
            }
        }
    }
}
