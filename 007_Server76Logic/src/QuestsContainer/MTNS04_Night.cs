/*
 * Runs one timed public event: it starts when the quest root marker spawns, arms once any joined
 * player comes within 2000 units of a fixed centre point, then fills a byte-sized party meter from
 * instrument activations and seated players. As the meter passes multiples of 64 it spawns feral
 * ghoul waves, and a full meter spawns the boss and starts a repeating timer of ghoul adds.
 * Killing the boss, or the boss failing to spawn, ends the event: leftover ghouls are killed,
 * completion stage 500 is pushed to every player, and FinishEvent is called. Objective changes are
 * sent to each player's active actor as they happen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using BaseComponentTypes = Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    ///     MTNS04_Night — "One Violent Night".
    ///
    ///     Reaching the hall arms the instruments. Playing them fills a party meter that
    ///     draws ghoul waves and finally lures out the Wendigo; killing it completes the event.
    /// </summary>
    public class MTNS04_Night : EventQuestBase
    {
        // ---- fixed reference formIDs ----
        private const uint HallMarkerRef = 0x00129530;
        private const uint LightEnableRef = 0x00129547;

        /// <summary>Placed instrument references.</summary>
        private static readonly uint[] InstrumentRefs = { 0x0051AD2F, 0x0051AD30, 0x0030E9EF, 0x0030E9EE, 0x0030E9ED, 0x0030E9F5 };

        /// <summary>
        /// Base form IDs checked against an object's ReferenceFormID, so an object counts as an
        /// instrument by its base even when it is not one of the placed references tracked in Init.
        /// </summary>
        private static readonly HashSet<uint> InstrumentBases = new HashSet<uint>
        {
            0x00006F48, 0x004E0FA9, 0x00044DBC, 0x0000C22A, 0x0037B7F4, 0x0030E9F9, 0x0000DC56,
            0x0000DC55, 0x0000DC57
        };

        private const uint WendigoBossBase = 0x00563BA4;

        private const uint FeralGhoulBase = 0x000758AE;

        // ---- objectives ----
        private const short ReachObjective = 100;
        private const short PerformObjective = 200;
        private const short BossObjective = 300;
        private const ushort CompleteStage = 500;

        /// <summary>
        /// Compared with the distance from SpawnCenter, not from the hall marker, so arming depends
        /// only on this point.
        /// </summary>
        private const float ArmRadius = 2000f; // reaching the hall arms the venue
        /// <summary>
        /// Centre for the arm check, the boss spawn and every ghoul ring; its Z is kept until
        /// SpawnCreature snaps it to terrain height.
        /// </summary>
        private static readonly Vector3 SpawnCenter = new Vector3(103699.1f, 94620.16f, 25585.1f);

        /// <summary>
        /// Entity IDs of the instruments spawned in Init; the furniture and activation checks test
        /// this set first.
        /// </summary>
        private readonly HashSet<uint> instrumentEntities = new HashSet<uint>();
        private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new List<LargeDataQuestTargetUpdate.RemovedTarget>();
        private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = new List<LargeDataQuestTargetUpdate.Target>();

        private const int GhoulsPerWave = 4;
        private const int PerformancesToLureBoss = 4;
        private const int PerformanceCooldownMs = 8000;
        private const int BossAddIntervalSeconds = 30;
        private const int BossAddCount = 3;

        private bool armed;
        private bool bossSpawned;
        private bool bossDead;
        private uint bossId;
        private int performances;
        private readonly HashSet<uint> ghouls = new HashSet<uint>();
        /// <summary>
        /// Keyed by the activating actor's entity ID; it holds the worldState.Timestamp of that
        /// actor's last counted activation.
        /// </summary>
        private readonly Dictionary<uint, uint> lastPerformanceMs = new Dictionary<uint, uint>(); // per-actor throttle

        // Meter-driven lure: each activation adds 20 of 255 and each seated player adds 5 per
        // tick. Ghouls come at the venue as the meter crosses each quarter; a full meter lures
        // the Wendigo out.
        private byte partyMeter;
        /// <summary>
        /// Number of ghoul waves already spawned from the meter, so each threshold spawns its wave
        /// only once even if the meter jumps past several thresholds in one call.
        /// </summary>
        private int wavesDrawn;
        private const byte MeterPerSeatedPlayerTick = 5;
        private const byte MeterPerActivation = 20;
        private const int MeterStep = 64; // ghoul-wave threshold

        public override void Init()
        {
            // questIndex must be set before base.Init, which runs next and may read it.
            this.questIndex = FormIndexLists.Quests.MTNS04_Night;

            base.Init();

            this.qpRoot = HallMarkerRef;
            EntryRadius = 3000;
            ExitRadius = 3500;

            // Power the FX lights for the night.
            var light = worldState.DataService.Get<REFR>(LightEnableRef);
            // The light reference is only spawned if its REFR exists; marking it a quest item is
            // skipped when either step returns null.
            var lightObj = light != null ? worldState.ObjectManager.SpawnPlacedRef(light, WorldStateService.Appalachia) : null;
            if (lightObj != null) lightObj.IsQuestItem = true;

            // Track the instruments by entity.
            foreach (uint r in InstrumentRefs)
            {
                var refr = worldState.DataService.Get<REFR>(r);
                if (refr == null) continue;
                var obj = worldState.ObjectManager.SpawnPlacedRef(refr, WorldStateService.Appalachia);
                // Entity IDs differ from the REFR form IDs, so the spawned ID is recorded for
                // later matching against furniture and activations.
                if (obj != null) instrumentEntities.Add(obj.EntityId);
            }

            // Without a root marker the event is never published and IsRunning stays false.
            var marker = this.SpawnQuestRootMarker();
            if (marker != null)
            {
                this.worldState.EventQuestManager.PublicEvent(
                    this.questFormID,
                    this.questIndex,
                    marker.EntityId,
                    true,
                    this.startStage,
                    new List<ushort> { this.startStage },
                    false,
                    false,
                    new List<BaseComponentTypes.NetworkQuestComponent.Widget>(),
                    18000,
                    true
                );

                // Read only after PublicEvent, which creates the EventQuestManager entry this
                // indexer looks up.
                instanceid = this.worldState.EventQuestManager[this.questIndex].QuestInstanceId;
                this.worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);
                // The first objective and start stage are added locally to match the stage just
                // published.
                this.currentObjective.Add(ReachObjective);
                this.currentStage.Add(this.startStage);
                this.IsRunning = true;

                Logging.Write(LogLevel.Event, $"MTNS04_Night: One Violent Night started (instance 0x{instanceid:X8}) at the Sons of Dane Compound.");
            }
        }

        public override void ActorJoinQuest(AccountSession session)
        {
            base.ActorJoinQuest(session);
            // Registers the joining session for the event's HUD entries using this quest's target
            // lists.
            JoinAsHudQuest(session, this.addedTargets, this.removedTargets);
        }

        public override void ActorExitQuest(AccountSession session)
        {
            base.ActorExitQuest(session);
        }

        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);

            // The arm check repeats every tick until one player is in range; after that Arm has
            // already run and this is skipped.
            if (!armed && ReachedTheHall()) Arm();
            // Seated-player filling stops once the boss is out, because the meter only drives
            // waves and the lure.
            if (armed && !bossSpawned && !bossDead) MonitorInstruments();
        }

        private bool IsInstrumentFurniture(uint furnitureId)
        {
            // An ID of 0 is taken to mean no furniture and is never an instrument.
            if (furnitureId == 0) return false;
            if (instrumentEntities.Contains(furnitureId)) return true;
            // Also accepts the raw placed-reference IDs, in case the occupied ID is the reference
            // form ID rather than the spawned entity.
            if (Array.IndexOf(InstrumentRefs, furnitureId) >= 0) return true;
            TesObject obj = worldState.ObjectManager.TryGet(furnitureId);
            return obj != null && InstrumentBases.Contains(obj.ReferenceFormID);
        }

        /// <summary>
        /// Counts the sessions seated on an instrument and adds their share to the
        /// party meter (see AddToMeter).
        /// </summary>
        private void MonitorInstruments()
        {
            int seated = 0;
            // players is copied to an array so it can be walked without depending on later changes
            // to the collection.
            foreach (uint actorId in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeer(actorId, out AccountSession peer) || peer.ActiveActor == null)
                    continue;

                ActorCoreSnapshotComponent core = peer.ActiveActor.GetComponent<ActorCoreSnapshotComponent>();
                if (core == null)
                    continue;

                if (core.InteractingWithFurniture && IsInstrumentFurniture(core.OccupiedFurnitureId))
                    seated++;
            }

            if (seated > 0)
                AddToMeter(seated * MeterPerSeatedPlayerTick);
        }

        /// <summary>
        /// Fills the party meter: each quarter of the meter draws a wave of ghouls to the
        /// hall, and the full meter pulls the Wendigo out.
        /// </summary>
        private void AddToMeter(int amount)
        {
            // Fills are ignored once the boss has spawned or died, and for zero or negative
            // amounts, so the meter cannot trigger a second lure.
            if (bossSpawned || bossDead || amount <= 0)
                return;

            // The sum is computed as int and clamped before the cast, so the byte cannot wrap: 250
            // + 20 becomes 255, not 14.
            partyMeter = (byte)Math.Min(partyMeter + amount, 255);

            // Waves match whole multiples of 64 in the meter: 64, 128 and 192 each add one, and
            // 255 / 64 = 3. Example: going from 120 to 140 raises the target from 1 to 2 and
            // spawns exactly one wave.
            while (wavesDrawn < partyMeter / MeterStep && wavesDrawn < PerformancesToLureBoss)
            {
                wavesDrawn++;
                SpawnGhoulWave();
            }

            // At 255 the boss spawn replaces the meter update, so the perform objective's last
            // meter message is sent from SpawnBoss.
            if (partyMeter >= 255)
                SpawnBoss();
            else
                SendObjectiveMeter(PerformObjective, partyMeter);
        }

        private bool ReachedTheHall()
        {
            foreach (uint actorId in players.ToArray())
            {
                // Arms on the first player within range; players without a peer or active actor
                // are skipped.
                if (worldState.ActorManager.TryGetPeer(actorId, out AccountSession peer) && peer.ActiveActor != null
                    && Vector3.Distance(peer.ActiveActor.Position, SpawnCenter) <= ArmRadius)
                    return true;
            }

            return false;
        }

        private void Arm()
        {
            armed = true;
            // The reach objective is closed and the perform objective shown with an empty meter,
            // so the meter starts from 0 on screen.
            CompleteObjective(ReachObjective, 255);
            ShowObjective(PerformObjective, 0);
            Logging.Write(LogLevel.Event, "MTNS04_Night: the hall is reached — play the instruments to draw them out.");
        }

        public override void HandleActivation(TesObject tesObject, Actor interactingActor = null)
        {
            base.HandleActivation(tesObject, interactingActor);

            // Activations before arming or after the boss dies do not count.
            if (!armed || bossDead || tesObject == null)
                return;

            // Matches by spawned entity or by base form only, unlike IsInstrumentFurniture, which
            // also accepts raw reference IDs.
            bool isInstrument = instrumentEntities.Contains(tesObject.EntityId)
                                || InstrumentBases.Contains(tesObject.ReferenceFormID);
            if (!isInstrument)
                return;

            // Throttle re-plays from the same actor.
            uint idcurrentActor = interactingActor?.EntityId ?? 0u;
            // uint subtraction of timestamps; a repeat from the same actor within 8000 is dropped
            // without refreshing the stored time. Example: last 10000, now 15000 gives 5000 <
            // 8000, so it is ignored.
            if (idcurrentActor != 0 && lastPerformanceMs.TryGetValue(idcurrentActor, out uint lastMs)
                && worldState.Timestamp - lastMs < PerformanceCooldownMs)
                return;
            // Activations with no actor (ID 0) are neither throttled nor recorded.
            if (idcurrentActor != 0)
                lastPerformanceMs[idcurrentActor] = worldState.Timestamp;

            performances++;
            // Each counted activation adds 20, so from an empty meter 13 activations alone reach
            // the cap: 13 × 20 = 260, clamped to 255.
            AddToMeter(MeterPerActivation);
        }

        private void SpawnGhoulWave()
        {
            if (bossDead) return;
            for (int i = 0; i < GhoulsPerWave; i++)
            {
                // Each ghoul lands at a random point 600 to 1800 units from the centre.
                Actor ghoul = SpawnCreature(FeralGhoulBase, RingPosition(600f, 1800f), boss: false);
                if (ghoul != null)
                {
                    uint ghoulId = ghoul.EntityId;
                    ghouls.Add(ghoulId);
                    // The ID is copied into a local so the death handler removes this ghoul from
                    // the set that CompleteEvent later clears.
                    ghoul.OnDeath += _ => ghouls.Remove(ghoulId);
                }
            }
        }

        private void SpawnBoss()
        {
            if (bossSpawned) return;
            // Set before spawning, so a spawn failure still blocks later meter fills and repeat
            // lures.
            bossSpawned = true;

            Actor wendigo = SpawnCreature(WendigoBossBase, SpawnCenter, boss: true);
            if (wendigo == null)
            {
                // Fallback: complete without the boss.
                Logging.Write(LogLevel.Error, "MTNS04_Night: Wendigo boss failed to spawn; completing event.");
                // With no boss to kill, ending here is the only path to completion.
                CompleteEvent();
                return;
            }

            bossId = wendigo.EntityId;
            // The boss's death is the normal route to OnBossDefeated and completion.
            wendigo.OnDeath += _ => OnBossDefeated();

            // Forces the meter to full, because a spawn reached by a lower value would still show
            // the final state.
            partyMeter = 255;
            CompleteObjective(PerformObjective, 255);
            ShowObjective(BossObjective, 255);
            ScheduleBossAdds();
            Logging.Write(LogLevel.Event, $"MTNS04_Night: the Wendigo (0x{bossId:X8}) is lured in.");
        }

        private void ScheduleBossAdds()
        {
            // Each firing spawns three ghouls and schedules the next one 30 later, so adds keep
            // coming until the boss dies; the bossDead check stops both spawning and rescheduling.
            worldState.TimerService.CreateTimer(BossAddIntervalSeconds, _ =>
            {
                if (bossDead) return;
                for (int i = 0; i < BossAddCount; i++)
                {
                    Actor ghoul = SpawnCreature(FeralGhoulBase, RingPosition(600f, 1800f), boss: false);
                    if (ghoul != null)
                    {
                        uint ghoulId = ghoul.EntityId;
                        ghouls.Add(ghoulId);
                        ghoul.OnDeath += _ => ghouls.Remove(ghoulId);
                    }
                }

                ScheduleBossAdds();
            });
        }

        private void OnBossDefeated()
        {
            // Guards against a second death notification completing the event twice.
            if (bossDead) return;
            bossDead = true;
            CompleteObjective(BossObjective, 255);
            CompleteEvent();
            Logging.Write(LogLevel.Event, "MTNS04_Night: the Wendigo is down — One Violent Night complete.");
        }

        private void CompleteEvent()
        {
            // Clean up remaining adds.
            foreach (uint ghoulId in ghouls.ToArray())
            {
                // Only IDs that still resolve to an Actor are killed; others are simply dropped by
                // the Clear below.
                if (worldState.ObjectManager[ghoulId] is Actor a)
                    a.SetDead("One Violent Night ended");
            }

            ghouls.Clear();

            // Push the stage to everyone.
            this.getFlags |= QuestFlags.AllowMoveToNextStage | QuestFlags.RunStageOnClients;
            foreach (uint actorId in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(actorId, out AccountSession peer) && peer.ActiveActor != null)
                {
                    // Sends completion stage 500 to each player whose session and active actor can
                    // be resolved.
                    worldState.QuestManager.InvokeQuest(peer.ActiveActor, instanceid, this.questIndex,
                        CompleteStage, this.getFlags, 0, 7u, 1u, 0u, false, true,
                        0, 0, 0xFFFF, new List<Alias>(), false, 0u, false, new List<TextVarVal>(),
                        null, null, null, null, 0u);
                }
            }

            // The stage is recorded once even if completion is reached again.
            if (!this.completedStage.Contains(CompleteStage))
                this.completedStage.Add(CompleteStage);

            this.IsRunning = false;
            FinishEvent(true);
        }

        private void ShowObjective(short objective, byte progressMeter = 255)
        {
            // Adds the objective to currentObjective only once, but the meter is always sent, so
            // this also refreshes an objective already shown.
            if (!currentObjective.Contains(objective))
                currentObjective.Add(objective);

            SendObjectiveMeter(objective, progressMeter);
        }

        /// <summary>
        /// Sends two parallel entries for the same objective with the given meter value to each
        /// player's active actor, without changing local objective state.
        /// </summary>
        private void SendObjectiveMeter(short objective, byte progressMeter)
        {
            foreach (uint actorId in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(actorId, out AccountSession peer) && peer.ActiveActor != null)
                {
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(peer.ActiveActor, instanceid, this.questIndex,
                        new List<short> { 4, 1 },
                        new List<short> { objective, objective },
                        new List<short> { 1, 1 },
                        0, false, 0, null, progressMeter, false, true);
                }
            }
        }

        private void CompleteObjective(short objective, byte progressMeter = 255)
        {
            // Local state is changed before the messages go out, and re-completing an objective
            // does not add a duplicate.
            currentObjective.Remove(objective);

            if (!completedObjective.Contains(objective))
                completedObjective.Add(objective);

            foreach (uint actorId in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(actorId, out AccountSession peer) && peer.ActiveActor != null)
                {
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(peer.ActiveActor, instanceid, this.questIndex,
                        new List<short> { 3 },
                        new List<short> { objective },
                        new List<short> { 3 },
                        0, false, 0, null, progressMeter, false, true);
                }
            }
        }

        private Vector3 RingPosition(float minRadius, float maxRadius)
        {
            // An integer from 0 to 628 scaled by 0.01 gives about 0 to 6.28, used as radians by
            // Math.Cos and Math.Sin despite the variable name.
            double degrees = MersenneRandom.Random(0, 628) * 0.01;
            // Example: min 600 and max 1800 give 600 plus a random integer up to 1200.
            float radius = minRadius + MersenneRandom.Random(0, (int)(maxRadius - minRadius));
            return new Vector3(SpawnCenter.X + (float)(Math.Cos(degrees) * radius),
                                SpawnCenter.Y + (float)(Math.Sin(degrees) * radius),
                                SpawnCenter.Z);
        }

        private Actor SpawnCreature(uint baseFormId, Vector3 pos, bool boss)
        {
            // Snap the spawn onto the terrain.
            uint cellForHeight = WorldStateService.Appalachia;
            // With no WorldSim the flat Z from the ring position is kept.
            pos = worldState.WorldSim?.SetHeight(pos, cellForHeight) ?? pos;

            // Falls back to resolving the form as a levelled NPC when no plain NPC base data
            // exists; null from both aborts the spawn.
            NPCBaseDataModel npcBase = worldState.DataService.GetNPCBaseData(baseFormId)
                                       ?? worldState.NPCDataHelper.ProcessLevelledNPC(worldState.ESM?.GetRawLvln(baseFormId), cellForHeight);
            if (npcBase == null) return null;

            // Failed parses are ignored, leaving the enum at its default value.
            _ = Enum.TryParse("RACE_" + TypeHelpers.ToHex(npcBase.RaceID), out FormIndexLists.RaceList raceList);
            _ = Enum.TryParse("NPC_" + TypeHelpers.ToHex(npcBase.FormID), out FormIndexLists.NPCs npcList);
            // The NPC's own entry stands in when its default template has no enum value.
            if (!Enum.TryParse("NPC_" + TypeHelpers.ToHex(npcBase.DefaultTemplateID), out FormIndexLists.NPCs templateList))
                templateList = npcList;

            var def = new NPCDefinition
            {
                achrID = 0,
                npcID = npcBase.FormID,
                npc = npcList,
                templateNPC = templateList,
                race = raceList,
                Name = string.IsNullOrEmpty(npcBase.FullName) ? npcBase.ShortName : npcBase.FullName,
                position = pos,
                rotation = Vector3.Zero,
                spawnlocationCell = cellForHeight,
                realCellID = cellForHeight,
                dialog = new List<ActorDialog>(),
                health = npcBase.BaseHealth > 0 ? npcBase.BaseHealth : (boss ? 15000 : 600),
                resourceId = npcBase.FormID
            };

            // Keep the spawned NPC's AI always active.
            Actor npc = worldState.NPCDataHelper.BuildNPC(def);
            // Null-conditional, so a failed build returns null and callers skip tracking it.
            npc?.AI?.SetAlwaysActive(true);
            return npc;
        }
    }
}
