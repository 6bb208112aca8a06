/*
 * Runs the Death Blossoms public event, in which players defend a set of flowers from waves of
 * creatures. Init reads script properties, stages, objectives and aliases from the quest record,
 * picks a location whose references cover the quest's location aliases, and spawns the root
 * marker. It then makes each flower reference destructible and publishes the event. Three seconds
 * later BeginDefence records the opening stages, sends objectives and map targets, and starts the
 * first wave, the timed later waves and an end timer. Tick lets nearby enemies damage flowers and
 * pushes health meters. Flower loss, enemy deaths and the end timer lead to CompleteEvent or
 * FailEvent, both guarded by the shared finished flag so only one outcome is applied.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.EventQuestsContainer
{
    /// <summary>
    /// Event quest whose settings come mostly from the quest record; the defaults in the fields
    /// below hold only until ReadQuestConfiguration and ResolveGrove overwrite them.
    /// </summary>
    public sealed class FF01_DeathBlossoms : EventQuestBase
    {
        /// <summary>
        /// Form ID of the quest record; Init copies it into questFormID, which is used for the ESM
        /// lookup and in every client message.
        /// </summary>
        private const uint QuestForm = 0x00036191;
        /// <summary>
        /// Applied in Init before ApplyDefaultEventQuestRadii; the entry radius is also sent to
        /// PublicEvent and to joining players as the root activity radius.
        /// </summary>
        private const float DefaultEntryRadius = 5000f;
        private const float DefaultExitRadius = 7000f;
        /// <summary>
        /// Used when a flower's destructible info has no health or a non-positive one, so
        /// FlowerMeter never divides by zero.
        /// </summary>
        private const float FlowerFallbackHealth = 100f;
        /// <summary>
        /// Tick compares squared distances, so this is checked as 350 × 350 = 122500 squared units.
        /// </summary>
        private const float AttackRadius = 350f;
        /// <summary>
        /// Scaled by the tick's deltaTime; three enemies in range of a 100-health flower remove 4.5
        /// health per second, so it breaks in about 22 seconds.
        /// </summary>
        private const float DamagePerEnemyPerSecond = 1.5f;

        /// <summary>
        /// Per-flower state built in BuildGroveObjects; Alive is cleared once in FlowerDestroyed
        /// and never set back.
        /// </summary>
        private sealed class Flower
        {
            public uint AliasId { get; init; }
            public short Objective { get; init; }
            public uint Reference { get; init; }
            public TesObject? Object { get; init; }
            public System.Numerics.Vector3 Position { get; init; }
            public float MaxHealth { get; init; }
            public bool Alive { get; set; } = true;
            /// <summary>
            /// Starts at -1, outside the 0–255 meter range, so the first UpdateFlowerMeters pass
            /// always sends a value.
            /// </summary>
            public int LastMeter { get; set; } = -1;
        }

        private readonly List<Flower> flowers = new();
        private readonly List<QuestWave> waves = new();
        /// <summary>
        /// Alias bindings shared by every InvokeQuest call; ParticipantAliases copies it and
        /// appends the player alias for each actor.
        /// </summary>
        private readonly List<Alias> aliases = new();
        /// <summary>
        /// Map targets built in BeginDefence and sent again to players who join later.
        /// </summary>
        private readonly List<LargeDataQuestTargetUpdate.Target> targets = new();
        private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new();
        /// <summary>
        /// Entity ids of spawned creatures still counted as alive; EnemyDied removes them, and an
        /// empty set after the final wave completes the event.
        /// </summary>
        private readonly HashSet<uint> enemies = new();
        /// <summary>
        /// Stage recorded when the wave with the same index starts; it can hold fewer entries than
        /// waves.
        /// </summary>
        private readonly List<ushort> waveStages = new();

        private uint selectedLocation;
        /// <summary>
        /// uint.MaxValue marks an alias not found by name; AddResolvedAlias and ParticipantAliases
        /// skip it.
        /// </summary>
        private uint playerAlias = uint.MaxValue;
        private uint locationAlias = uint.MaxValue;
        private uint rootAlias = uint.MaxValue;
        private uint triggerAlias = uint.MaxValue;
        private uint triggerReference;
        private uint spawnAlias = uint.MaxValue;
        private uint spawnReference;
        private System.Numerics.Vector3 spawnPosition;
        private uint introMessage;
        private uint destroyedMessage;
        private uint ebsTopic;
        private uint fruitForm;
        private int totalPlants = 5;
        /// <summary>
        /// Gap between wave starts and total defence time, both in seconds.
        /// </summary>
        private double breakSeconds = 90;
        private double durationSeconds = 360;
        private ushort activeStage;
        private ushort timerDisplayStage;
        private ushort successStage;
        private ushort failureStage;
        private ushort emptyCollectionsStage;
        private ushort timerEndStage;
        private ushort stopTimerStage;
        private ushort stopStage;
        private short timerObjective;
        private short defendObjective;
        /// <summary>
        /// Set once in BeginDefence; Tick, ActorJoinQuest and RemainingTimeMs behave differently
        /// before and after it.
        /// </summary>
        private bool defenceStarted;
        private bool finalWaveStarted;
        /// <summary>
        /// Ends the event for good: every timer callback, Tick and both outcome paths check it
        /// first.
        /// </summary>
        private bool finished;
        private float meterAccumulator;
        /// <summary>
        /// worldState.Timestamp when the defence began; RemainingTimeMs subtracts it from the
        /// current timestamp.
        /// </summary>
        private uint defenceStartedAt;

        /// <summary>
        /// Each failed step returns before the event is published, which leaves IsRunning false so
        /// the delayed BeginDefence never runs.
        /// </summary>
        public override void Init()
        {
            if (worldState == null)
                worldState = ServiceHost.GetService<WorldStateService>(true, false);

            // The quest index and form are set first, so base.Init and the ESM lookup below both
            // see them.
            questIndex = (FormIDRemapper.FormIndexLists.Quests)115;
            questFormID = QuestForm;
            base.Init();
            // A record found in the ESM replaces getQuest; otherwise the value left by base.Init
            // stays.
            getQuest = worldState.ESM?.GetRawTyped<QUST>(questFormID, "QUST") ?? getQuest;

            if (getQuest == null)
            {
                Logging.Write(LogLevel.General, "FF01_DeathBlossoms: QUST 0x{0:X8} is unavailable.", questFormID);
                return;
            }

            // Must run before ResolveGrove, because it fills the alias ids (location, root,
            // trigger, spawn) that ResolveGrove matches against location references.
            ReadQuestConfiguration();

            // ResolveGrove fills qpRoot, triggerReference and spawnReference, which the root
            // marker, grove setup and targets below depend on.
            if (!ResolveGrove())
            {
                Logging.Write(LogLevel.General, "FF01_DeathBlossoms: no location contains the complete authored Death Blossoms alias set.");
                return;
            }

            var rootMarker = SpawnQuestRootMarker();
            if (rootMarker == null)
            {
                Logging.Write(LogLevel.General, "FF01_DeathBlossoms: grove root 0x{0:X8} could not be spawned.", qpRoot);
                return;
            }

            EntryRadius = DefaultEntryRadius;
            ExitRadius = DefaultExitRadius;
            ApplyDefaultEventQuestRadii();
            // Needs selectedLocation from ResolveGrove to resolve the flower aliases.
            BuildGroveObjects();
            if (flowers.Count == 0 || spawnReference == 0)
            {
                Logging.Write(LogLevel.General, "FF01_DeathBlossoms: selected location 0x{0:X8} did not resolve flowers or a spawn area.", selectedLocation);
                // Hides any flower references BuildGroveObjects enabled before the check failed.
                DisableFlowers();
                return;
            }

            // The event opens with only startStage; later stages are added through RecordStage.
            worldState.EventQuestManager.PublicEvent(questFormID, questIndex, rootMarker.EntityId, true, startStage,
                new List<ushort> { startStage }, false, false, new List<NetworkQuestComponent.Widget>(), (uint)EntryRadius, true);
            // The instance id is read back from the manager after PublicEvent, and every later
            // quest message carries it.
            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
            worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);
            currentStage.Add(startStage);
            IsRunning = true;

            // Gives players a short gap before stages, waves and the end timer start.
            worldState.TimerService.CreateTimer(3, _ => BeginDefence());
            Logging.Write(LogLevel.Verbose, "FF01_DeathBlossoms: selected grove 0x{0:X8}, root 0x{1:X8}, {2} flowers, {3} waves.", selectedLocation, qpRoot, flowers.Count, waves.Count);
        }

        /// <summary>
        /// Sends the quest setup to a player the first time they join, and brings late joiners up
        /// to the current objectives and targets.
        /// </summary>
        public override void ActorJoinQuest(AccountSession session)
        {
            // Read before base.ActorJoinQuest runs, so a player already in joinedPlayers is not
            // sent the setup again.
            var wasParticipant = session?.ActiveActor is { } existing && joinedPlayers.Contains(existing.EntityId);
            base.ActorJoinQuest(session);

            var actor = session?.ActiveActor;
            if (actor == null || wasParticipant || finished)
                return;

            getFlags |= QuestFlags.StartsEnabled | QuestFlags.AddToObjectiveManager;
            var participantAliases = ParticipantAliases(actor);
            var stage = currentStage.LastOrDefault();
            // Two InvokeQuest calls that differ only in one numeric argument, both using the most
            // recently recorded stage.
            worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex, stage, getFlags, 0, 8, 1, 0, false, true, 0, 0, 65535,
                participantAliases, false, 0, false, null, null, null, null, null, 0);
            worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex, stage, getFlags, 0, 4, 1, 0, false, true, 0, 0, 65535,
                participantAliases, false, 0, false, null, null, null, null, null, 0);
            // A late joiner gets the live objectives, the remaining timer time and the flower
            // meters.
            if (defenceStarted)
                ReplayObjectives(actor);
            if (targets.Count > 0)
                UpdateQuestTargetList(targets, removedTargets, session);

            // Points the client's closest-root data at this event's root marker and marks the
            // player as inside its bounds.
            actor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
            {
                item.ClosestQPRootID = qpRoot;
                item.ClosestQPRootQuestID = questFormID;
                item.ClosestQPRootQuestInstanceID = instanceid;
                item.ClosestQPServerTimeMS = worldState.Timestamp;
                item.ClosestQPRootActivityRadius = (uint)EntryRadius;
                item.IsInClosestQPBounds = true;
                item.IsQPOutOfBounds = false;
            });

            PlayEbs(actor);
            ShowMessage(actor, introMessage);
            ebsPlayers.Remove(actor.EntityId);
        }

        /// <summary>
        /// Does nothing until the defence starts or after the event ends. Flowers are checked for
        /// outside damage first, then for damage from nearby enemies.
        /// </summary>
        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);
            if (!defenceStarted || finished)
                return;

            // Copies the living flowers at the start of the tick; flowers destroyed in this loop
            // are not visited again.
            foreach (var flower in flowers.Where(value => value.Alive).ToList())
            {
                var meter = flower.Object?.GetComponent<DestructibleObjectSnapshotComponent>();
                // Flowers without a destructible component cannot be damaged or destroyed here.
                if (meter == null) continue;

                // Catches destruction caused elsewhere, such as by players, from the component
                // state.
                if (meter.RefrDestroyed || meter.Health <= 0)
                {
                    FlowerDestroyed(flower);
                    continue;
                }

                // Copied because FlowerDestroyed can lead to FailEvent and DespawnEnemies, which
                // clear this set during the loop.
                foreach (var enemyId in enemies.ToArray())
                {
                    if (worldState.ObjectManager[enemyId] is not Actor enemy ||
                        enemy.IsDead || enemy.Deleted ||
                        System.Numerics.Vector3.DistanceSquared(enemy.Position, flower.Position) > AttackRadius * AttackRadius)
                    {
                        continue;
                    }

                    // Each enemy in range deals its share for this tick. A true result is treated
                    // as destruction, and the break stops further hits on the dead flower.
                    if (worldState.ObjectManager.DamageDestructible(
                        enemyId, flower.Object, DamagePerEnemyPerSecond * deltaTime, false))
                    {
                        FlowerDestroyed(flower);
                        break;
                    }
                }
            }

            // Throttles meter broadcasts to at most one every half second; the accumulator resets
            // to zero rather than carrying the excess.
            meterAccumulator += deltaTime;
            if (meterAccumulator >= 0.5f)
            {
                meterAccumulator = 0;
                UpdateFlowerMeters();
            }
        }

        public override void EmergencyBroadcastSystem() => ebsPlayers.Clear();
        /// <summary>
        /// Sets finished before cleanup, so pending wave and end timers do nothing once they fire.
        /// </summary>
        public override void Dispose()
        {
            finished = true;
            DisableFlowers();
            DespawnEnemies();
            base.Dispose();
        }

        /// <summary>
        /// The guard covers a second call and an Init that failed before IsRunning was set.
        /// </summary>
        private void BeginDefence()
        {
            if (defenceStarted || finished || !IsRunning)
                return;

            defenceStarted = true;
            defenceStartedAt = worldState.Timestamp;

            // Stages are recorded in order: setup, active, then the optional timer display stage;
            // RecordStage ignores zero and repeats.
            RecordStage(SetupStage());
            RecordStage(activeStage);
            if (timerDisplayStage != 0) RecordStage(timerDisplayStage);
            // Rebuilds the live objectives as timer, defend, then each flower; AddCurrentObjective
            // drops zeros and duplicates.
            currentObjective.Clear();
            AddCurrentObjective(timerObjective);
            AddCurrentObjective(defendObjective);
            foreach (var flower in flowers)
                AddCurrentObjective(flower.Objective);

            // The timer objective targets the trigger, the defend objective targets all flowers,
            // and each flower objective targets only its own flower.
            targets.Clear();
            if (timerObjective != 0 && triggerReference != 0)
                targets.Add(BuildTarget(timerObjective, new[] { triggerReference }));
            if (defendObjective != 0)
                targets.Add(BuildTarget(defendObjective, flowers.Select(value => value.Reference)));
            foreach (var flower in flowers)
            {
                if (flower.Objective != 0)
                    targets.Add(BuildTarget(flower.Objective, new[] { flower.Reference }));
            }

            foreach (var peerId in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(peerId, out var peer) && peer?.ActiveActor is { } actor)
                {
                    ReplayObjectives(actor);
                    UpdateQuestTargetList(targets, removedTargets, peer);
                }
            }

            // Wave 0 starts at once and wave i after breakSeconds × i; with 90 seconds and four
            // waves they start at 0, 90, 180 and 270 seconds.
            for (var waveIndex = 0; waveIndex < waves.Count; waveIndex++)
            {
                // A for loop shares one variable across iterations, so each timer closure captures
                // this copy; capturing waveIndex would start the last index every time.
                var index = waveIndex;
                if (index == 0) StartWave(index);
                else worldState.TimerService.CreateTimer(breakSeconds * index, _ =>
                {
                    if (!finished) StartWave(index);
                });
            }

            // When time runs out, any living flower means success. If none are alive, FailEvent
            // normally already ran from FlowerDestroyed, and the finished check stops it running
            // twice.
            worldState.TimerService.CreateTimer(durationSeconds, _ =>
            {
                if (finished) return;
                if (flowers.Any(value => value.Alive)) CompleteEvent();
                else FailEvent();
            });
            Logging.Write(LogLevel.Verbose, "FF01_DeathBlossoms: defence started for {0}s; wave cadence {1}s.", durationSeconds, breakSeconds);
        }

        /// <summary>
        /// Spawns one wave at the spawn area, registers each creature and sends it at the nearest
        /// living flower.
        /// </summary>
        private void StartWave(int index)
        {
            if (finished || index < 0 || index >= waves.Count) return;
            if (index < waveStages.Count) RecordStage(waveStages[index]);

            var wave = waves[index];
            var world = WorldStateService.Appalachia;
            // Adjusts the spawn point's height through WorldSim and falls back to the raw marker
            // position when WorldSim is null.
            var spawn = worldState.WorldSim?.SetHeight(spawnPosition, world) ?? spawnPosition;
            var spawned = EncounterWaveSpawner.Spawn(
                worldState, wave, spawn, world, null,
                true, 0);
            foreach (var enemy in spawned)
            {
                enemy.AI?.SetAlwaysActive(true);
                enemies.Add(enemy.EntityId);
                // The entity id is copied into a local so the death handler removes the right id
                // after the actor object changes.
                var entity = enemy.EntityId;
                enemy.OnDeath += _ => EnemyDied(entity);
                SendToFlower(enemy);
            }
            // Waves start in index order, so this becomes true only when the last wave starts.
            finalWaveStarted = index == waves.Count - 1;
            // An empty wave is logged at the General level so it shows up in normal logs.
            Logging.Write(spawned.Count > 0 ? LogLevel.Verbose : LogLevel.General,
                "FF01_DeathBlossoms: wave {0}/{1} '{2}' spawned {3} creature(s).", index + 1, waves.Count, wave.Id, spawned.Count);
        }

        /// <summary>
        /// Lets the event end early: after the final wave has started, the last creature dying
        /// while any flower is alive completes it.
        /// </summary>
        private void EnemyDied(uint entity)
        {
            enemies.Remove(entity);
            if (!finished && finalWaveStarted && enemies.Count == 0 && flowers.Any(value => value.Alive))
                CompleteEvent();
        }

        /// <summary>
        /// Picks the living flower with the smallest squared distance; OrderBy is stable, so ties
        /// go to the earlier flower in the list.
        /// </summary>
        private void SendToFlower(Actor enemy)
        {
            var target = flowers.Where(value => value.Alive)
                .OrderBy(value => System.Numerics.Vector3.DistanceSquared(enemy.Position, value.Position))
                .FirstOrDefault();
            if (target != null)
            {
                // Moves to the live object's entity id when present, else to the reference.
                // Exceptions from the AI call are ignored so one creature cannot stop a spawn or
                // retarget loop.
                try { enemy.AI?.SetMoveToTarget(target.Object?.EntityId ?? target.Reference); }
                catch { }
            }
        }

        /// <summary>
        /// The Alive check makes repeat calls from Tick harmless. Losing a flower fails its
        /// objective, tells every player, sends all living enemies to the nearest remaining flower,
        /// and fails the event when none remain.
        /// </summary>
        private void FlowerDestroyed(Flower flower)
        {
            if (!flower.Alive) return;
            flower.Alive = false;
            FailObjective(flower.Objective);
            foreach (var peerId in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(peerId, out var peer) && peer?.ActiveActor is { } actor)
                    ShowMessage(actor, destroyedMessage);
            }

            foreach (var enemyId in enemies.ToArray())
            {
                if (worldState.ObjectManager[enemyId] is Actor enemy && !enemy.IsDead)
                    SendToFlower(enemy);
            }
            Logging.Write(LogLevel.Verbose,
                "FF01_DeathBlossoms: flower alias 0x{0:X} destroyed; {1}/{2} remain.",
                flower.AliasId, flowers.Count(value => value.Alive), flowers.Count);
            if (flowers.All(value => !value.Alive)) FailEvent();
        }

        /// <summary>
        /// Sets finished first, so timers and EnemyDied calls that arrive later return at once.
        /// </summary>
        private void CompleteEvent()
        {
            if (finished) return;
            finished = true;
            CompleteObjective(timerObjective);
            CompleteObjective(defendObjective);
            // Only living flowers' objectives complete; destroyed ones were already failed in
            // FlowerDestroyed.
            foreach (var flower in flowers.Where(value => value.Alive))
                CompleteObjective(flower.Objective);

            RecordStage(successStage);
            // Success rewards include fruit, one per living flower.
            GrantRewards(successStage, true);
            FinishEvent(true);
            Logging.Write(LogLevel.Verbose, "FF01_DeathBlossoms: completed with {0}/{1} Corpse Flowers alive.", flowers.Count(value => value.Alive), flowers.Count);
        }

        private void FailEvent()
        {
            if (finished) return;
            finished = true;
            // Iterates a copy because FailObjective removes each objective from currentObjective.
            foreach (var objective in currentObjective.ToArray())
                FailObjective(objective);

            RecordStage(failureStage);
            // Failure still grants any XP or currency listed on the failure stage's log, but no
            // fruit.
            GrantRewards(failureStage, false);
            FinishEvent(false);
            Logging.Write(LogLevel.Verbose, "FF01_DeathBlossoms: failed; all Corpse Flowers were destroyed.");
        }

        /// <summary>
        /// Records whichever cleanup stages ReadQuestConfiguration found, removes creatures and
        /// flowers, and flags the quest for cleanup and disposal.
        /// </summary>
        private void FinishEvent(bool success)
        {
            if (emptyCollectionsStage != 0) RecordStage(emptyCollectionsStage);
            if (timerEndStage != 0) RecordStage(timerEndStage);
            if (stopTimerStage != 0) RecordStage(stopTimerStage);
            if (stopStage != 0) RecordStage(stopStage);
            DespawnEnemies();
            DisableFlowers();
            IsRunning = false;
            ReadyForCleanUp = true;
            CanDispose = true;
        }

        /// <summary>
        /// Sends one actor the state of every live objective, then every completed one. Timer
        /// objectives carry the remaining milliseconds, flower objectives their health meter, and
        /// others byte.MaxValue.
        /// </summary>
        private void ReplayObjectives(Actor actor)
        {
            var remaining = RemainingTimeMs();
            foreach (var objective in currentObjective)
            {
                var isTimer = objective == timerObjective;
                var flower = FlowerForObjective(objective);
                var value = flower == null ? byte.MaxValue : FlowerMeter(flower);
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    actor, instanceid, questIndex,
                    new List<short> { 4, 1 }, new List<short> { objective, objective },
                    new List<short> { 1, 1 }, 0, isTimer, isTimer ? remaining : 0U,
                    null, value, false, true);
            }
            // Uses the same message CompleteObjective broadcasts, so a late joiner sees finished
            // objectives the same way.
            foreach (var objective in completedObjective)
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    actor, instanceid, questIndex, new List<short> { 3 }, new List<short> { objective }, new List<short> { 3 }, 0, false, 0, null, byte.MaxValue, false, true);
        }

        /// <summary>
        /// Only living flowers with an objective are sent, and only when their meter byte has
        /// changed since the last send.
        /// </summary>
        private void UpdateFlowerMeters()
        {
            foreach (var flower in flowers.Where(value => value.Alive && value.Objective != 0))
            {
                var value = FlowerMeter(flower);
                if (value == flower.LastMeter) continue;
                flower.LastMeter = value;
                foreach (var peerId in players.ToArray())
                {
                    if (worldState.ActorManager.TryGetPeer(peerId, out var peer) && peer?.ActiveActor is { } actor)
                    {
                        worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                            actor, instanceid, questIndex,
                            new List<short> { 4, 1 }, new List<short> { flower.Objective, flower.Objective },
                            new List<short> { 1, 1 }, 0, false, 0, null, value, false, true);
                    }
                }
            }
        }

        /// <summary>
        /// A flower at 37.5 of 150 health gives a ratio of 0.25, and 0.25 × 255 = 63.75, which
        /// rounds to 64. A missing component counts as full health, which gives 255.
        /// </summary>
        private byte FlowerMeter(Flower flower)
        {
            var health = flower.Object?.GetComponent<DestructibleObjectSnapshotComponent>()?.Health ?? flower.MaxHealth;
            var ratio = Math.Clamp(health / flower.MaxHealth, 0f, 1f);
            return (byte)Math.Clamp(MathF.Round(ratio * 255), 0f, 255f);
        }

        /// <summary>
        /// Ignores zero and objectives already completed, then moves the objective from current to
        /// completed and tells every player.
        /// </summary>
        private void CompleteObjective(short objective)
        {
            if (objective == 0 || completedObjective.Contains(objective)) return;
            currentObjective.Remove(objective);
            completedObjective.Add(objective);
            foreach (var peerId in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(peerId, out var peer) && peer?.ActiveActor is { } actor)
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                        actor, instanceid, questIndex, new List<short> { 3 }, new List<short> { objective }, new List<short> { 3 }, 0, false, 0, null, byte.MaxValue, false, true);
            }
        }

        /// <summary>
        /// Unlike CompleteObjective, this has no repeat guard and does not add to
        /// completedObjective; callers keep it to one call per objective through Alive and the
        /// finished flag.
        /// </summary>
        private void FailObjective(short objective)
        {
            if (objective == 0) return;
            currentObjective.Remove(objective);
            foreach (var peerId in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(peerId, out var peer) && peer?.ActiveActor is { } actor)
                    worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                        actor, instanceid, questIndex, new List<short> { 3 }, new List<short> { objective }, new List<short> { 4 }, 0, false, 0, null, 0, false, true);
            }
        }

        /// <summary>
        /// Zero and stages already in completedStage are ignored, so every stage is recorded and
        /// broadcast at most once per event.
        /// </summary>
        private void RecordStage(ushort stage)
        {
            if (stage == 0 || completedStage.Contains(stage)) return;
            currentStage.Add(stage);
            completedStage.Add(stage);
            foreach (var peerId in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(peerId, out var peer) && peer?.ActiveActor is { } actor)
                {
                    worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex, stage, getFlags, 0, 7, 1, 0, false, true, 0, 0, 65535,
                        ParticipantAliases(actor), false, 0, false, null, null, null, null, null, 0);
                }
            }
        }

        /// <summary>
        /// Reads the first log entry of the given stage; XP may come from a global or a literal,
        /// currency only from a global.
        /// </summary>
        private void GrantRewards(ushort stage, bool rewardFruit)
        {
            var log = getQuest.Stages.FirstOrDefault(value => value.StageIndex == stage)?.LogEntries.FirstOrDefault();
            // Clamped to 0–30000 after rounding; see ResolveAmount.
            var xp = ResolveAmount(log?.XpAmountGlobal, log?.XpAmount, 30000);
            var currency = log?.RewardCurrency ?? 0;
            var currencyAmount = ResolveAmount(log?.CurrencyAmountGlobal, null, 16383);
            // Three living flowers with totalPlants 5 give 3 fruit; the clamp keeps the count
            // within the configured plant total.
            var fruits = rewardFruit
                ? Math.Clamp(flowers.Count(value => value.Alive), 0, totalPlants)
                : 0;

            foreach (var peerId in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeer(peerId, out var peer) || peer?.ActiveActor is not { } actor)
                    continue;

                var rewards = new List<RewardItem>();
                if (fruitForm != 0 && fruits > 0)
                {
                    // A popup entry is added only when the inventory returns a non-zero handle.
                    var handle = actor.Inventory.AddItem(fruitForm, false, -2, true, false,
                        ItemTransferReason.QuestReward, count: fruits);
                    if (handle != 0)
                        rewards.Add(new RewardItem { itemHandle = handle, itemID = fruitForm, LeveledListFormID = fruitForm, numOfRewardedItems = (uint)fruits });
                }
                if (xp > 0)
                    worldState.Progression.ApplyXP(peer, (int)xp, XPSource.Quest);

                var currencies = new List<CurrencyItem>();
                if (currency != 0 && currencyAmount > 0)
                {
                    // This currency id goes through ModifyCaps after making sure the actor has an
                    // entry for it; any other id goes straight to AddCurrency.
                    if (currency == 15)
                    {
                        if (!worldState.Inventories.GetCurrencies(actor.EntityId, true).ContainsKey(currency))
                            worldState.Inventories.AddCurrency(actor.EntityId, currency, 0);
                        actor.Inventory.ModifyCaps(peer, (int)currencyAmount);
                    }
                    else
                        worldState.Inventories.AddCurrency(actor.EntityId, currency, currencyAmount);
                    currencies.Add(new CurrencyItem { currencyID = currency, currencyAmount = currencyAmount });
                }

                // Players who received nothing get no popup.
                if (rewards.Count == 0 && currencies.Count == 0 && xp == 0) continue;
                worldState.QuestManager.DeliverRewardPopup(actor, () =>
                    worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex, stage, getFlags, 0, 11, 0, 0, false, false, 0, 0, 65535,
                        ParticipantAliases(actor), false, 0, false, null, rewards, currencies, null, null, xp));
            }
        }

        /// <summary>
        /// A zero message means the quest record had no such property, so nothing is shown.
        /// </summary>
        private void ShowMessage(Actor actor, uint message)
        {
            if (actor?.Session == null || message == 0) return;
            worldState.QueueService.Queue(actor.Session, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item =>
            {
                item.QuestFormID = questFormID;
                item.QuestInstanceID = instanceid;
                item.MessageFormID = message;
                item.TextTags = new(); item.TextTagCount = 0;
                item.MessageBoxButtons = new(); item.MessageBoxCount = 0;
                item.ReplacementFormCount = 0;
                item.SubstituteArgs = new(); item.ReplacementFormIDArgs = new(); item.SubstituteCount = 0;
            }));
        }

        /// <summary>
        /// Plays a random line from the broadcast topic between the intro and outro jingles; it
        /// does nothing without a session, topic or lines.
        /// </summary>
        private void PlayEbs(Actor actor)
        {
            if (actor?.Session == null || ebsTopic == 0) return;
            var topics = worldState.DataService.GetDialogueData(ebsTopic)?.InfoId;
            if (topics == null || topics.Count == 0) return;
            var line = topics[Server76.Common.MersenneRandom.Random(0, topics.Count)];
            worldState.DialogueManager.PlayDialog(EbsIntroJingle, actor.EntityId, actor, uint.MaxValue, 0, null);
            worldState.DialogueManager.PlayDialog(line, actor.EntityId, actor, uint.MaxValue, 0, null);
            worldState.DialogueManager.PlayDialog(EbsOutroJingle, actor.EntityId, actor, uint.MaxValue, 0, null);
        }

        /// <summary>
        /// Resolves the alias bindings sent to clients and turns each flower alias into a tracked
        /// destructible object with full health.
        /// </summary>
        private void BuildGroveObjects()
        {
            aliases.Clear();
            aliases.Add(new Alias { AliasId = locationAlias, EntityId = selectedLocation, FormID = selectedLocation });
            AddResolvedAlias(rootAlias, qpRoot);
            AddResolvedAlias(triggerAlias, triggerReference);
            AddResolvedAlias(spawnAlias, spawnReference);

            foreach (var binding in FlowerBindings())
            {
                var reference = ReferenceForAlias(binding.Alias);
                if (reference == 0) continue;
                // The reference is enabled before the object lookup; a flower whose object is
                // still not found is skipped and gets no alias.
                worldState.CellManager.SetWorldReferenceEnabled(reference, true);
                if (worldState.ObjectManager[reference] is not { } obj) continue;
                // Uses the form's destructible health, or the fallback when it is missing or not
                // positive.
                var maxHealth = worldState.DataService.GetDestructibleInfo(obj.ReferenceFormID)?.Health ?? FlowerFallbackHealth;
                if (maxHealth <= 0) maxHealth = FlowerFallbackHealth;
                obj.IsQuestItem = true;
                obj.IsDestructible = true;
                obj.EnableComponent<DestructibleObjectSnapshotComponent>();
                // Clears the object's destruction stage and resets the component to undamaged, so
                // a reused reference starts fresh.
                obj.DestructibleStage = -1;
                obj.UpdateComponent<DestructibleObjectSnapshotComponent>(item =>
                {
                    item.Reference = obj.ReferenceFormID;
                    item.Health = maxHealth;
                    item.RefrDestroyed = false;
                    item.IgnoreDamage = false;
                });
                flowers.Add(new Flower
                {
                    AliasId = binding.Alias,
                    Objective = binding.Objective,
                    Reference = reference,
                    Object = obj,
                    Position = obj.Position,
                    MaxHealth = maxHealth
                });
                AddResolvedAlias(binding.Alias, reference);
            }

            // The spawn position comes from the marker's record, then from the live object, and
            // falls back to the zero vector when neither is found.
            if (worldState.DataService.Get<REFR>(spawnReference) is { } marker)
                spawnPosition = Server76.Common.TypeHelpers.ToVector3(marker.Position);
            else spawnPosition = worldState.ObjectManager[spawnReference]?.Position ?? default;
        }

        /// <summary>
        /// Chooses the event location and sets qpRoot, triggerReference and spawnReference from it;
        /// returns false when no location fits or the root or spawn reference is missing.
        /// </summary>
        private bool ResolveGrove()
        {
            // Keeps only reference aliases tied to the location alias that carry a non-zero
            // location reference type.
            var locationAliases = getQuest.RefAliases.Where(value => value.AliasReference == (int)locationAlias && value.AliasLocationRefType.HasValue && value.AliasLocationRefType.Value != 0).ToList();
            var requiredTypes = locationAliases.Select(value => value.AliasLocationRefType!.Value).ToHashSet();
            if (requiredTypes.Count == 0) return false;

            var candidates = new List<(LCTN Location, Dictionary<uint, uint> References)>();
            foreach (var formId in worldState.ESM.GetRawFormIdsByType("LCTN"))
            {
                if (worldState.ESM.GetRawTyped<LCTN>(formId, "LCTN") is not { } location) continue;
                var references = LocationReferences(location);
                // A location qualifies only if it has a marker for every required type.
                if (requiredTypes.All(references.ContainsKey))
                    candidates.Add((location, references));
            }
            if (candidates.Count == 0) return false;

            var triggerPosition = PositionOf(TriggerRefId);
            // Locations holding TriggerRefId sort first, then those whose root lies closest to the
            // trigger (or, with no trigger position, to the nearest player), and finally lowest
            // form ID so the choice is stable.
            var selected = candidates
                .OrderBy(value => value.References.Values.Contains(TriggerRefId) ? 0 : 1)
                .ThenBy(value => triggerPosition.HasValue ? DistanceToRoot(value.References, triggerPosition.Value) : DistanceToNearestPlayer(value.References))
                .ThenBy(value => value.Location.FormID)
                .First();
            selectedLocation = selected.Location.FormID;
            foreach (var alias in locationAliases)
            {
                if (!selected.References.TryGetValue(alias.AliasLocationRefType!.Value, out var reference))
                    continue;
                if (alias.Id == rootAlias) qpRoot = reference;
                if (alias.Id == triggerAlias) triggerReference = reference;
                if (alias.Id == spawnAlias) spawnReference = reference;
            }

            // A missing trigger is allowed; root and spawn are required.
            return qpRoot != 0 && spawnReference != 0;
        }

        /// <summary>
        /// Maps each location reference type to a marker across the location's three static
        /// reference lists. The first marker for a type wins, and null lists count as empty.
        /// </summary>
        private Dictionary<uint, uint> LocationReferences(LCTN location)
        {
            var references = new Dictionary<uint, uint>();
            foreach (var lists in new[] { location.Locationcellstaticreferences, location.Actorcellstaticreferences, location.Referencecellstaticreferences })
            {
                foreach (var item in lists ?? new())
                {
                    if (item.Locationreferencetype != 0 && item.Marker != 0)
                        references.TryAdd(item.Locationreferencetype, item.Marker);
                }
            }
            return references;
        }

        /// <summary>
        /// A forced reference on the alias wins. Otherwise the alias's location type is looked up
        /// in the selected location, and 0 means unresolved.
        /// </summary>
        private uint ReferenceForAlias(uint aliasId)
        {
            var alias = getQuest.RefAliases.FirstOrDefault(value => value.Id == aliasId);
            if (alias?.ForcedReference is > 0 and var forced) return forced;
            if (alias?.AliasLocationRefType is not { } type || selectedLocation == 0) return 0;
            return worldState.ESM.GetRawTyped<LCTN>(selectedLocation, "LCTN") is { } location && LocationReferences(location).TryGetValue(type, out var reference)
                ? reference : 0;
        }

        /// <summary>
        /// Fills every configuration field from the quest record. Missing data falls back to zero,
        /// uint.MaxValue or the defaults noted below.
        /// </summary>
        private void ReadQuestConfiguration()
        {
            playerAlias = AliasNamed("players");
            triggerAlias = AliasNamed("TRIGGER");
            spawnAlias = AliasNamed("SpawnArea");
            rootAlias = AliasNamed("Event_Root");
            // The location alias is the one the root alias points to; without one it is the first
            // location alias, or uint.MaxValue when there are none.
            locationAlias = getQuest.RefAliases.FirstOrDefault(value => value.Id == rootAlias)?.AliasReference is { } reference
                ? (uint)reference
                : getQuest.LocAliases.FirstOrDefault()?.Id ?? uint.MaxValue;

            var timer = Script("DefaultQuestSetStageOnTimerScript");
            // A missing TimerDuration keeps 360 seconds; the Math.Max keeps any configured value
            // at least one second.
            durationSeconds = Math.Max(1, FloatProperty(timer, "TimerDuration", 360));
            // A missing property becomes stage 0, which SetupStage and RecordStage treat as no
            // stage.
            activeStage = (ushort)Math.Max(0, IntProperty(timer, "StageToStartTimer"));
            timerEndStage = (ushort)Math.Max(0, IntProperty(timer, "StageToSetOnTimerEnd"));

            var script = Script("FF01_DeathBlossoms_QuestScript");
            // At least 1, so the fruit clamp in GrantRewards always has a valid range.
            totalPlants = Math.Max(1, IntProperty(script, "TotalPlants"));
            fruitForm = ObjectProperty(script, "CorpseFlowerStamenFruit");
            destroyedMessage = ObjectProperty(script, "FF01_DeathBlossoms_FlowerDestroyedMessage");
            var breakForm = ObjectProperty(script, "FF01_DeathBlossoms_BreakTimer");
            // The break length comes from the global named by the script property, defaulting to
            // 90 and never below one second.
            breakSeconds = Math.Max(1, worldState.DataService.Get<GLOB>(breakForm)?.Fltv ?? 90);
            // Takes the first local script whose start-message property is non-zero.
            introMessage = getQuest.Virtualmachineadapter.Scripts.Where(value => value.Source == ScriptSource.Local)
                .Select(value => ObjectProperty(value, "FF_Small01_StartMessage")).FirstOrDefault(value => value != 0);
            ebsTopic = ObjectProperty(Script("defaultquestemergencybroadcastscript"), "EBSTopic");
            // The timer objective is the first one flagged as a timer; the defend objective is the
            // lowest other index, so with objectives 10 (timer), 20 and 30 it is 20.
            timerObjective = (short)(getQuest.Objectives
                .FirstOrDefault(value => value.Flags.HasFlag(QuestObjectiveFlags.IsTimerObjective))?.Index ?? 0);
            defendObjective = (short)(getQuest.Objectives
                .Where(value => value.Index != timerObjective)
                .OrderBy(value => value.Index).FirstOrDefault()?.Index ?? 0);
            successStage = getQuest.Stages.FirstOrDefault(value => value.LogEntries.Any(log => log.StageFlags.HasFlag(QuestLogEntryFlags.QuestCompleted)))?.StageIndex ?? 0;
            failureStage = getQuest.Stages.FirstOrDefault(value => value.LogEntries.Any(log => log.StageFlags.HasFlag(QuestLogEntryFlags.QuestFailed)))?.StageIndex ?? 0;
            stopStage = getQuest.Stages.FirstOrDefault(value => value.Flags.HasFlag(Server76.Common.Common.StageIndexFlags.EndData))?.StageIndex ?? 0;
            // Stages located by text in their log notes; 0 when not found, and callers then skip
            // them.
            timerDisplayStage = StageMentioning("Start the quest timer");
            emptyCollectionsStage = StageMentioning("Empty Creature");
            stopTimerStage = StageMentioning("Stop on timer end");
            waves.AddRange(new QuestPlan(questIndex, getQuest).EncounterWaves);
            // Wave stages lie below the success stage and mention "Wave" in a note or comment.
            // They are sorted ascending and capped at the wave count: stages 40, 50 and 60 with
            // two waves give 40 and 50.
            waveStages.AddRange(getQuest.Stages
                .Where(value => value.StageIndex < successStage && value.LogEntries.Any(log => (log.Note ?? log.Comments)?.Contains("Wave", StringComparison.OrdinalIgnoreCase) == true))
                .Select(value => value.StageIndex).Distinct().OrderBy(value => value).Take(waves.Count));
        }

        /// <summary>
        /// Reads each world-object script whose name contains FlowerHealth as a flower binding of
        /// alias id and ObjectiveIndex. Negative alias values and zero objectives are dropped, and
        /// duplicates are removed.
        /// </summary>
        private IEnumerable<(uint Alias, short Objective)> FlowerBindings()
        {
            return getQuest.Virtualmachineadapter.Scripts
                .Where(value => value.Source == ScriptSource.WorldObject &&
                    (value.Scriptname?.Contains("FlowerHealth", StringComparison.OrdinalIgnoreCase) ?? false))
                .Select(value => ((short)value.AttachedAliasId, (short)Math.Max(0, IntProperty(value, "ObjectiveIndex"))))
                .Where(value => value.Item1 >= 0 && value.Item2 != 0)
                .Select(value => ((uint)value.Item1, value.Item2)).Distinct();
        }

        /// <summary>
        /// With start 0, active 100 and stages 10 and 50, this returns 10; with nothing in between
        /// it returns activeStage, which RecordStage then skips as already recorded.
        /// </summary>
        private ushort SetupStage()
        {
            return getQuest.Stages.Where(value => value.StageIndex > startStage && value.StageIndex < activeStage)
                .OrderBy(value => value.StageIndex).FirstOrDefault()?.StageIndex ?? activeStage;
        }

        /// <summary>
        /// Case-insensitive search of each log entry's note, comments and text; returns the first
        /// matching stage index, or 0.
        /// </summary>
        private ushort StageMentioning(string text)
        {
            return getQuest.Stages.FirstOrDefault(value => value.LogEntries.Any(log =>
                new[] { log.Note, log.Comments, log.LogEntry }.Any(item =>
                    item?.Contains(text, StringComparison.OrdinalIgnoreCase) == true)))?.StageIndex ?? 0;
        }

        private void AddCurrentObjective(short objective)
        {
            if (objective != 0 && !currentObjective.Contains(objective))
                currentObjective.Add(objective);
        }

        private void AddResolvedAlias(uint alias, uint reference)
        {
            if (alias != uint.MaxValue && reference != 0)
                aliases.Add(new Alias { AliasId = alias, EntityId = reference, FormID = reference });
        }

        /// <summary>
        /// Returns a copy so the per-actor player alias never enters the shared list.
        /// </summary>
        private List<Alias> ParticipantAliases(Actor? actor)
        {
            var values = aliases.ToList();
            if (actor != null && playerAlias != uint.MaxValue)
                values.Add(new Alias { AliasId = playerAlias, EntityId = actor.EntityId, FormID = actor.EntityId });
            return values;
        }

        /// <summary>
        /// Builds one objective's map target; zero references are dropped and duplicates removed,
        /// so TargetRefsSize always matches the list.
        /// </summary>
        private LargeDataQuestTargetUpdate.Target BuildTarget(short objective, IEnumerable<uint> references)
        {
            var refs = references.Where(value => value != 0).Distinct()
                .Select(value => new LargeDataQuestTargetUpdate.TargetRef
                {
                    Target = value,
                    LocalTrackingTarget = value,
                    WorldTrackingTarget = value,
                    QuestItem = true,
                    Flags = 16
                }).ToList();
            return new LargeDataQuestTargetUpdate.Target
            {
                TargetInstanceID = (ushort)instanceid,
                cFlags = 128,
                TargetRefsSize = (ushort)refs.Count,
                TargetRefs = refs,
                _QuestKey = new QuestKey { QuestIndex = questIndex, QuestInstanceID = instanceid, ObjectiveIndex = (ushort)objective }
            };
        }

        private Flower? FlowerForObjective(short objective) => flowers.FirstOrDefault(value => value.Objective == objective);

        /// <summary>
        /// With 360 seconds the total is 360000. Timestamp differences are treated as milliseconds,
        /// so 100000 elapsed leaves 260000, and anything past the total returns 0 instead of
        /// wrapping.
        /// </summary>
        private uint RemainingTimeMs()
        {
            var total = (uint)Math.Clamp(durationSeconds * 1000, 0, uint.MaxValue);
            // Before the defence starts, the full duration is reported.
            if (!defenceStarted || defenceStartedAt == 0) return total;
            var elapsed = worldState.Timestamp - defenceStartedAt;
            return elapsed < total ? total - elapsed : 0;
        }

        private void DisableFlowers()
        {
            // Null-conditional because Dispose can call this when Init stopped early.
            foreach (var flower in flowers)
                worldState?.CellManager?.SetWorldReferenceEnabled(flower.Reference, false);
        }

        /// <summary>
        /// Kills every tracked creature that is still alive, then empties the set whether or not
        /// each lookup succeeded.
        /// </summary>
        private void DespawnEnemies()
        {
            foreach (var id in enemies.ToArray())
            {
                if (worldState?.ObjectManager[id] is Actor enemy && !enemy.IsDead)
                    enemy.SetDead("Death Blossoms ended", false, false, false, false);
            }
            enemies.Clear();
        }

        /// <summary>
        /// Squared distance from the candidate's root marker to the trigger; float.MaxValue when
        /// the root cannot be found, so that candidate sorts last.
        /// </summary>
        private float DistanceToRoot(Dictionary<uint, uint> refs, System.Numerics.Vector3 position)
        {
            var rootType = getQuest.RefAliases.FirstOrDefault(value => value.Id == rootAlias)?.AliasLocationRefType ?? 0;
            return rootType != 0 && refs.TryGetValue(rootType, out var root) && PositionOf(root) is { } pos
                ? System.Numerics.Vector3.DistanceSquared(pos, position) : float.MaxValue;
        }

        /// <summary>
        /// Smallest squared distance from any active player to the candidate's root; float.MaxValue
        /// with no root or no players.
        /// </summary>
        private float DistanceToNearestPlayer(Dictionary<uint, uint> refs)
        {
            var rootType = getQuest.RefAliases.FirstOrDefault(value => value.Id == rootAlias)?.AliasLocationRefType ?? 0;
            if (rootType == 0 || !refs.TryGetValue(rootType, out var root) || PositionOf(root) is not { } rootPos)
                return float.MaxValue;
            return worldState.ActorManager.GetPeers().Where(value => value?.ActiveActor != null)
                .Select(value => System.Numerics.Vector3.DistanceSquared(value.ActiveActor!.Position, rootPos)).DefaultIfEmpty(float.MaxValue).Min();
        }

        /// <summary>
        /// Prefers a live object's position, then the record's stored position; null for zero or
        /// unknown references.
        /// </summary>
        private System.Numerics.Vector3? PositionOf(uint reference)
        {
            if (reference == 0) return null;
            if (worldState.ObjectManager[reference] is { } obj) return obj.Position;
            return worldState.DataService.Get<REFR>(reference) is { } data ? Server76.Common.TypeHelpers.ToVector3(data.Position) : null;
        }

        /// <summary>
        /// Case-insensitive lookup by alias name; uint.MaxValue when absent.
        /// </summary>
        private uint AliasNamed(string name) => getQuest.RefAliases.FirstOrDefault(value => string.Equals(value.Name, name, StringComparison.OrdinalIgnoreCase))?.Id ?? uint.MaxValue;

        private ScriptStruct? Script(string name) => getQuest.Virtualmachineadapter.Scripts
            .FirstOrDefault(value => string.Equals(value.Scriptname, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Each property helper also requires the matching VMAD type, so a property of another type
        /// returns the fallback.
        /// </summary>
        private static int IntProperty(ScriptStruct? script, string name) => script?.Properties?.FirstOrDefault(value =>
            value.Propertytype == VMADType.Int32 && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.Int32Data ?? 0;

        private static float FloatProperty(ScriptStruct? script, string name, float fallback = 0) => script?.Properties?.FirstOrDefault(value =>
            value.Propertytype == VMADType.Float && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.FloatData ?? fallback;

        private static uint ObjectProperty(ScriptStruct? script, string name) => script?.Properties?.FirstOrDefault(value =>
            value.Propertytype == VMADType.Object && string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID ?? 0;

        /// <summary>
        /// A non-zero global replaces the literal when the global is found. The value is rounded
        /// and clamped, so a global of 2.6 gives 3 and 45000 with a 30000 cap gives 30000.
        /// </summary>
        private uint ResolveAmount(uint? globalForm, float? literal, int maximum)
        {
            var value = literal ?? 0;
            if (globalForm is > 0 and var formId)
                value = worldState.DataService.Get<GLOB>(formId)?.Fltv ?? value;
            return (uint)Math.Clamp(MathF.Round(value), 0, maximum);
        }
    }
}
