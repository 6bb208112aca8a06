/*
 * Runs a timed public event as a wave-defense state machine driven by Init, Tick and timer
 * callbacks. Init resolves the marker references, spawns a root marker and registers the public
 * event. It returns early, leaving the quest not running, if a marker or the root spawn is
 * missing. Tick waits for a player within the arrival radius of the yard, then StartSiege
 * schedules StartNextWave, which takes one Waves entry per call until the table runs out and
 * Succeed ends the event. Ordinary enemies are tracked in a set through their OnDeath handlers,
 * while the mini-boss is watched by entity id. The ended flag guards both timer callbacks and the
 * wave and end paths, so EndEvent runs its work once.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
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
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Components;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Taken West Virginia (TW008) — a public event at the Eastern Regional
    /// Penitentiary: survivors hold the yard against escalating Super Mutant
    /// waves, the later ones each led by a mini-boss. Holding through every wave
    /// wins the event.
    ///
    /// The siege opens once a player reaches the yard. Waves spawn through the
    /// StoryTeller's EncounterWaveSpawner off SPID keywords, are pinned
    /// always-active via AI.SetAlwaysActive and are tracked from the quest's own
    /// Tick(). A mini-boss going down raises its stage and completes its
    /// objective. After the last wave the success stage (800) and the completion
    /// stage (1000) are broadcast and the event ends.
    /// </summary>
    public class TW008 : EventQuestBase
    {
        // ---- form ids ----
        private const uint QuestForm = 0x003DF3FF;            // Taken_West_Virginia
        private const uint EventCenterRef = 0x004FE03E;       // event centre marker
        private const uint YardCenterRef = 0x0000A181;        // yard anchor
        private const uint GhoulSpawnRef = 0x0011C11B;        // wave spawn point
        private const uint WardenRef = 0x00380138;            // warden marker
        private const uint WardenBase = 0x0037FA7E;           // warden marker base
        /// <summary>
        /// Shown to joiners at Init and closed by StartSiege when a player reaches the yard.
        /// </summary>
        private const short YardObjective = 110;
        /// <summary>
        /// Stage that late joiners see until the siege has begun, and the Init value of startStage.
        /// </summary>
        private const ushort ArriveStage = 100;
        /// <summary>
        /// Broadcast by StartSiege; also the fallback join stage when no Waves entry matches
        /// waveIndex.
        /// </summary>
        private const ushort YardStage = 200;
        private const ushort SuccessStage = 800;
        private const ushort CompleteStage = 1000;

        // activity radii
        private const float EnterRadiusValue = 6000f;
        /// <summary>
        /// Exit radius is larger than the entry radius; both are handed to the base class in Init.
        /// </summary>
        private const float ExitRadiusValue = 9000f;
        /// <summary>
        /// Compared in Tick against the straight-line distance from any player in players to
        /// yardCenter; a player at 2400 units opens the siege, one at 2600 does not.
        /// </summary>
        private const float YardArriveRadius = 2500f;

        // SPID keywords the waves are spawned from.
        private const uint KwMainSuperMutants = 0x000581E1;   // KeywordMainSuperMutants (360929)
        private const uint KwActorSuperMutant = 0x0006D7B6;   // kAnomCore_ActorTypeSuperMutant (448438)
        private const uint KwSubSuperMutants = 0x000067EF;    // KeywordSubSuperMutants (26607, minis)
        private const double FirstWaveDelaySeconds = 30d;    // approach time after the siege opens
        private const double WaveGraceSeconds = 3d;          // pause between a cleared wave and the next

        // two plain waves, then three waves each led by a mini-boss.
        private static readonly WaveDef[] Waves =
        [
            new(KwMainSuperMutants, 2,  300, HasMiniBoss: false, MiniBossObjective: 0, MiniBossStage: 0),
            new(KwActorSuperMutant, 2,  400, HasMiniBoss: false, MiniBossObjective: 0, MiniBossStage: 0),
            new(KwSubSuperMutants,  3,  500, HasMiniBoss: true,  MiniBossObjective: 500, MiniBossStage: 510),
            new(KwSubSuperMutants,  3,  600, HasMiniBoss: true,  MiniBossObjective: 600, MiniBossStage: 610),
            new(KwSubSuperMutants,  4,  700, HasMiniBoss: true,  MiniBossObjective: 700, MiniBossStage: 710),
        ];

        /// <summary>
        /// One wave entry: Stage is broadcast when the wave starts, and MiniBossObjective and
        /// MiniBossStage are used only when HasMiniBoss is true, on the boss's spawn and death. For
        /// the third entry that is objective 500 on spawn, then stage 510 and objective 500
        /// completed on death.
        /// </summary>
        private sealed record WaveDef(
            uint Keyword, int Difficulty, ushort Stage,
            bool HasMiniBoss, short MiniBossObjective, ushort MiniBossStage);

        // ---- encounter state ----
        private TesObject? rootMarker;
        /// <summary>
        /// Set in Init from the yard marker; used for the arrival check and to place the yard and
        /// warden markers.
        /// </summary>
        private Vector3 yardCenter;
        /// <summary>
        /// Ghoul spawn point position, or yardCenter when that reference is absent; WaveOrigin
        /// snaps it to the ground.
        /// </summary>
        private Vector3 spawnOrigin;
        /// <summary>
        /// Latched true by StartSiege; Tick stops scanning for arrivals once it is set.
        /// </summary>
        private bool siegeStarted;
        /// <summary>
        /// Advanced only by StartNextWave; it stays at -1 during the approach delay, even after
        /// siegeStarted is set.
        /// </summary>
        private int waveIndex = -1;        // index into Waves; -1 = siege not started
        /// <summary>
        /// Zeroed both after the death is handled and when the wave has no boss; Tick treats zero
        /// as "no boss to wait for".
        /// </summary>
        private uint currentMiniBoss;      // entity id of the current wave's mini-boss, 0 = none
        private short currentMiniBossObjective;
        private ushort currentMiniBossStage;
        /// <summary>
        /// True from a wave's spawn until Tick sees it cleared; clearing it first means the grace
        /// timer is scheduled once per wave, not on every tick.
        /// </summary>
        private bool waveActive;
        /// <summary>
        /// The mini-boss itself is not in this set; only plain wave actors and the mini-boss's adds
        /// are added, and each removes itself through its OnDeath handler.
        /// </summary>
        private readonly HashSet<uint> enemies = [];   // every living siege actor entity
        /// <summary>
        /// Set only in EndEvent; after that Tick, wave spawning and the timer callbacks do nothing.
        /// </summary>
        private bool ended;
        /// <summary>
        /// Sent with stage updates and join invocations; holds at most the yard marker entry.
        /// </summary>
        private readonly List<Alias> aliases = [];
        private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = [];
        /// <summary>
        /// Sent in full to players on join and whenever a mini-boss target is shown; StartSiege
        /// clears it, after which it grows by one entry per mini-boss.
        /// </summary>
        private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = [];

        /// <summary>
        /// Leaves worldState unset; Init then fetches it from the service host.
        /// </summary>
        public TW008()
        {
        }

        public TW008(WorldStateService service) : base(service)
        {
        }

        /// <summary>
        /// Order matters: questIndex and questFormID must be set before base.Init, and the public
        /// event must be registered before instanceid can be read from the event quest manager.
        /// </summary>
        public override void Init()
        {
            if (worldState is null)
            {
                worldState = ServiceHost.GetService<WorldStateService>(throwWhenNull: true)!;
            }

            questIndex = Quests.QST_Eve26_TakenWV_NukeSilo;
            questFormID = QuestForm;

            base.Init();

            EntryRadius = EnterRadiusValue;
            ExitRadius = ExitRadiusValue;
            startStage = ArriveStage;

            var eventCenter = worldState.DataService.Get<REFR>(EventCenterRef);
            var yardMarker = worldState.DataService.Get<REFR>(YardCenterRef);
            var ghoulSpawn = worldState.DataService.Get<REFR>(GhoulSpawnRef);
            // The ghoul spawn point is optional and not checked here; only the centre and yard
            // markers are required.
            if (eventCenter is null || yardMarker is null)
            {
                Logging.Write(LogLevel.Error, $"TW008: event centre / yard marker not found; event not started.");
                return;
            }

            yardCenter = TypeHelpers.ToVector3(yardMarker.Position);
            spawnOrigin = ghoulSpawn is not null ? TypeHelpers.ToVector3(ghoulSpawn.Position) : yardCenter;

            // Root marker anchored at the event centre.
            rootMarker = worldState.ObjectManager.CreateAndSpawnObject(
                eventCenter.FormID, 0u, eventCenter.Reference, 1f, TypeHelpers.ToVector3(eventCenter.Rotation),
                TypeHelpers.ToVector3(eventCenter.Position), 2480661u, 1,
                0u, 0u, false, false, 0u, false, 0u, 0u, false, 0u, 0u, false, false, 500f);
            // Without a root marker there is no qpRoot, so the event is never registered and
            // IsRunning stays false.
            if (rootMarker is null)
            {
                Logging.Write(LogLevel.Error, $"TW008: could not spawn event root marker; event not started.");
                return;
            }
            rootMarker.IsQuestItem = true;
            qpRoot = rootMarker.EntityId;

            // A marker over the yard for the first objective.
            var yardMarkerFx = worldState.ObjectManager.CreateAndSpawnObject(
                worldState.PoolService.GetFreeID(PoolTypes.ENTITY), yardMarker.FormID, yardMarker.FormID, 1f,
                Vector3.Zero, yardCenter, 2480661u, 1,
                0u, 0u, false, false, 0u, false, 0u, 0u, false, 0u, 0u, false, false, 500f);
            // The yard marker gets a fresh entity id from the pool, whereas the root marker reuses
            // the event centre's FormID as its first argument.
            if (yardMarkerFx is not null) yardMarkerFx.IsQuestItem = true;

            // Keep the Warden ground marker registered.
            SpawnWarden();

            // Register the public event around the root marker.
            worldState.EventQuestManager.PublicEvent(
                questFormID, questIndex, rootMarker.EntityId, true, startStage,
                new List<ushort> { startStage }, false, false, new List<NetworkQuestComponent.Widget>(),
                (uint)EnterRadiusValue, true);
            // Read after PublicEvent so the instance id exists; BuildTarget and every quest
            // message depend on it.
            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
            worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

            // ---- Alias table: alias 5 = the yard marker. ----
            if (yardMarkerFx is not null)
                aliases.Add(new Alias { AliasId = 5, EntityId = yardMarkerFx.EntityId, FormID = YardCenterRef });

            // ---- First objective: reach the yard. ----
            if (yardMarkerFx is not null)
                addedTargets.Add(BuildTarget(yardMarkerFx.EntityId, YardObjective));
            // The yard objective is recorded even when its marker failed to spawn; only the map
            // target is skipped then.
            currentObjective.Add(YardObjective);
            currentStage.Add(ArriveStage);
            IsRunning = true;

            Logging.Write(LogLevel.Event, $"TW008: siege staged at Eastern Regional Penitentiary (instance 0x{instanceid:X8}).");
        }

        public override void ActorJoinQuest(AccountSession session)
        {
            // Membership is read before base.ActorJoinQuest runs, so it reflects the state prior
            // to this call; a player already joined skips the resend below.
            bool wasJoined = session?.ActiveActor is not null && joinedPlayers.Contains(session.ActiveActor.EntityId);

            base.ActorJoinQuest(session);

            var actor = session?.ActiveActor;
            if (actor is null || ended || wasJoined)
            {
                return;
            }

            getFlags |= QuestFlags.StartsGameEnabled | QuestFlags.CanRepeatOnCooldown;

            // Late joiners AFTER the breach land on the current stage.
            ushort joinStage = siegeStarted
                ? Waves.ElementAtOrDefault(Math.Max(waveIndex, 0))?.Stage ?? YardStage
                : ArriveStage;

            // Show every objective that is currently open.
            foreach (short objective in currentObjective)
            {
                // Sent once per open objective, so a joiner mid-wave sees both the yard objective
                // (if still open) and any live mini-boss objective.
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    actor, instanceid, questIndex, [4, 1], [objective, objective], [1, 1]);
            }

            // Current stage, then the quest refs.
            worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex, joinStage, getFlags,
                0, 8u, 1u, 0u, false, true, 0, 0, 65535, aliases, false, 0u, false, new List<TextVarVal>());
            worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex, joinStage, getFlags,
                0, 4u, 1u, 0u, false, true, 0, 0, 65535, aliases, false, 0u, false, new List<TextVarVal>());
            // Skipped when empty, for example after StartSiege cleared the yard target and before
            // any mini-boss spawned.
            if (addedTargets.Count > 0)
            {
                UpdateQuestTargetList(addedTargets, removedTargets, session);
            }

            // Event QP region.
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

        /// <summary>
        /// The base Tick always runs first, even once the event has ended.
        /// </summary>
        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);

            if (ended)
            {
                return;
            }

            if (!siegeStarted)
            {
                // The siege opens once a survivor reaches the yard.
                foreach (uint actorId in players.ToArray())
                {
                    if (worldState.ActorManager.TryGetPeerActor(actorId, out var playerActor)
                        && Vector3.Distance(playerActor.Position, yardCenter) <= YardArriveRadius)
                    {
                        StartSiege();
                        break;
                    }
                }
                // Nothing else is checked until the siege starts, including wave state.
                return;
            }

            if (!waveActive)
            {
                return;
            }

            // mini-boss down?
            bool bossDown = currentMiniBoss == 0u
                || worldState.ObjectManager[currentMiniBoss] is not Actor boss
                || boss.IsDead;
            // Only a real boss id triggers the stage and objective; OnMiniBossDown zeroes the id
            // so it fires once.
            if (bossDown && currentMiniBoss != 0u)
            {
                OnMiniBossDown();
            }

            // Everything of this wave dead (bosses count) → settle, then the next wave.
            if (enemies.Count == 0 && bossDown)
            {
                waveActive = false;
                worldState.TimerService.CreateTimer(WaveGraceSeconds, _ =>
                {
                    if (!ended) StartNextWave();
                });
            }
        }

        /// <summary>Arrival at the yard: close the yard objective and raise the
        /// first wave after the approach delay.</summary>
        private void StartSiege()
        {
            // Guards against a second call; Tick only calls this while siegeStarted is false.
            if (siegeStarted)
            {
                return;
            }
            siegeStarted = true;

            BroadcastStage(YardStage);
            CompleteObjective(YardObjective);
            addedTargets.Clear(); // the yard callout retires with the objective

            Logging.Write(LogLevel.Event, $"TW008: the yard is breached — the assault begins.");

            // The first wave arrives 30 seconds after the yard is reached; the callback checks
            // ended because the event may finish before it fires.
            worldState.TimerService.CreateTimer(FirstWaveDelaySeconds, _ =>
            {
                if (!ended) StartNextWave();
            });
        }

        private void StartNextWave()
        {
            if (ended)
            {
                return;
            }

            // Starting from -1 the first call spawns Waves[0]; the sixth call reaches 5, equal to
            // Waves.Length, and ends the event successfully.
            waveIndex++;
            if (waveIndex >= Waves.Length)
            {
                Succeed();
                return;
            }

            var wave = Waves[waveIndex];
            BroadcastStage(wave.Stage);
            BroadcastEbsForStage(wave.Stage);
            SpawnWave(wave.Keyword, boss: false, wave.Difficulty);
            // Mini-boss state is reset after the plain spawn and before SpawnMiniBoss, so a wave
            // without a boss, or a boss spawn that yields nothing, leaves the id at zero.
            currentMiniBoss = 0u;
            currentMiniBossObjective = 0;
            currentMiniBossStage = 0;
            if (wave.HasMiniBoss)
            {
                SpawnMiniBoss(wave);
            }
            // Set last so Tick does not judge the wave until all its actors are registered.
            waveActive = true;
            Logging.Write(LogLevel.Event, $"TW008: wave {waveIndex + 1} incoming (stage {wave.Stage}).");
        }

        private void SpawnMiniBoss(WaveDef wave)
        {
            // A boss wave off the wave's keyword; the first actor is the mini-boss,
            // the rest are its adds.
            var bossActors = EncounterWaveSpawner.Spawn(worldState, new QuestWave
            {
                Id = $"TW008 miniboss {waveIndex + 1}",
                EncounterTypeKeyword = wave.Keyword,
                BossWave = true,
                Difficulty = 1,
            }, WaveOrigin(), WorldStateService.Appalachia);

            var boss = bossActors.FirstOrDefault();
            // With no boss the id stays zero, so Tick treats the boss as already down and the boss
            // objective is never shown.
            if (boss is null)
            {
                Logging.Write(LogLevel.Error, $"TW008: mini-boss for wave {waveIndex + 1} spawned nothing.");
                return;
            }

            currentMiniBoss = boss.EntityId;
            currentMiniBossObjective = wave.MiniBossObjective;
            currentMiniBossStage = wave.MiniBossStage;
            boss.AI?.SetAlwaysActive(true);

            // Adds join the enemies set so the wave waits for them; the boss is left out and
            // tracked only by currentMiniBoss.
            foreach (var add in bossActors.Skip(1))
            {
                add.AI?.SetAlwaysActive(true);
                uint id = add.EntityId;
                enemies.Add(id);
                // Captures the entity id rather than the actor, so the handler removes the
                // matching id from the set.
                add.OnDeath += _ => enemies.Remove(id);
            }

            // Its objective goes up the instant it spawns.
            if (!currentObjective.Contains(wave.MiniBossObjective))
            {
                currentObjective.Add(wave.MiniBossObjective);
            }
            // Passes the boss's entity id so it also becomes a map target for every player.
            DisplayObjective(wave.MiniBossObjective, boss.EntityId);
        }

        private void OnMiniBossDown()
        {
            // Tick only calls this with a non-zero id.
            if (currentMiniBoss == 0u)
            {
                return;
            }

            // Broadcast and completion come from the wave's mini-boss values, for example stage
            // 610 and objective 600 for the fourth wave.
            BroadcastStage(currentMiniBossStage);
            CompleteObjective(currentMiniBossObjective);
            Logging.Write(LogLevel.Event, $"TW008: mini-boss down (stage {currentMiniBossStage}).");
            currentMiniBoss = 0u;
        }

        /// <summary>Every wave held: the success stage (800), then the event
        /// completes (stage 1000).</summary>
        private void Succeed()
        {
            // StartNextWave already returns when ended is set; this guards any other path.
            if (ended)
            {
                return;
            }

            // The success stage is broadcast as a stage, while stage-linked events are sent for
            // the completion stage, which EndEvent then delivers.
            BroadcastStage(SuccessStage);
            BroadcastEbsForStage(CompleteStage);
            Logging.Write(LogLevel.Event, $"TW008: the penitentiary holds — siege repelled.");

            EndEvent(CompleteStage);
        }

        /// <summary>
        /// Sets ended and IsRunning first, so no wave timer or Tick step acts on the event while it
        /// is being torn down.
        /// </summary>
        private void EndEvent(ushort finalStage)
        {
            if (ended)
            {
                return;
            }
            ended = true;
            IsRunning = false;

            // No encounter enemies outlive the event.
            foreach (uint id in enemies.ToArray())
            {
                if (worldState.ObjectManager[id] is Actor a)
                {
                    a.SetDead("TW008 ended", false, false, false, false);
                }
            }
            enemies.Clear();
            // The mini-boss is not in enemies, so it is killed separately if it still resolves to
            // an actor.
            if (currentMiniBoss != 0u && worldState.ObjectManager[currentMiniBoss] is Actor mb)
            {
                mb.SetDead("TW008 ended", false, false, false, false);
            }
            currentMiniBoss = 0u;

            // Broadcast the final stage to every player.
            getFlags |= QuestFlags.StartsGameEnabled | QuestFlags.CanRepeatOnCooldown;
            foreach (uint actorId in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(actorId, out var stp) && stp.ActiveActor is not null)
                {
                    // Sent with an empty alias list, unlike ordinary stage broadcasts, which carry
                    // the alias table.
                    worldState.QuestManager.InvokeQuest(stp.ActiveActor, instanceid, questIndex, finalStage,
                        getFlags, 0, 7u, 1u, 0u, false, true, 0, 0, 65535, new List<Alias>(), false, 0u, false,
                        new List<TextVarVal>());
                }
            }
            // Kept free of duplicates, matching how stages and objectives are recorded elsewhere.
            if (!completedStage.Contains(finalStage))
            {
                completedStage.Add(finalStage);
            }

            FinishEvent(true);
        }

        /// <summary>
        /// Kills only actors still in enemies; the null-conditional allows disposal on an instance
        /// whose worldState was never set.
        /// </summary>
        public override void Dispose()
        {
            foreach (uint id in enemies.ToArray())
            {
                if (worldState?.ObjectManager[id] is Actor a)
                {
                    a.SetDead("TW008 ended", false, false, false, false);
                }
            }
            enemies.Clear();
            base.Dispose();
        }

        private void SpawnWave(uint keyword, bool boss, int difficulty)
        {
            if (ended)
            {
                return;
            }

            // Each spawned actor is registered before the empty check, so a partial spawn is still
            // tracked.
            var actors = EncounterWaveSpawner.Spawn(worldState, new QuestWave
            {
                Id = $"TW008 wave {waveIndex + 1}",
                EncounterTypeKeyword = keyword,
                BossWave = boss,
                Difficulty = difficulty,
            }, WaveOrigin(), WorldStateService.Appalachia);

            foreach (var actor in actors)
            {
                // The id is captured into a local for the same reason as in SpawnMiniBoss.
                actor.AI?.SetAlwaysActive(true); // siege NPCs stay awake while players hold
                uint id = actor.EntityId;
                enemies.Add(id);
                actor.OnDeath += _ => enemies.Remove(id);
            }

            if (actors.Count == 0)
            {
                Logging.Write(LogLevel.Error, $"TW008: wave keyword 0x{keyword:X8} spawned nothing.");
            }
        }

        /// <summary>Where waves materialise: at the spawn point, ground-snapped
        /// when the world simulation is available.</summary>
        private Vector3 WaveOrigin()
        {
            // Falls back to the unsnapped spawnOrigin when WorldSim is null, or when SetHeight
            // yields null.
            return worldState.WorldSim?.SetHeight(spawnOrigin) ?? spawnOrigin;
        }

        private void SpawnWarden()
        {
            // Placed at yardCenter, as the yard marker is; a failed spawn is ignored.
            var warden = worldState.ObjectManager.CreateAndSpawnObject(
                worldState.PoolService.GetFreeID(PoolTypes.ENTITY), WardenBase, WardenBase, 1f,
                Vector3.Zero, yardCenter, 2480661u, 1,
                0u, 0u, false, false, 0u, false, 0u, 0u, false, 0u, 0u, false, false, 500f);
            if (warden is not null) warden.IsQuestItem = true;
        }

        // ---- banners / objectives ----
        private void BroadcastStage(ushort stage)
        {
            // Zero is skipped, matching the zero MiniBossStage of plain waves.
            if (stage == 0)
            {
                return;
            }
            if (!currentStage.Contains(stage))
            {
                currentStage.Add(stage);
            }

            // The same flags are ORed in before every broadcast, so repeating the operation does
            // not change getFlags.
            getFlags |= QuestFlags.StartsGameEnabled | QuestFlags.CanRepeatOnCooldown;
            foreach (uint actorId in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(actorId, out var stp) && stp.ActiveActor is not null)
                {
                    worldState.QuestManager.InvokeQuest(stp.ActiveActor, instanceid, questIndex, stage,
                        getFlags, 0, 6u, 1u, 0u, false, true, 0, 0, 65535, aliases, false, 0u, false,
                        new List<TextVarVal>());
                }
            }
        }

        /// <summary>
        /// With a target entity, one target is added and the whole accumulated target list is
        /// resent to each player before the objective event is sent.
        /// </summary>
        private void DisplayObjective(short objective, uint targetEntity = 0u)
        {
            if (targetEntity != 0u)
            {
                addedTargets.Add(BuildTarget(targetEntity, objective));
                foreach (uint playerActor in players.ToArray())
                {
                    if (worldState.ActorManager.TryGetPeer(playerActor, out var player) && player.ActiveActor is not null)
                    {
                        UpdateQuestTargetList(addedTargets, removedTargets, player.ActiveActor.Session);
                    }
                }
            }

            foreach (uint actorId in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(actorId, out var stp) && stp.ActiveActor is not null)
                {
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                        stp.ActiveActor, instanceid, questIndex, [4, 1], [objective, objective], [1, 1]);
                }
            }
        }

        private void CompleteObjective(short objective)
        {
            // Removing an objective that is not open does nothing; completion is still recorded
            // once and announced to players.
            currentObjective.Remove(objective);
            if (!completedObjective.Contains(objective))
            {
                completedObjective.Add(objective);
            }

            foreach (uint actorId in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(actorId, out var stp) && stp.ActiveActor is not null)
                {
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                        stp.ActiveActor, instanceid, questIndex, [3], [objective], [3]);
                }
            }
        }

        /// <summary>
        /// The quest instance id is narrowed to 16 bits in TargetInstanceID but kept whole in the
        /// quest key; one entity serves as the target, the local tracking target and the world
        /// tracking target.
        /// </summary>
        private LargeDataQuestTargetUpdate.Target BuildTarget(uint refEntity, short objective) => new()
        {
            TargetInstanceID = (ushort)instanceid,
            cFlags = 128,
            _Radius = 0,
            TargetRefsSize = 1,
            TargetRefs =
            [
                new()
                {
                    Target = refEntity,
                    LocalTrackingTarget = refEntity,
                    WorldTrackingTarget = refEntity,
                    FallbackCoords = Vector2.Zero,
                    QuestItem = true,
                    Flags = 16,
                },
            ],
            _QuestKey = new QuestKey
            {
                QuestIndex = questIndex,
                QuestInstanceID = instanceid,
                ObjectiveIndex = (ushort)objective,
            },
        };
    }
}
