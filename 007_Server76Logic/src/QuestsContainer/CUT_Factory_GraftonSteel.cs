/*
 * Runs a one-off public world event at a fixed plant location. Init spawns a root marker, an
 * activatable core object and every destructible machine, then registers the event quest with only
 * objective 1 showing. Activating the core goes through HandleActivation to BringOnline. That
 * broadcasts three stages, swaps the core's map target for one target per system and sends a first
 * hostile wave at each system. From then on Tick polls each system's machines and completes a
 * system once all are down. It sends another wave every 45 seconds to systems still standing and
 * ends the event when all three are destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// The Factory &#x2014; a world event built in the shape of CUT_BrokenWarrior.
    ///
    /// A central Ignition Core starts the event. Activating it brings the plant online and opens
    /// three production systems (Blast Furnace, Smelter, Mill). Each system holds destructible
    /// machines that the group must destroy while hostile waves reinforce it. Once all three
    /// systems are down the event completes.
    ///
    /// The root marker and the Ignition Core are spawned at the plant centre. Each system's wave
    /// spawn centre is read from its reference, falling back to the plant centre.
    /// </summary>
    public class CUT_Factory_GraftonSteel : EventQuestBase
    {
        // ---------------------------------------------------------------------------------
        // Form IDs
        // ---------------------------------------------------------------------------------

        // Quest form; stages 0..1000, objectives 1 (Ignition Core) and 2 (sabotage).
        private const uint QuestForm = 2364464;

        // Ignition Core control object.
        private const uint IgnitionCoreBase = 4404350;

        // XMarkerHeading, the universal invisible quest marker (CUT_BrokenWarrior XMARKER_BASE).
        private const uint XMarkerBase = 59;

        // Encounter keyword for the hostile wave family.
        private const uint RobotWaveKeyword = 0x000581DF;

        /// <summary>
        /// SpawnDestructible falls back to this when the data service gives no destructible info,
        /// or a health of zero or less, for a machine base form.
        /// </summary>
        private const float MachineHealthFallback = 1500f;

        /// <summary>
        /// The three online stages are broadcast back to back when the core fires. CompleteStage is
        /// only reached through EndEvent once every system is destroyed.
        /// </summary>
        private const ushort StartStageConst = 0;
        private const ushort OnlineStage1 = 100;
        private const ushort OnlineStage2 = 200;
        private const ushort OnlineStage3 = 300;
        private const ushort CompleteStage = 1000;

        /// <summary>
        /// Objective 1 is the only one shown at start. Objective 2 and the three per-system
        /// objectives all appear together in BringOnline.
        /// </summary>
        private const short IgnitionObjective = 1;
        private const short SabotageObjective = 2;

        // The enter radius has to cover a whole system rather than a single pad.
        private const float EnterRadiusValue = 6000f;
        /// <summary>
        /// Both radii are copied onto the base class in Init, after base.Init has run. EntryRadius
        /// is also sent to each joining player as the activity radius.
        /// </summary>
        private const float ExitRadiusValue = 10000f;

        /// <summary>
        /// Tick adds deltaTime to subWaveTimer against this limit. With 0.5-second ticks, the 90th
        /// tick reaches 45, the timer drops back to 0, and each standing system gets another wave.
        /// </summary>
        private const double SubWaveIntervalSeconds = 45;
        private const int WaveDifficulty = 3;

        // The two destructible machine base forms used by every system.
        private const uint MachineBase = 5231036;
        /// <summary>
        /// Max health is cached per base form, so the pipe form and the machine form each get their
        /// own value.
        /// </summary>
        private const uint PipeBase = 5231024;

        // The three production systems, each with its completion stage, objective, wave spawn
        // centre reference and the machines that must be destroyed.
        private sealed class ProductionSystem
        {
            /// <summary>
            /// Name through Machines are fixed setup from the initializer below. SpawnCenter,
            /// Destroyed and Live are filled at run time.
            /// </summary>
            public string Name;
            public ushort CompletionStage;
            public short Objective;
            /// <summary>
            /// This reference is looked up twice: in Init for its position, and in BringOnline for
            /// its form, which is spawned as the visible system target.
            /// </summary>
            public uint SpawnCenterRef;
            public MachineRef[] Machines;

            public Vector3 SpawnCenter;
            public bool Destroyed;
            /// <summary>
            /// This list holds only machines that actually spawned, so a failed spawn never blocks
            /// completion. An empty list counts as all machines down.
            /// </summary>
            public readonly List<TesObject> Live = new List<TesObject>();
        }

        /// <summary>
        /// Each system's CompletionStage and Objective share one value (500, 600, 700).
        /// CompleteSystem broadcasts the stage and completes the objective. The systems hold 3, 6
        /// and 5 machines, and their positions go straight to SpawnDestructible.
        /// </summary>
        private readonly ProductionSystem[] systems = new ProductionSystem[]
        {
            new ProductionSystem {
                Name = "BlastFurnace", CompletionStage = 500, Objective = 500,
                SpawnCenterRef = 4404354,
                Machines = new MachineRef[] {
                    new MachineRef(MachineBase, new Vector3(20304.10f, 133312.00f, 14912.00f)),
                    new MachineRef(MachineBase, new Vector3(20432.10f, 132960.00f, 15168.00f)),
                    new MachineRef(MachineBase, new Vector3(21024.10f, 132778.19f, 15040.00f)),
                },
            },
            new ProductionSystem {
                Name = "Smelter", CompletionStage = 600, Objective = 600,
                SpawnCenterRef = 4404352,
                Machines = new MachineRef[] {
                    new MachineRef(MachineBase, new Vector3(17411.20f, 133380.59f, 14656.00f)),
                    new MachineRef(MachineBase, new Vector3(17390.90f, 133243.80f, 15039.20f)),
                    new MachineRef(MachineBase, new Vector3(17390.90f, 132346.39f, 15039.20f)),
                    new MachineRef(MachineBase, new Vector3(16388.60f, 133116.20f, 14912.20f)),
                    new MachineRef(MachineBase, new Vector3(15853.80f, 132224.09f, 14912.20f)),
                    new MachineRef(PipeBase, new Vector3(17520.00f, 133392.00f, 14944.00f)),
                },
            },
            new ProductionSystem {
                Name = "Mill", CompletionStage = 700, Objective = 700,
                SpawnCenterRef = 4404355,
                Machines = new MachineRef[] {
                    new MachineRef(MachineBase, new Vector3(17776.00f, 130368.00f, 14912.00f)),
                    new MachineRef(MachineBase, new Vector3(16955.70f, 130367.89f, 14778.09f)),
                    new MachineRef(MachineBase, new Vector3(17776.00f, 129600.00f, 14912.00f)),
                    new MachineRef(MachineBase, new Vector3(16955.70f, 129599.89f, 14778.09f)),
                    new MachineRef(PipeBase, new Vector3(16971.60f, 130580.80f, 14905.50f)),
                },
            },
        };

        /// <summary>
        /// Only the core's alias is ever added. This same list goes with every join and stage
        /// broadcast, so it keeps that alias after the core's target is gone.
        /// </summary>
        private readonly List<Alias> aliases = new List<Alias>();
        private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new List<LargeDataQuestTargetUpdate.RemovedTarget>();
        /// <summary>
        /// This holds the core's target until BringOnline clears it and fills it with the system
        /// targets. The whole list is resent to each newly joining player.
        /// </summary>
        private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = new List<LargeDataQuestTargetUpdate.Target>();

        // Spawned wave enemies, removed again when the event ends.
        private readonly HashSet<uint> enemies = new HashSet<uint>();

        /// <summary>
        /// The root marker and the core spawn here, and any system whose spawn reference cannot be
        /// resolved falls back to this point.
        /// </summary>
        private static readonly Vector3 PlantCenter = new Vector3(18115f, 132017f, 14850f);

        /// <summary>
        /// The root marker's entity id becomes qpRoot, which joining players are pointed at.
        /// </summary>
        private TesObject rootMarker;
        private TesObject ignitionCore;
        /// <summary>
        /// productionOnline flips to true once, in BringOnline. ended flips once, in EndEvent.
        /// Tick, HandleActivation and SpawnWaveFor do nothing after the event ends, and so does the
        /// per-player part of ActorJoinQuest.
        /// </summary>
        private bool productionOnline;
        private double subWaveTimer;
        private bool ended;

        // Max health per machine base form, resolved on first spawn.
        private readonly Dictionary<uint, float> machineMaxHealth = new Dictionary<uint, float>();

        /// <summary>
        /// With the parameterless constructor, worldState is left for Init to resolve from the
        /// service host.
        /// </summary>
        public CUT_Factory_GraftonSteel() { }
        public CUT_Factory_GraftonSteel(WorldStateService service) : base(service) { }

        // ---------------------------------------------------------------------------------
        // Init
        // ---------------------------------------------------------------------------------
        public override void Init()
        {
            if (worldState == null)
                worldState = ServiceHost.GetService<WorldStateService>();

            // questIndex and questFormID are assigned before base.Init is called. questIndex later
            // keys the event manager lookup and the ActiveEventQuests entry.
            questIndex = (FormIndexLists.Quests)320;
            questFormID = QuestForm;
            base.Init();

            EntryRadius = EnterRadiusValue;
            ExitRadius = ExitRadiusValue;
            startStage = StartStageConst;

            // If the root marker cannot spawn, Init returns before anything else is spawned or
            // registered, and IsRunning is never set.
            rootMarker = SpawnObject(XMarkerBase, PlantCenter);
            if (rootMarker == null)
            {
                Logging.Write(LogLevel.INFO, "CUT_Factory_GraftonSteel: could not spawn event root marker; not started.");
                return;
            }
            rootMarker.IsQuestItem = true;
            qpRoot = rootMarker.EntityId;

            // The Ignition Core and every system. The Ignition Core is the only thing armed now; the
            // rest wait until production is brought online.
            ignitionCore = SpawnObject(IgnitionCoreBase, PlantCenter);
            // A missing core does not stop Init. It only means no alias or target is built for the
            // core further down.
            if (ignitionCore != null)
            {
                ignitionCore.IsQuestItem = true;
                ignitionCore.CanActivate = true;
            }

            foreach (var system in systems)
            {
                // Spawn centres are resolved once here. A null reference falls back to PlantCenter
                // so waves still have a position.
                var spawnCenter = worldState.DataService.Get<REFR>(system.SpawnCenterRef);
                system.SpawnCenter = spawnCenter != null ? spawnCenter.Position.ToVector3() : PlantCenter;

                foreach (var machine in system.Machines)
                {
                    // Machines that fail to spawn are skipped without a log line and never reach
                    // Live.
                    var machineObj = SpawnDestructible(machine.BaseForm, machine.Position);
                    if (machineObj != null)
                        system.Live.Add(machineObj);
                }
            }

            worldState.EventQuestManager.PublicEvent(
                questFormID, questIndex, rootMarker.EntityId, true, StartStageConst,
                new List<ushort> { StartStageConst },
                false, false, new List<NetworkQuestComponent.Widget>(), 6000, true);
            // The instance id is read back after registration. Every later stage, objective and
            // target message carries it.
            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;

            // TryAdd leaves an existing entry under the same quest index untouched.
            worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

            if (ignitionCore != null)
            {
                aliases.Add(new Alias { AliasId = 17, EntityId = ignitionCore.EntityId, FormID = IgnitionCoreBase });
                addedTargets.Add(BuildTarget(ignitionCore.EntityId, IgnitionObjective));
            }

            // Only the Ignition Core objective is shown up front.
            currentObjective.Add(IgnitionObjective);
            // Stage 0 is recorded locally so base-class state matches what was just published.
            currentStage.Add(StartStageConst);

            IsRunning = true;
            Logging.Write(LogLevel.IMPORTANT,
                "CUT_Factory_GraftonSteel: The Factory staged at Grafton Steel (instance 0x{0:X8}), {1} systems.",
                instanceid, systems.Length);
        }

        // ---------------------------------------------------------------------------------
        // Per-player join: begin the quest stage and register the quest-target markers
        // ---------------------------------------------------------------------------------
        public override void ActorJoinQuest(AccountSession session)
        {
            // This is measured before the base join runs, so it reflects membership from before
            // this call. A repeat join only gets the base handling.
            bool already = session?.ActiveActor != null && joinedPlayers.Contains(session.ActiveActor.EntityId);

            base.ActorJoinQuest(session);

            var actor = session?.ActiveActor;
            if (actor == null || ended || already)
                return;

            // The same flag set is applied before every InvokeQuest in this class.
            getFlags |= QuestFlags.Full;
            getFlags |= QuestFlags.Restart | QuestFlags.Unk12;

            // A joiner gets stage 300 if production is online, or stage 0 otherwise. Stages 100
            // and 200 and any system stages are not replayed.
            ushort stage = productionOnline ? OnlineStage3 : StartStageConst;

            // Every objective still current is re-shown using the same display message as
            // DisplayObjective. Completed ones were removed from currentObjective and are skipped.
            foreach (var objective in currentObjective)
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    actor, instanceid, questIndex,
                    new List<short> { 4, 1 },
                    new List<short> { objective, objective },
                    new List<short> { 1, 1 }, 0, false, 0, null);

            worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex, stage, getFlags, 0, 8, 1, 0, false, true, 0, 0, 65535, aliases, false, 0, false, new List<TextVarVal>());
            // This sends the same stage and aliases as the call above, changing only one numeric
            // argument.
            worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex, stage, getFlags, 0, 4, 1, 0, false, true, 0, 0, 65535, aliases, false, 0, false, new List<TextVarVal>());

            // Before the core fires this sends the core target. Afterwards it sends the system
            // targets.
            if (addedTargets.Count > 0)
                UpdateQuestTargetList(addedTargets, removedTargets, session);

            // These fields point the client at the root marker, with a server timestamp and an
            // activity radius of 6000 from EntryRadius.
            actor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
            {
                item.ClosestQPRootID = qpRoot;
                item.ClosestQPRootQuestID = questFormID;
                item.ClosestQPRootQuestInstanceID = instanceid;
                item.ClosestQPServerTimeMS = worldState.Timestamp;
                item.ClosestQPRootActivityRadius = (uint)EntryRadius;
                item.IsInClosestQPBounds = true;
            });
        }

        public override void ActorExitQuest(AccountSession session)
        {
            base.ActorExitQuest(session);
        }

        // ---------------------------------------------------------------------------------
        // Activating the Ignition Core brings the plant online, as CUT_BrokenWarrior's
        // vertibird crash fires that event.
        // ---------------------------------------------------------------------------------
        public override void HandleActivation(TesObject tesObject, Actor interactingActor = null)
        {
            if (tesObject == null || ended)
                return;

            // A match on either the entity id or the reference form counts as the core. The
            // productionOnline check lets it fire only once.
            if (!productionOnline && ignitionCore != null &&
                (tesObject.EntityId == ignitionCore.EntityId || tesObject.ReferenceFormID == IgnitionCoreBase))
            {
                // Activation is switched off before BringOnline runs, so a second use of the core
                // cannot start it again.
                ignitionCore.CanActivate = false;
                BringOnline();
                return;
            }

            // Every other activation, and any activation after production is online, goes to the
            // base class.
            base.HandleActivation(tesObject, interactingActor);
        }

        private void BringOnline()
        {
            if (productionOnline)
                return;
            productionOnline = true;
            // Resetting the timer puts the first periodic wave 45 seconds after the first waves
            // sent at the end of this method.
            subWaveTimer = 0;

            BroadcastStage(OnlineStage1);
            BroadcastStage(OnlineStage2);
            BroadcastStage(OnlineStage3);
            // Objective 1 is completed after the stages go out. Its removal from currentObjective
            // keeps later joiners from seeing it.
            CompleteObjective(IgnitionObjective);

            // Replace the Ignition Core marker with the three system objectives and their markers.
            addedTargets.Clear();
            // The core's target was cleared just above. The Contains checks keep each objective in
            // currentObjective only once.
            if (!currentObjective.Contains(SabotageObjective))
                currentObjective.Add(SabotageObjective);
            DisplayObjective(SabotageObjective);

            foreach (var system in systems)
            {
                if (!currentObjective.Contains(system.Objective))
                    currentObjective.Add(system.Objective);
                DisplayObjective(system.Objective);

                // A system gets a map target only when its reference resolves. A system that fell
                // back to PlantCenter still gets waves but no target.
                var spawnCenter = worldState.DataService.Get<REFR>(system.SpawnCenterRef);
                if (spawnCenter != null)
                {
                    var center = SpawnObject(spawnCenter.FormID, system.SpawnCenter);
                    if (center != null)
                    {
                        center.IsQuestItem = true;
                        addedTargets.Add(BuildTarget(center.EntityId, system.Objective));
                    }
                }
            }

            // The rebuilt target list is pushed only to players present now. Later joiners get it
            // through ActorJoinQuest.
            foreach (uint playerId in players.ToArray())
                if (worldState.ActorManager.TryGetPeer(playerId, out var s))
                    if (s?.ActiveActor != null)
                        UpdateQuestTargetList(addedTargets, removedTargets, s.ActiveActor.Session);

            // Every system gets one wave straight away, regardless of the wave timer.
            foreach (var system in systems)
                SpawnWaveFor(system, boss: false);

            Logging.Write(LogLevel.IMPORTANT,
                "CUT_Factory_GraftonSteel: Ignition Core fired — the plant is online, sabotage the three systems.");
        }

        // ---------------------------------------------------------------------------------
        // Per-frame: systems complete independently, then the resistance reinforces each one in turn.
        // ---------------------------------------------------------------------------------
        public override void Tick(float deltaTime)
        {
            // The base tick runs even before production is online and after the event has ended.
            base.Tick(deltaTime);

            if (!productionOnline || ended)
                return;

            subWaveTimer += deltaTime;
            // With deltaTime 0.5 and the timer at 44.8, the sum is 45.3. A wave fires this tick
            // and the timer restarts at 0, dropping the 0.3 overshoot.
            bool subWave = subWaveTimer >= SubWaveIntervalSeconds;
            if (subWave)
                subWaveTimer = 0;

            foreach (var system in systems)
            {
                if (system.Destroyed)
                    continue;

                // Completion is checked before the wave, so a system that falls this tick gets no
                // wave, and destroyed systems are skipped from then on.
                if (AllMachinesDown(system))
                {
                    CompleteSystem(system);
                    continue;
                }

                if (subWave)
                    SpawnWaveFor(system, boss: false);
            }

            // This runs in the same tick as the last CompleteSystem, so the final system stage
            // goes out just before the completion stage.
            if (!ended && systems.All(s => s.Destroyed))
                Complete();
        }

        private bool AllMachinesDown(ProductionSystem system)
        {
            foreach (var machine in system.Live)
            {
                // Null entries are skipped and count as down.
                if (machine == null)
                    continue;
                var destructible = machine.GetComponent<DestructibleObjectSnapshotComponent>();
                // The && groups before the ||. A machine is down if its component reports it
                // destroyed or at zero health, or if its stage is 5 or above. For example, health
                // 200 with stage 5 is down.
                bool down = destructible != null && (destructible.RefrDestroyed || destructible.Health <= 0f) || machine.DestructibleStage >= 5;
                if (!down)
                    return false;
            }
            return true;
        }

        private void CompleteSystem(ProductionSystem system)
        {
            // This guard stops a system's stage and objective from being broadcast twice.
            if (system.Destroyed)
                return;
            system.Destroyed = true;

            BroadcastStage(system.CompletionStage);
            CompleteObjective(system.Objective);

            Logging.Write(LogLevel.IMPORTANT,
                "CUT_Factory_GraftonSteel: {0} destroyed (stage {1}).", system.Name, system.CompletionStage);
        }

        private void Complete()
        {
            if (ended)
                return;

            // The sabotage objective closes before EndEvent sends the final stage.
            CompleteObjective(SabotageObjective);
            Logging.Write(LogLevel.IMPORTANT, "CUT_Factory_GraftonSteel: all systems destroyed — The Factory complete.");
            EndEvent(CompleteStage);
        }

        // ---------------------------------------------------------------------------------
        // End: remove the remaining enemies and invoke the final stage for every player.
        // ---------------------------------------------------------------------------------
        private void EndEvent(ushort finalStage)
        {
            // The early return makes EndEvent run only once, whether it is reached through
            // Complete or any other path.
            if (ended)
                return;
            ended = true;
            IsRunning = false;

            // This loops over a snapshot, so the set can change during the loop, for example
            // through the OnDeath handlers added in SpawnWaveFor.
            foreach (uint enemyId in enemies.ToArray())
                if (worldState.ObjectManager[enemyId] is Actor foe)
                    foe.SetDead("The Factory ended", false, false, false, false);
            enemies.Clear();

            getFlags |= QuestFlags.Full;
            getFlags |= QuestFlags.Restart | QuestFlags.Unk12;

            foreach (uint playerId in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeer(playerId, out var s) || s.ActiveActor == null)
                    continue;
                // The final stage is sent with an empty alias list, unlike the other stage
                // broadcasts.
                worldState.QuestManager.InvokeQuest(s.ActiveActor, instanceid, questIndex, finalStage, getFlags, 0, 7, 1, 0, false, true, 0, 0, 65535, new List<Alias>(), false, 0, false, new List<TextVarVal>());
            }

            if (!completedStage.Contains(finalStage))
                completedStage.Add(finalStage);

            // IsRunning has already been cleared above, and this flag is set last, after every
            // player has been sent the final stage.
            ReadyForCleanUp = true;
        }

        public override void Dispose()
        {
            // The null-conditional lets Dispose run without a resolved worldState. Enemies still
            // alive are set dead here as well as in EndEvent.
            foreach (uint enemyId in enemies.ToArray())
                if (worldState?.ObjectManager[enemyId] is Actor foe)
                    foe.SetDead("The Factory ended", false, false, false, false);
            enemies.Clear();

            // The base dispose runs after the enemy set has been emptied.
            base.Dispose();
        }

        // ---------------------------------------------------------------------------------
        // Waves through the same encounter path as every other event: keyword = hostile faction,
        // difficulty = 3, spawn-at-call-position = true.
        // ---------------------------------------------------------------------------------
        private void SpawnWaveFor(ProductionSystem system, bool boss)
        {
            // The check stops a wave being sent after the event has ended.
            if (ended)
                return;

            uint cellKey = WorldStateService.Appalachia;
            // The spawn centre is moved to ground height when a world simulation is available.
            // Otherwise the raw centre is used.
            Vector3 target = worldState.WorldSim?.SetHeight(system.SpawnCenter, cellKey) ?? system.SpawnCenter;

            var wave = new QuestWave
            {
                Id = "GraftonSteel " + system.Name + " wave",
                EncounterTypeKeyword = RobotWaveKeyword,
                BossWave = boss,
                Difficulty = WaveDifficulty,
            };

            // The final true makes the wave spawn at the given position.
            var spawned = EncounterWaveSpawner.Spawn(worldState, wave, target, cellKey,
                null, true);

            foreach (var npc in spawned)
            {
                // Each spawned NPC has its AI forced always active.
                npc.AI?.SetAlwaysActive(true);
                uint id = npc.EntityId;
                enemies.Add(id);
                // The id is captured in a local so the handler removes the right entry even after
                // the loop moves on.
                npc.OnDeath += _ => enemies.Remove(id);
            }

            // An empty wave is only logged. The timer still resets, so the next try comes after
            // another 45 seconds.
            if (spawned.Count == 0)
                Logging.Write(LogLevel.WARNING, "CUT_Factory_GraftonSteel: {0} wave spawned nothing.", system.Name);
        }

        private TesObject SpawnObject(uint baseForm, Vector3 pos)
        {
            // Each object gets a fresh entity id from the pool and zero rotation. The base form is
            // passed as both form arguments.
            return worldState.ObjectManager.CreateAndSpawnObject(
                worldState.PoolService.GetFreeID(PoolTypes.ENTITY), baseForm, baseForm,
                1,
                Vector3.Zero,
                pos,
                WorldStateService.Appalachia,
                1
            );
        }

        private TesObject SpawnDestructible(uint baseForm, Vector3 pos)
        {
            var tesObject = SpawnObject(baseForm, pos);
            // A failed spawn returns null before any health lookup, so nothing is cached for that
            // form.
            if (tesObject == null)
                return null;

            // Cache the machine's real max HP per base form the first time we read it,
            // exactly the CUT_BrokenWarrior pattern.
            if (!machineMaxHealth.TryGetValue(baseForm, out float maxHp))
            {
                // Only the first spawn of each form reads health. If it reads 0, then 1500 is
                // cached, and later machines of that form reuse 1500 with no lookup.
                float raw = worldState.DataService.GetDestructibleInfo(baseForm)?.Health ?? 0f;
                machineMaxHealth[baseForm] = maxHp = raw > 0 ? raw : MachineHealthFallback;
            }

            tesObject.IsQuestItem = true;
            tesObject.IsDestructible = true;
            // The component is enabled before it is updated so the update has a component to write
            // health and flags into.
            tesObject.EnableComponent<DestructibleObjectSnapshotComponent>();

            tesObject.UpdateComponent<DestructibleObjectSnapshotComponent>(item =>
            {
                item.Reference = tesObject.ReferenceFormID;
                item.RefrDestroyed = false;
                item.IgnoreDamage = false;
                item.Health = maxHp;
            });

            // The stage starts at -1, so the stage-5 test in AllMachinesDown starts out false.
            tesObject.DestructibleStage = -1;
            return tesObject;
        }

        private void BroadcastStage(ushort stage)
        {
            // The stage is recorded even when no players are present, but the broadcast below
            // reaches only players present now.
            if (!currentStage.Contains(stage))
                currentStage.Add(stage);

            getFlags |= QuestFlags.Full;
            getFlags |= QuestFlags.Restart | QuestFlags.Unk12;

            // A snapshot of players is walked, and peers without an active actor are skipped.
            foreach (uint playerId in players.ToArray())
                if (worldState.ActorManager.TryGetPeer(playerId, out var s))
                    if (s.ActiveActor != null)
                        worldState.QuestManager.InvokeQuest(s.ActiveActor, instanceid, questIndex, stage, getFlags, 0, 6, 1, 0, false, true, 0, 0, 65535, aliases, false, 0, false, new List<TextVarVal>());
        }

        private void DisplayObjective(short objective)
        {
            // Each objective is sent to current players as a paired display message.
            foreach (uint playerId in players.ToArray())
                if (worldState.ActorManager.TryGetPeer(playerId, out var s))
                    if (s.ActiveActor != null)
                        worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                            s.ActiveActor, instanceid, questIndex,
                            new List<short> { 4, 1 },
                            new List<short> { objective, objective },
                            new List<short> { 1, 1 }, 0, false, 0, null);
        }

        private void CompleteObjective(short objective)
        {
            // The objective is dropped from currentObjective so ActorJoinQuest stops showing it.
            // The Contains check keeps completedObjective free of repeats.
            currentObjective.Remove(objective);
            if (!completedObjective.Contains(objective))
                completedObjective.Add(objective);

            foreach (uint playerId in players.ToArray())
                if (worldState.ActorManager.TryGetPeer(playerId, out var s))
                    if (s.ActiveActor != null)
                        worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                            s.ActiveActor, instanceid, questIndex,
                            new List<short> { 3 },
                            new List<short> { objective },
                            new List<short> { 3 }, 0, false, 0, null);
        }

        /// <summary>
        /// Each target tracks a single entity with no radius, keyed by this instance and the given
        /// objective.
        /// </summary>
        private LargeDataQuestTargetUpdate.Target BuildTarget(uint refEntity, short objective)
        {
            return new LargeDataQuestTargetUpdate.Target
            {
                TargetInstanceID = (ushort)instanceid,
                cFlags = 0x80,
                _Radius = 0,
                TargetRefsSize = 1,
                TargetRefs = new List<LargeDataQuestTargetUpdate.TargetRef>
                {
                    new LargeDataQuestTargetUpdate.TargetRef
                    {
                        // The same entity fills all three tracking fields, and the fallback
                        // coordinates are left at their default.
                        Target = refEntity,
                        LocalTrackingTarget = refEntity,
                        WorldTrackingTarget = refEntity,
                        FallbackCoords = default,
                        QuestItem = true,
                        Flags = 16
                    }
                },
                _QuestKey = new QuestKey
                {
                    QuestIndex = questIndex,
                    QuestInstanceID = instanceid,
                    ObjectiveIndex = (ushort)objective
                }
            };
        }

        /// <summary>
        /// Each entry pairs a base form with a world position and cannot be changed after creation.
        /// </summary>
        private readonly record struct MachineRef(uint BaseForm, Vector3 Position);
    }
}
