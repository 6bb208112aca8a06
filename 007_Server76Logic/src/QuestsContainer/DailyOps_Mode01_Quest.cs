/*
 * Runs one instanced Daily Ops run from arrival to reward payout. The roster in playersInDailyOp
 * drives everything. Tick drops players who are neither in nor entering the instanced cell,
 * retries objective materialization, and waits for a player to stand inside the authored start
 * trigger. From there the run moves through a fixed chain: the signal repeater (objective 90), two
 * uplinks charged to 255 (190 and 290), a proximity check at the Activator03 marker (300), a
 * scaled enemy group (310), a boss (390), and completion (490), when rewards from the stage 390
 * log entry are paid. After most state changes SendDailyOpTargets rebuilds each player's quest
 * target list. Private quest slot states are captured on join and restored on exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using BaseComponentTypes = Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Holds one run's state. The boolean objective flags only move forward: each Start or Complete
    /// method checks the later flags first, so a finished objective cannot be re-entered. Most
    /// player-facing sends first filter through TryGetQuestSequence, so only roster members whose
    /// quest sequence equals questInstanceId receive them.
    /// </summary>
    public class DailyOps_Mode01_Quest : QuestBase
    {
        /// <summary>
        /// Members are matched by EntityId rather than by reference, both when adding on join and
        /// when removing on exit.
        /// </summary>
        private readonly List<Actor> playersInDailyOp = new();
        /// <summary>
        /// Keyed by the EntityId of each materialized objective object. Supplies the live TesObject
        /// for target positions and synced-state updates. Dispose walks it to unsubscribe
        /// HandleObjectiveActivated.
        /// </summary>
        private readonly Dictionary<uint, TesObject> monitoredObjectiveObjects = new();
        /// <summary>
        /// Shares its keys with monitoredObjectiveObjects. EnsureDailyOpObjectives searches its
        /// values by LinkedObjective to skip definitions already materialized, so each linked
        /// objective gets at most one object per run.
        /// </summary>
        private readonly Dictionary<uint, QuestObjects> objectiveQuestObjects = new();
        /// <summary>
        /// Filled by RegisterDailyOpObjective only when the location has a marker for the ref type.
        /// Entries stay here and are retried every second until they materialize.
        /// </summary>
        private readonly List<DailyOpObjectiveDefinition> objectiveDefinitions = new();
        /// <summary>
        /// EntityIds whose activation has counted. The first successful Add wins and every later
        /// activation of the same object is ignored.
        /// </summary>
        private readonly HashSet<uint> activatedObjectiveObjects = new();
        /// <summary>
        /// Players who have received stage 10. SendOperationStart checks it so the per-tick call
        /// sends only once. ActorExitQuest removes the player, so a rejoin sends stage 10 again.
        /// </summary>
        private readonly HashSet<uint> playersSentOperationStart = new();
        /// <summary>
        /// Makes CompleteOperationReportExit idempotent per player for the lifetime of this run.
        /// </summary>
        private readonly HashSet<uint> playersCompletedOperation = new();
        /// <summary>
        /// Per-player snapshot of other quests' private slot flags taken on the first join. It is
        /// restored and then removed on exit.
        /// </summary>
        private readonly Dictionary<uint, List<PrivateQuestState>> privateQuestStatesByPlayer = new();
        /// <summary>
        /// Each point carries the instanced cell id passed to SetupArena as its location, so
        /// TryGetRespawn always answers with this run's instance.
        /// </summary>
        private readonly List<(Vector3 pos, uint loc)> respawnPoints = new();
        /// <summary>
        /// Uplink charge counters run from 0 to 255 in steps of five per Tick while the matching
        /// trigger flag is set. That is 51 ticks from zero (51 × 5 = 255). Each complete flag then
        /// stays true and gates objective 300.
        /// </summary>
        private byte alphaProgress;
        private bool triggerAlpha;
        private bool alphaComplete;
        private byte bravoProgress;
        private bool triggerBravo;
        private bool bravoComplete;
        /// <summary>
        /// Set when objective 390 finishes. TickWaves returns at once from then on, so no enemy
        /// spawning, pruning or retargeting happens after the boss dies.
        /// </summary>
        private bool complete;
        /// <summary>
        /// LCTN record used for every marker, alias-ref-type and static-reference lookup. It is
        /// also sent to the client as the FormID of the stage 10 alias.
        /// </summary>
        private uint displayLocationId;
        private uint dailyOpsLocation;
        /// <summary>
        /// Instance cell that players must be in. Its value masked with 0xFFFFC000 is passed as the
        /// second argument to every GetByOriginalFormId lookup of authored refs.
        /// </summary>
        private uint instancedCellId;
        /// <summary>
        /// Compared against each player's QuestSequence to decide whether that player belongs to
        /// this run.
        /// </summary>
        private uint questInstanceId;
        /// <summary>
        /// Authored trigger ref, position and box resolved once by ResolveOperationStartTrigger. A
        /// null box or zero ref means the run can still start through the trigger object's
        /// OnActivated event, but never by the per-tick box check.
        /// </summary>
        private uint operationStartTriggerRef;
        private Vector3 operationStartTriggerPosition = Vector3.Zero;
        private Box? operationStartTriggerBox;
        /// <summary>
        /// Set once by StartQuest and never cleared. operationStartedAtMs stores
        /// WorldState.Timestamp in milliseconds for the completion time.
        /// </summary>
        private bool operationStarted;
        private uint operationStartedAtMs;
        /// <summary>
        /// Resolved lazily on the first collection alias application. Zero means no parent cell was
        /// found and the refs are not filtered by cell.
        /// </summary>
        private uint arenaParentCell;
        /// <summary>
        /// True only when all three collection aliases changed every targeted ref. While it is
        /// false after the start, Tick retries once per second on arenaSetupRetryTimer.
        /// </summary>
        private bool arenaLayersApplied;
        private float arenaSetupRetryTimer;
        /// <summary>
        /// Distance from the Activator03 marker that completes objective 300. It is read from the
        /// alias script's InitialActivationDistance property, and zero disables the check.
        /// </summary>
        private float activator03Radius;
        private uint activator03MarkerRef;
        /// <summary>
        /// Objective flags for 300, 310, 390 and 490. At most one is true at any time, because each
        /// starter clears or checks its predecessor.
        /// </summary>
        private bool objective300Active;
        private bool objective310Active;
        private bool objective390Active;
        private bool objective490Active;
        private Vector3 activator03Marker = Vector3.Zero;
        /// <summary>
        /// Spawn rings keyed by module alias name, case-insensitively, so lookups such as
        /// "EWSModule03" match whatever case the quest data uses.
        /// </summary>
        private readonly Dictionary<string, EncounterSpawnCenter> encounterSpawnCenters =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until the first BeginAmbientEncounter. Each later module replaces it, and ambient
        /// waves only spawn while it is set.
        /// </summary>
        private EncounterSpawnCenter? activeAmbientSpawnCenter;
        /// <summary>
        /// Zero when the configured keyword index does not resolve. SpawnEnemy then returns null
        /// for every spawn, so no enemies, boss or waves appear.
        /// </summary>
        private uint waveKeywordForm;
        private bool wavesActive;
        private float waveSpawnTimer;
        /// <summary>
        /// Ids of ambient-wave enemies. Dead or missing ids are pruned on each TickWaves, and the
        /// remaining count sets the wave deficit.
        /// </summary>
        private readonly HashSet<uint> livingEnemies = new();
        /// <summary>
        /// Objective 310 enemies are tracked apart from the ambient ones. The set emptying is what
        /// starts objective 390.
        /// </summary>
        private readonly HashSet<uint> objective310Enemies = new();
        private bool objective310EnemiesSpawned;
        /// <summary>
        /// Valid only when bossSpawned is true. Until then TickWaves keeps retrying TrySpawnBoss.
        /// </summary>
        private uint bossActorId;
        private bool bossSpawned;
        /// <summary>
        /// Shared by the 310 enemy and 390 boss spawn retries. Both start it at
        /// WaveSpawnIntervalSeconds (8), which is already at least EncounterSpawnRetrySeconds, so a
        /// failed first spawn is retried on the very next tick.
        /// </summary>
        private float encounterSpawnRetryTimer;
        /// <summary>
        /// Accumulates frame time. Every three seconds, idle enemies are pointed back at the
        /// nearest player.
        /// </summary>
        private float engageRetargetTimer;

        /// <summary>
        /// Base forms paired with location ref types in QuestObjects: the repeater goes with
        /// objective 90, Alpha with 100 and Bravo with 200.
        /// </summary>
        private const uint SignalRepeaterBase = 0x5ADD98;
        private const uint UplinkAlphaBase = 0x5ADD9A;
        private const uint UplinkBravoBase = 0x5ADD9B;
        private const uint SignalRepeaterRefType = 0x5A77CF;
        private const uint UplinkAlphaRefType = 0x5A77CA;
        private const uint UplinkBravoRefType = 0x5A77CC;
        /// <summary>
        /// Form list of valid arena locations read by ResolveArenaLocationIndex. Its first entry is
        /// the default replacement arena.
        /// </summary>
        private const uint DailyOpsLocationFormList = 0x5C65E0;
        /// <summary>
        /// Alias names are matched case-insensitively against the quest's RefAliases to find each
        /// alias's location ref type.
        /// </summary>
        private const string OperationStartTriggerAliasName = "AmbientEWSTrigger";
        private const string BossRoomActivatorAliasName = "Activator03";
        private const string BossRoomActivatorRadiusProperty = "InitialActivationDistance";
        /// <summary>
        /// Prefixes read from ref-type editor ids. For example, an editor id of SpawnMin512 yields
        /// a minimum ring radius of 512 in TryReadSpawnRadius.
        /// </summary>
        private const string SpawnMinRefTypePrefix = "SpawnMin";
        private const string SpawnMaxRefTypePrefix = "SpawnMax";
        // Three enemies per player with a twelve-living-body cap:
        // three when solo through twelve with four.
        private const int EnemiesPerPlayer = 3;
        private const int MaxLivingEnemies = 12;
        /// <summary>
        /// Caps how many ambient enemies one wave tick may add, even when the deficit against the
        /// player-scaled target is larger.
        /// </summary>
        private const int EnemiesPerWaveTick = 3;
        /// <summary>
        /// Gap between ambient top-up ticks. It is also the preset value of
        /// encounterSpawnRetryTimer when objectives 310 and 390 start.
        /// </summary>
        private const float WaveSpawnIntervalSeconds = 8.0f;
        private const float EncounterSpawnRetrySeconds = 1.0f;
        private const float EngageRetargetSeconds = 3.0f;
        /// <summary>
        /// Objectives whose targets this class manages. Any id missing from a freshly built target
        /// list is sent as a removed target. The uplink charge objectives 190 and 290 and the
        /// completion objective 490 are not in this list.
        /// </summary>
        private static readonly ushort[] TrackedObjectiveIds = new ushort[]
        {
            90, 100, 200, 300, 310, 390
        };
        /// <summary>
        /// Location ref types whose markers become respawn points in SetupArena. A marker whose
        /// position resolves to zero is skipped.
        /// </summary>
        private static readonly uint[] RespawnPointRefTypes = new uint[]
        {
            6177752U, 6177750U, 6177751U, 5951556U, 6143550U, 6143548U, 5951554U,
            6143551U, 6143552U, 5951557U, 6143549U, 6143547U
        };
        /// <summary>
        /// Tier actor values that a reward row can test in its conditions. They are reset to zero
        /// each new reset day and set to 1 when their row pays.
        /// </summary>
        private static readonly uint[] DailyRewardTierActorValues = { 6090760U, 6090761U, 6090762U };
        /// <summary>
        /// Used only by ResolveArenaLocationIndex: a configured location equal to
        /// LegacyVault94Location is redirected to Vault94ArenaLocation.
        /// </summary>
        private const uint LegacyVault94Location = 0x000AFBA5;
        private const uint Vault94ArenaLocation = 0x005B7D8D;
        /// <summary>
        /// Cached instance object for the start trigger. Once set it is returned by every later
        /// resolve, and it keeps HandleOperationStartTriggerActivated subscribed until Dispose.
        /// </summary>
        private TesObject? operationStartTriggerObject;

        /// <summary>
        /// The stage whose log entry reward rows are paid. It is also invoked with completion flags
        /// when the player exits the operation report.
        /// </summary>
        private const ushort CompletionRewardStage = 390;

        /// <summary>
        /// QuestIndex and the two location ids are set before base.Init and QuestObjects run.
        /// QuestObjects then fixes instancedCellId and questInstanceId, which are zero until then,
        /// so every sequence check depends on Init having run first.
        /// </summary>
        public override void Init(StoryManagerEventData eventData)
        {
            Logging.Write(LogLevel.Trace, "Server creating instance of QUST_005A77D4 - DailyOps_Mode01_Quest");
            QuestIndex = FormIndexLists.Quests.DailyOps_Main_Mode_001;
            displayLocationId = eventData.LCTNRecord;
            dailyOpsLocation = eventData.locationId;
            base.Init(eventData);

            QuestObjects(dailyOpsLocation, eventData.instancedLocationId, eventData.QuestInstanceId);
            TrackActorList(playersInDailyOp);
        }

        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);

            // Iterates a copy because ActorExitQuest removes the player from playersInDailyOp
            // inside the loop. A player still loading has PendingInstanceId equal to the instance
            // and is kept.
            foreach (Actor player in playersInDailyOp.ToArray())
            {
                bool inInstance = player.LocationId == instancedCellId;
                bool enteringInstance = player.PendingInstanceId == instancedCellId;
                if (!inInstance && !enteringInstance)
                {
                    ActorExitQuest(player.Session);
                }
            }

            // The timer starts at zero, so the first Tick retries right away. After that,
            // objective materialization and arena layers are retried once per second rather than
            // every frame.
            arenaSetupRetryTimer -= deltaTime;
            if (arenaSetupRetryTimer <= 0.0f)
            {
                EnsureDailyOpObjectives();
                if (operationStarted && !arenaLayersApplied)
                {
                    TryApplyArenaObjectLayers();
                }
                arenaSetupRetryTimer = 1.0f;
            }

            // Runs before the stage 10 resend so that a start detected in this tick sends stage 10
            // in the same tick.
            TryStartOperationAtAuthoredTrigger();

            // SendOperationStart returns at once for players already sent, so this per-tick call
            // only reaches late joiners and players whose earlier send threw.
            if (operationStarted)
            {
                foreach (Actor p in playersInDailyOp)
                {
                    SendOperationStart(p);
                }
            }

            // Alpha charges objective 190 and, when full, sets the objective 100 object's synced
            // state. Bravo does the same with 290 and 200. The flags are cleared inside
            // TickUplinkProgress when progress reaches 255.
            if (triggerAlpha)
            {
                TickUplinkProgress(ref alphaProgress, ref triggerAlpha, ref alphaComplete,
                    190, 100, FormIndexLists.MessagesForms.AlphaUplink_Complete_QPMessage,
                    FormIndexLists.SoundDescriptors.DailyOps_AlphaUplinkComplete);
            }

            if (triggerBravo)
            {
                TickUplinkProgress(ref bravoProgress, ref triggerBravo, ref bravoComplete,
                    290, 200, FormIndexLists.MessagesForms.BravoUplink_Complete_QPMessage,
                    FormIndexLists.SoundDescriptors.DailyOps_BravoUplinkComplete);
            }

            // Runs after the uplink ticks, so objective 300 can complete on the same tick that the
            // second uplink finishes it.
            TryEnterActivator03();
            TickWaves(deltaTime);

        }

        public override void ActorJoinQuest(AccountSession session)
        {
            Actor player = session.ActiveActor;
            // Looked up only for the log line. A null instance is logged as sequence 0.
            var playerQuest = player.GetQuestInstance(QuestIndex);

            // Capture runs before the slot is untracked, so the snapshot holds the player's slots
            // as they were before entry. A repeat join keeps the first snapshot because the
            // capture skips existing keys.
            CapturePrivateQuestStates(player);
            // Tier state belongs to the player, not the instance, so refresh it at
            // both entry and reward payout rather than waiting for a scheduled reset.
            RefreshDailyRewardTiers(player);
            // Hides this run's slot until SendOperationStart turns tracking back on after stage 10
            // is sent.
            SetPrivateQuestSlotTracked(player, false);

            if (!playersInDailyOp.Any(player => player.EntityId == session.ActiveActor.EntityId))
            {
                playersInDailyOp.Add(session.ActiveActor);
            }

            Logging.Write(LogLevel.Information,
                "DailyOps_Mode01: player {0} joined quest instance {1}; current location {2}, pending instance {3}, arena {4}",
                TypeHelpers.ToHex(player.EntityId),
                playerQuest?.QuestSequence ?? 0,
                TypeHelpers.ToHex(player.LocationId),
                TypeHelpers.ToHex(player.PendingInstanceId),
                TypeHelpers.ToHex(instancedCellId));

            // A player joining after the start gets stage 10 at once, and the arena layers are
            // reapplied for the newcomer's view.
            if (operationStarted)
            {
                SendOperationStart(player);
                TryApplyArenaObjectLayers();
            }

            // Queued to all clients through WorldState.QueueAll, not only to the run's roster.
            WorldState.QueueAll(MessageTransformer.New<TeammateStartedDailyContentMsg>(item =>
            {
                item.QuestFormID = QuestIndex;
                item.TeammateID = session.ActiveActor.EntityId;
            }));

            if (operationStarted)
            {
                SendDailyOpTargets(player);
            }
            base.ActorJoinQuest(session);
        }

        /// <summary>
        /// Order matters here. Targets are cleared first, while the player's quest sequence still
        /// matches. Saved slot flags are then restored, every slot holding this quest is cleared,
        /// and the snapshot is dropped so a later join captures afresh. A null session or actor
        /// returns before base.ActorExitQuest.
        /// </summary>
        public override void ActorExitQuest(AccountSession session)
        {
            Actor? player = session?.ActiveActor;
            if (player == null)
            {
                return;
            }

            ClearDailyOpTargets(player);
            playersInDailyOp.RemoveAll(member => member.EntityId == player.EntityId);
            playersSentOperationStart.Remove(player.EntityId);

            privateQuestStatesByPlayer.TryGetValue(player.EntityId, out List<PrivateQuestState>? savedStates);
            player.UpdateComponent<PlayerPrivateQuestComponent>(component =>
            {
                if (savedStates != null)
                {
                    foreach (PrivateQuestState state in savedStates)
                    {
                        // Restores a slot only when it still holds the same quest and instance as
                        // captured. A slot reused by another quest meanwhile is left untouched.
                        if (state.Slot >= 0 && state.Slot < component.PrivateQuests.Length)
                        {
                            var slot = component.PrivateQuests[state.Slot];
                            if (slot != null && slot.QuestIndex == state.QuestIndex && slot.QuestInstanceID == state.QuestInstanceId)
                            {
                                slot.Active = state.Active;
                                slot.AlwaysTracked = state.AlwaysTracked;
                            }
                        }
                    }
                }

                // Clear any slot that this run touched rather than leaving Daily Ops
                // tracked in the player's HUD.
                foreach (var slot in component.PrivateQuests)
                {
                    if (slot?.QuestIndex == QuestIndex)
                    {
                        slot.Active = false;
                        slot.AlwaysTracked = false;
                    }
                }
            });
            privateQuestStatesByPlayer.Remove(player.EntityId);

            Logging.Write(LogLevel.Information,
                "DailyOps_Mode01: player {0} left quest instance {1}; Daily Ops inactive and {2} private quest state(s) restored",
                TypeHelpers.ToHex(player.EntityId),
                questInstanceId,
                savedStates?.Count ?? 0);

            base.ActorExitQuest(session);
        }

        /// <summary>
        /// Returns false unless objective 490 is active, the player is on the roster and the
        /// player's sequence matches. A repeat call returns true without sending anything again,
        /// because the Add in playersCompletedOperation fails.
        /// </summary>
        public bool CompleteOperationReportExit(AccountSession session)
        {
            Actor? player = session?.ActiveActor;
            if (player == null || !objective490Active || !ContainsPlayer(player.EntityId) ||
                !TryGetQuestSequence(player, out uint sequence))
            {
                return false;
            }

            if (!playersCompletedOperation.Add(player.EntityId))
            {
                return true;
            }

            // Sends the same completion event shape that BroadcastObjectiveCompleted uses, here
            // for objective 490 and only to this player.
            QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                player, sequence, QuestIndex, new List<short> { 3 }, new List<short> { 490 },
                new List<short> { 3 }, 0, false, 0, null, 255, false, true);

            // Complete the reward stage, then objective 490, before removing the run.
            QuestFlags completionFlags = (getFlags | QuestFlags.RepeatedOrMultipleStages) &
                ~QuestFlags.EndStageAndGoToNext;
            QuestService.InvokeQuest(player, sequence, QuestIndex, CompletionRewardStage,
                completionFlags, 0, 2, 0, 0, false, false, 32766, 0, ushort.MaxValue);
            QuestService.InvokeQuest(player, sequence, QuestIndex, 490,
                completionFlags, 0, 7, 0, 0, false, false, 32766, 0, ushort.MaxValue);

            // Removes the quest from the player's in-progress set. The player stays on the roster
            // until ActorExitQuest runs.
            player.inProgressQuestIndexes.Remove((uint)QuestIndex);
            Logging.Write(LogLevel.Information,
                "DailyOps_Mode01: player {0} exited the operation report; objective 490 and quest instance {1} completed",
                TypeHelpers.ToHex(player.EntityId), sequence);
            return true;
        }

        /// <summary>
        /// Changes only the slot this run owns. The quest sequence must match questInstanceId, and
        /// the slot at PrivateQuestIndex must hold this quest and instance. Any mismatch or
        /// out-of-range index leaves the component unchanged.
        /// </summary>
        private void SetPrivateQuestSlotTracked(Actor actor, bool tracked)
        {
            QuestInstance? quest = actor?.GetQuestInstance(QuestIndex);
            if (quest == null || quest.QuestSequence != questInstanceId)
            {
                return;
            }

            int slot = (int)quest.PrivateQuestIndex;
            actor.UpdateComponent<PlayerPrivateQuestComponent>(component =>
            {
                if (slot < 0 || slot >= component.PrivateQuests.Length)
                {
                    return;
                }

                var privateQuest = component.PrivateQuests[slot];
                if (privateQuest == null || privateQuest.QuestIndex != QuestIndex ||
                    privateQuest.QuestInstanceID != quest.QuestSequence)
                {
                    return;
                }

                privateQuest.Active = tracked;
                privateQuest.AlwaysTracked = tracked;
            });
        }

        /// <summary>
        /// Records every occupied slot except those for this quest, whose flags ActorExitQuest
        /// clears separately. A player without the component gets an empty list, so exit restores
        /// nothing but still clears this quest's slots.
        /// </summary>
        private void CapturePrivateQuestStates(Actor actor)
        {
            if (actor == null || privateQuestStatesByPlayer.ContainsKey(actor.EntityId))
            {
                return;
            }

            PlayerPrivateQuestComponent? privateQuests = actor.GetComponent<PlayerPrivateQuestComponent>();
            List<PrivateQuestState> states = new();
            if (privateQuests?.PrivateQuests != null)
            {
                for (int slot = 0; slot < privateQuests.PrivateQuests.Length; slot++)
                {
                    var entry = privateQuests.PrivateQuests[slot];
                    if (entry == null || entry.QuestIndex == 0 || entry.QuestInstanceID == 0 ||
                        entry.QuestIndex == QuestIndex)
                    {
                        continue;
                    }

                    states.Add(new PrivateQuestState(
                        slot, entry.QuestIndex, entry.QuestInstanceID, entry.Active, entry.AlwaysTracked));
                }
            }

            privateQuestStatesByPlayer[actor.EntityId] = states;
            Logging.Write(LogLevel.Information,
                "DailyOps_Mode01: captured {0} private quest state(s) for player {1}",
                states.Count, TypeHelpers.ToHex(actor.EntityId));
        }

        /// <summary>
        /// Starts the authored AmbientEWS operation and sends stage 10 to every
        /// player in the instance.
        /// </summary>
        public void StartQuest()
        {
            // Idempotent: the trigger box check and the trigger's OnActivated event can both call
            // it, and only the first call does anything.
            if (operationStarted)
            {
                return;
            }

            operationStarted = true;
            // The start time feeds elapsedSeconds in CompleteObjective390AndStart490, which
            // becomes the questTimerSeconds seen by reward conditions.
            operationStartedAtMs = WorldState.Timestamp;
            foreach (Actor p in playersInDailyOp)
            {
                SendOperationStart(p);
            }
            // Applies the collection aliases now rather than waiting for the next one-second Tick
            // retry.
            TryApplyArenaObjectLayers();

            // Module00 is the opening encounter around the start trigger.
            BeginAmbientEncounter("EWSModule00", operationStartTriggerPosition);
            Logging.Write(LogLevel.Information,
                "DailyOps_Mode01: operation started from AmbientEWSTrigger {0} for quest instance {1}",
                TypeHelpers.ToHex(operationStartTriggerRef), questInstanceId);
        }

        /// <summary>
        /// Sends stage 10 and objective 90 to one player. A null session, an earlier successful
        /// send, or a missing or mismatched quest sequence returns without sending.
        /// </summary>
        private void SendOperationStart(Actor player)
        {
            if (player?.Session == null || playersSentOperationStart.Contains(player.EntityId))
            {
                return;
            }

            QuestInstance? playerQuest = player.GetQuestInstance(QuestIndex);
            if (playerQuest == null || playerQuest.QuestSequence != questInstanceId)
            {
                return;
            }

            // A single alias with AliasId 8 carries displayLocationId. The same list is passed to
            // both stage 10 invokes and to the HUD text.
            List<Alias> aliases = new()
            {
                new Alias
                {
                    FormID = displayLocationId,
                    RefDisplayMessageFormID = 0,
                    EntityId = uint.MaxValue,
                    AliasId = 8
                }
            };
            List<TextVarVal> tvars = new();
            uint sequence = playerQuest.QuestSequence;

            // If any send throws, the player is not added to playersSentOperationStart and the
            // next Tick tries again. Messages sent before the exception are then sent a second
            // time.
            try
            {
                QuestService.InvokeQuest(player,
                    sequence,
                    FormIndexLists.Quests.DailyOps_Main_Mode_001,
                    10,
                    (QuestFlags)0x0290A8A1,
                    0,
                    8,
                    1,
                    0,
                    false,
                    true,
                    0,
                    0,
                    ushort.MaxValue,
                    aliases,
                    true,
                    0,
                    true,
                    tvars);

                QuestService.SetHUDQuestText(
                    sequence,
                    FormIndexLists.Quests.DailyOps_Main_Mode_001,
                    player.Session,
                    ushort.MaxValue,
                    0x7f72,
                    0,
                    0,
                    aliases,
                    null,
                    null,
                    10);

                // Repeats the stage 10 invoke after the HUD text. The two invokes differ only in
                // one argument: 8 in the first, 3 here.
                QuestService.InvokeQuest(player,
                    sequence,
                    FormIndexLists.Quests.DailyOps_Main_Mode_001,
                    10,
                    (QuestFlags)0x0290A8A1,
                    0,
                    3,
                    1,
                    0,
                    false,
                    true,
                    0,
                    0,
                    ushort.MaxValue,
                    aliases,
                    true,
                    0,
                    true,
                    tvars);

                // Turns tracking back on for this run's slot, which ActorJoinQuest switched off.
                SetPrivateQuestSlotTracked(player, true);

                // Starts objective 90 with the same single-then-paired event pattern that
                // BroadcastObjectiveStarted uses for later objectives.
                QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    player,
                    sequence,
                    QuestIndex,
                    new List<short> { 4 },
                    new List<short> { 90 },
                    new List<short> { 1 },
                    0,
                    false,
                    0,
                    null,
                    255,
                    false,
                    true);
                QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    player,
                    sequence,
                    QuestIndex,
                    new List<short> { 4, 1 },
                    new List<short> { 90, 90 },
                    new List<short> { 1, 1 },
                    0,
                    false,
                    0,
                    null,
                    255,
                    false,
                    true);
                RandomDailyOpIntroDialog(player.Session);
                // Marked as sent before targets go out, so an exception in SendDailyOpTargets
                // cannot trigger a second stage 10 send.
                playersSentOperationStart.Add(player.EntityId);
                // Send target data after the intro dialogue has been started.
                SendDailyOpTargets(player);

                Logging.Write(LogLevel.Information,
                    "DailyOps_Mode01: sent stage 10/objective 90 to player {0} for quest instance {1}",
                    TypeHelpers.ToHex(player.EntityId), sequence);
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Warning,
                    "DailyOps_Mode01: failed sending stage 10 to player {0} for quest instance {1}; will retry: {2}",
                    TypeHelpers.ToHex(player.EntityId), sequence, ex);
            }
        }

        /// <summary>
        /// Applies the effect of an activated objective object. It is reached from
        /// HandleObjectiveActivated after its checks, and linked objectives other than 90, 100 and
        /// 200 only rebroadcast targets.
        /// </summary>
        public override void QuestObjectives(QuestObjects objects, Actor actor)
        {
            List<TextVarVal> tvars = new();

            switch (objects.LinkedObjective)
            {
                case 90:
                    // Sets the repeater's synced state to 3. The uplinks use 1 when activated and
                    // 5 when fully charged.
                    WorldState.ObjectManager[objects.questObject].UpdateComponent<ScriptObjectSnapshotComponent>(item =>
                    {
                        item.CurrentSyncedStates = new List<uint> { 3 };
                    });

                    foreach (Actor player in playersInDailyOp)
                    {
                        if (player.Session != null)
                        {
                            RandomDailyOpFixedRepeaterDialog(player.Session);
                            // Dereferenced with !, so every roster member with a session must hold
                            // this quest when objective 90 fires.
                            uint sequence = player.GetQuestInstance(QuestIndex)!.QuestSequence;
                            // Completes objective 90, then starts both uplink objectives 100 and
                            // 200 at once. The players may activate them in either order.
                            QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                                player,
                                sequence,
                                QuestIndex,
                                new List<short> { 3 },
                                new List<short> { 90 },
                                new List<short> { 3 },
                                0,
                                false,
                                0,
                                null,
                                255,
                                false,
                                true);

                            QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                                player, sequence, QuestIndex,
                                new List<short> { 4 }, new List<short> { 100 }, new List<short> { 1 },
                                0, false, 0, null, 255, false, true);
                            QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                                player, sequence, QuestIndex,
                                new List<short> { 4, 1 }, new List<short> { 100, 100 }, new List<short> { 1, 1 },
                                0, false, 0, null, 255, false, true);
                            QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                                player, sequence, QuestIndex,
                                new List<short> { 4 }, new List<short> { 200 }, new List<short> { 1 },
                                0, false, 0, null, 255, false, true);
                            QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                                player, sequence, QuestIndex,
                                new List<short> { 4, 1 }, new List<short> { 200, 200 }, new List<short> { 1, 1 },
                                0, false, 0, null, 255, false, true);
                        }
                    }

                    objects.IsUpdated = false;
                    break;

                case 100:
                    WorldState.ObjectManager[objects.questObject].UpdateComponent<ScriptObjectSnapshotComponent>(item =>
                    {
                        item.CurrentSyncedStates = new List<uint> { 1 };
                    });

                    // Starts alpha charging on the next Tick and moves ambient waves to
                    // EWSModule01. The uplink's own position is the fallback center if that module
                    // has no resolved marker.
                    triggerAlpha = true;
                    BeginAmbientEncounter("EWSModule01",
                        WorldState.ObjectManager[objects.questObject].Position);
                    tvars = new List<TextVarVal>
                    {
                        new()
                        {
                            Id = 0,
                            Value = 1.0f
                        }
                    };

                    foreach (Actor player in playersInDailyOp)
                    {
                        if (player.Session != null)
                        {
                            uint sequence = player.GetQuestInstance(QuestIndex)!.QuestSequence;
                            QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                                player,
                                sequence,
                                QuestIndex,
                                new List<short> { 3 },
                                new List<short> { 100 },
                                new List<short> { 3 },
                                0,
                                false,
                                0,
                                null,
                                255,
                                false,
                                true);
                            // Objective 190 is started with 0 in the slot where other starts pass
                            // 255. TickUplinkProgress later passes its rising progress value in
                            // that same slot.
                            QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                                player,
                                sequence,
                                QuestIndex,
                                new List<short> { 4 },
                                new List<short> { 190 },
                                new List<short> { 1 },
                                0,
                                false,
                                0,
                                null,
                                0,
                                false,
                                true);
                            QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                                player,
                                sequence,
                                QuestIndex,
                                new List<short> { 4, 1 },
                                new List<short> { 190, 190 },
                                new List<short> { 1, 1 },
                                0,
                                false,
                                0,
                                null,
                                0,
                                false,
                                true);
                            QuestService.SetHUDQuestText(
                                sequence,
                                FormIndexLists.Quests.DailyOps_Main_Mode_001,
                                player.Session,
                                ushort.MaxValue,
                                0x7f72,
                                0,
                                0,
                                null,
                                tvars,
                                null,
                                190);
                            RandomDailyOpUplink1StartedDialog(player.Session);
                        }
                    }
                    objects.IsUpdated = false;
                    break;

                case 200:
                    WorldState.ObjectManager[objects.questObject].UpdateComponent<ScriptObjectSnapshotComponent>(item =>
                    {
                        item.CurrentSyncedStates = new List<uint> { 1 };
                    });
                    // Mirrors case 100 for Bravo: charging objective 290, the EWSModule02
                    // encounter and the second uplink dialogue pool.
                    triggerBravo = true;
                    BeginAmbientEncounter("EWSModule02",
                        WorldState.ObjectManager[objects.questObject].Position);

                    tvars = new List<TextVarVal>
                    {
                        new()
                        {
                            Id = 0,
                            Value = 1.0f
                        }
                    };

                    foreach (Actor player in playersInDailyOp)
                    {
                        if (player.Session != null)
                        {
                            uint sequence = player.GetQuestInstance(QuestIndex)!.QuestSequence;
                            QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                                player,
                                sequence,
                                QuestIndex,
                                new List<short> { 3 },
                                new List<short> { 200 },
                                new List<short> { 3 },
                                0,
                                false,
                                0,
                                null,
                                255,
                                false,
                                true);
                            QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                                player,
                                sequence,
                                QuestIndex,
                                new List<short> { 4 },
                                new List<short> { 290 },
                                new List<short> { 1 },
                                0,
                                false,
                                0,
                                null,
                                0,
                                false,
                                true);
                            QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                                player,
                                sequence,
                                QuestIndex,
                                new List<short> { 4, 1 },
                                new List<short> { 290, 290 },
                                new List<short> { 1, 1 },
                                0,
                                false,
                                0,
                                null,
                                0,
                                false,
                                true);
                            QuestService.SetHUDQuestText(
                                sequence,
                                FormIndexLists.Quests.DailyOps_Main_Mode_001,
                                player.Session,
                                ushort.MaxValue,
                                0x7f72,
                                0,
                                0,
                                null,
                                tvars,
                                null,
                                290);
                            RandomDailyOpUplink2StartedDialog(player.Session);
                        }
                    }
                    objects.IsUpdated = false;
                    break;
                default:
                    break;
            }

            // Rebroadcast after every call, so an activated uplink disappears from all players'
            // targets at once.
            BroadcastDailyOpTargets();
        }

        public override FormIndexLists.Quests GetQuestIndex()
        {
            return QuestIndex;
        }

        public override uint GetQuestFormID()
        {
            return QuestFormID;
        }

        /// <summary>
        /// Returns the configured location index when it names a Daily Ops arena.
        /// Otherwise the legacy Vault 94 location is routed to the Vault 94 arena,
        /// and any other location to the first arena in the Daily Ops list.
        /// </summary>
        public static uint ResolveArenaLocationIndex(WorldStateService world, uint configuredIndex)
        {
            var arenaLocations = world.DataService.Get<Server76.Logic.ESM.Signatures.FLST>(DailyOpsLocationFormList)?.Formids;
            if (arenaLocations == null || arenaLocations.Count == 0)
            {
                return configuredIndex;
            }

            uint configuredForm = 0;
            if (configuredIndex > 0)
            {
                try
                {
                    configuredForm = world.DataService.GetLCTNForm(configuredIndex);
                }
                catch (ArgumentOutOfRangeException)
                {
                    // An out-of-range index falls through to the replacement arena.
                }
            }

            // An index of 0 or one out of range leaves configuredForm at 0 here, so it is replaced
            // unless the list itself contains 0.
            if (arenaLocations.Contains(configuredForm))
            {
                return configuredIndex;
            }

            uint replacement =
                configuredForm == LegacyVault94Location ? Vault94ArenaLocation : arenaLocations[0];
            uint acceptedIndex = world.DataService.GetLCTNIndex(replacement);
            Logging.Write(LogLevel.Warning,
                "DailyOps: location index {0} ({1}) is not a Daily Ops arena; using index {2} ({3})",
                configuredIndex, TypeHelpers.ToHex(configuredForm), acceptedIndex,
                TypeHelpers.ToHex(replacement));
            return acceptedIndex;
        }

        public static Server76.Logic.ESM.Signatures.CELL? ResolveArenaCell(
            WorldStateService world, uint arenaLocation)
        {
            // Prefer the parent cell of the signal repeater ref, then fall back to
            // the location's own cell.
            uint repeaterRef = world.DataService.GetLocationRefTypeMarker(
                arenaLocation, SignalRepeaterRefType);
            // A missing repeater marker or node yields a parent of 0, which skips the CELL lookup
            // and falls through to the location's cell.
            uint signalParent = repeaterRef == 0
                ? 0
                : world.ESM.GetRawNode(repeaterRef)?.ParentObjectFormId ?? 0;
            var signalCell = signalParent != 0
                ? world.DataService.Get<Server76.Logic.ESM.Signatures.CELL>(signalParent)
                : null;
            return signalCell ?? world.ESM.GetCellByLocation(arenaLocation);
        }

        /// <summary>
        /// Registers the three objective definitions before materializing them, then resolves the
        /// arena markers. Only the signal repeater is flagged as a quest item. The locationID
        /// argument is not read here, because lookups use displayLocationId.
        /// </summary>
        public void QuestObjects(uint locationID, uint instancedCell, uint questInstance)
        {
            Logging.Write(
                LogLevel.Trace,
                "Daily Ops spawning objectives in LCTN {0} (index {1})",
                TypeHelpers.ToHex(displayLocationId),
                Server76.Logic.Common.Settings.Instance.DailyOpsLocationIndex);

            instancedCellId = instancedCell;
            questInstanceId = questInstance;

            RegisterDailyOpObjective(SignalRepeaterRefType, SignalRepeaterBase, 90, true);
            RegisterDailyOpObjective(UplinkAlphaRefType, UplinkAlphaBase, 100);
            RegisterDailyOpObjective(UplinkBravoRefType, UplinkBravoBase, 200);
            EnsureDailyOpObjectives();
            SetupArena(instancedCell);
        }

        private void RegisterDailyOpObjective(uint locRefType, uint objectBase, uint linkedObjective, bool isQuestItem = false)
        {
            // Resolves the authored ref placed in this location under the given location ref type.
            // Zero means none is placed.
            uint markerRef = WorldState.DataService.GetLocationRefTypeMarker(displayLocationId, locRefType);
            if (markerRef == 0)
            {
                Logging.Write(
                    LogLevel.Warning,
                    "DailyOps_Mode01: LCTN {0} has no ref for LCRT {1} (base {2}) - objective {3} will not spawn",
                    TypeHelpers.ToHex(displayLocationId),
                    TypeHelpers.ToHex(locRefType),
                    TypeHelpers.ToHex(objectBase),
                    linkedObjective);
                // Without a definition the objective never materializes and never gets a target.
                // If objective 90 is the one missing, HandleObjectiveActivated rejects both
                // uplinks, because they require 90 to be activated.
                return;
            }

            objectiveDefinitions.Add(new DailyOpObjectiveDefinition(markerRef, objectBase, linkedObjective, isQuestItem));
        }

        /// <summary>
        /// Materializes each registered definition that has no object yet. It enables the authored
        /// ref in the instance, then fetches the spawned object. A failure at either step leaves
        /// the definition for the next one-second retry.
        /// </summary>
        private void EnsureDailyOpObjectives()
        {
            bool materialized = false;
            foreach (DailyOpObjectiveDefinition definition in objectiveDefinitions)
            {
                if (objectiveQuestObjects.Values.Any(value => value.LinkedObjective == definition.LinkedObjective))
                {
                    continue;
                }

                // The object lookup runs only after the ref is enabled in this instance, since a
                // disabled ref may not have a spawned object yet.
                if (!WorldState.CellManager.TrySetInstancedReferenceEnabled(instancedCellId, definition.RefId, true))
                {
                    continue;
                }

                TesObject? materializedObject =
                    WorldState.ObjectManager.GetByOriginalFormId(definition.RefId, instancedCellId & 0xFFFFC000);
                if (materializedObject == null)
                {
                    continue;
                }

                materializedObject.QuestIndex = QuestIndex;
                if (definition.IsQuestItem)
                {
                    // Objective 90's signal repeater is marked as a quest item.
                    materializedObject.IsQuestItem = true;
                }

                QuestObjects objects = new()
                {
                    questObject = materializedObject.EntityId,
                    objectBase = definition.ObjectBase,
                    objectFormType = "ACTI",
                    LinkedObjective = definition.LinkedObjective,
                    IsAlive = false,
                    QuestIndex = QuestIndex,
                    QuestInstance = questInstanceId,
                    IsActivated = false
                };

                // Each object is registered globally in QuestService.QuestObjects and stored in
                // both local maps under the same EntityId. The OnActivated subscription routes
                // activations into HandleObjectiveActivated.
                QuestService.QuestObjects.Add(objects);
                monitoredObjectiveObjects[materializedObject.EntityId] = materializedObject;
                objectiveQuestObjects[materializedObject.EntityId] = objects;
                materializedObject.OnActivated += HandleObjectiveActivated;
                materialized = true;

                Logging.Write(LogLevel.Information,
                    "DailyOps_Mode01: objective {0} authored ref {1} materialized as instance object {2} for quest {3}",
                    definition.LinkedObjective,
                    TypeHelpers.ToHex(definition.RefId),
                    TypeHelpers.ToHex(materializedObject.EntityId),
                    questInstanceId);
            }

            // The quest may begin while its arena is still streaming in. Broadcast the
            // targets once an authored ref has been materialized.
            if (materialized && operationStarted)
            {
                BroadcastDailyOpTargets();
            }
        }

        /// <summary>
        /// Counts one activation of an objective object. The object must be known and not yet
        /// counted. The operation must be running, and an activation can start it if the player is
        /// already inside the trigger box. The activator must be on the roster with a matching
        /// sequence, and uplinks also need objective 90 counted.
        /// </summary>
        private void HandleObjectiveActivated(TesObject objectiveObject, Actor activator)
        {
            if (objectiveObject == null || activator == null ||
                !objectiveQuestObjects.TryGetValue(objectiveObject.EntityId, out QuestObjects objects) ||
                activatedObjectiveObjects.Contains(objectiveObject.EntityId))
            {
                return;
            }

            // Objective objects only count once the operation has started at the
            // authored AmbientEWSTrigger.
            if (!operationStarted)
            {
                TryStartOperationAtAuthoredTrigger();
            }
            if (!operationStarted)
            {
                return;
            }

            QuestInstance? playerQuest = activator.GetQuestInstance(QuestIndex);
            if (!ContainsPlayer(activator.EntityId) || playerQuest == null || playerQuest.QuestSequence != questInstanceId)
            {
                Logging.Write(LogLevel.Information,
                    "DailyOps_Mode01: ignored objective {0} activation by {1}; player is not in quest instance {2}",
                    objects.LinkedObjective,
                    TypeHelpers.ToHex(activator.EntityId),
                    questInstanceId);
                return;
            }

            // Uplinks only count once the signal repeater (objective 90) has been activated.
            if (objects.LinkedObjective != 90 && !IsObjectiveObjectActivated(90))
            {
                return;
            }

            // The Add is the final dedupe, so two activations arriving together count only once.
            if (!activatedObjectiveObjects.Add(objectiveObject.EntityId))
            {
                return;
            }

            objects.IsActivated = true;
            // Marked activated, then passed to QuestObjectives, which sets IsUpdated to false
            // again in its matching case.
            objects.IsUpdated = false;
            Logging.Write(LogLevel.Information,
                "DailyOps_Mode01: objective {0} object {1} activated by {2} for quest instance {3}",
                objects.LinkedObjective,
                TypeHelpers.ToHex(objectiveObject.EntityId),
                TypeHelpers.ToHex(activator.EntityId),
                questInstanceId);

            QuestObjectives(objects, activator);
        }

        /// <summary>
        /// The wave keyword comes from the configured index. Respawn markers are paired with the
        /// instanced cell. The start trigger, Activator03 marker and encounter spawn centers are
        /// resolved from the quest's aliases. Nothing here is retried, so a missing alias or marker
        /// stays missing for the run.
        /// </summary>
        private void SetupArena(uint instancedCell)
        {
            waveKeywordForm = WorldState.DataService.GetKYWDByIndex(Server76.Logic.Common.Settings.Instance.DailyOpsEnemyWaveKeywordIndex);

            foreach (uint marker in WorldState.DataService.GetLocationRefTypeMarkers(displayLocationId, RespawnPointRefTypes))
            {
                var position = WorldState.DataService.GetLocation(marker).Item1;
                if (position != Vector3.Zero)
                {
                    respawnPoints.Add((position, instancedCell));
                }
            }

            ResolveOperationStartTrigger();
            ResolveActivator03Marker();
            ResolveEncounterSpawnCenters();

            Logging.Write(LogLevel.Trace,
                "DailyOps_Mode01: arena {0} setup - {1} EWS centers, {2} respawns, waveKw {3}, Activator03 {4} radius {5}",
                TypeHelpers.ToHex(displayLocationId),
                encounterSpawnCenters.Count,
                respawnPoints.Count,
                TypeHelpers.ToHex(waveKeywordForm),
                TypeHelpers.ToHex(activator03MarkerRef),
                activator03Radius);
        }

        private void ResolveEncounterSpawnCenters()
        {
            var location = WorldState.DataService.Get<Server76.Logic.ESM.Signatures.LCTN>(displayLocationId);
            if (location == null)
            {
                return;
            }

            // The three static-reference lists are joined so that a marker's spawn radius ref
            // types can be found whichever list carries them.
            List<Server76.Logic.ESM.Signatures.LCTN.ChilddefinitionStruct> authoredMarkers =
                location.Locationcellstaticreferences
                    .Concat(location.Actorcellstaticreferences)
                    .Concat(location.Referencecellstaticreferences)
                    .ToList();

            // Each module alias's location ref type names the marker that its
            // encounter spawns around.
            foreach (string aliasName in new[]
                     {
                         "EWSModule00", "EWSModule01", "EWSModule02",
                         "EWSModule03", "EWSModule04"
                     })
            {
                // A module alias that is missing or has no location ref type is skipped.
                // BeginAmbientEncounter and RandomSpawnPoint then fall back to a 256–1024 ring
                // around a caller-given center.
                uint? alrt = getQuest?.RefAliases?.FirstOrDefault(value =>
                    string.Equals(value.Name, aliasName, StringComparison.OrdinalIgnoreCase))
                    ?.AliasLocationRefType;
                if (!alrt.HasValue || alrt.Value == 0)
                {
                    continue;
                }

                uint markerRef = WorldState.DataService.GetLocationRefTypeMarker(displayLocationId, alrt.Value);
                if (markerRef == 0)
                {
                    continue;
                }

                Vector3 position = WorldState.DataService.GetLocation(markerRef).Item1;
                if (position == Vector3.Zero)
                {
                    continue;
                }

                float minRadius = 0.0f;
                float maxRadius = 1024.0f;
                // A marker may carry several ref types, and a later match overrides an earlier one
                // for the same prefix. Without any, the ring is 0 to 1024.
                foreach (var reference in authoredMarkers.Where(value => value.Marker == markerRef))
                {
                    string editorId = WorldState.ESM?.GetRawNode(reference.Locationreferencetype)?.EditorId ?? "";
                    if (TryReadSpawnRadius(editorId, SpawnMinRefTypePrefix, out float minimum))
                    {
                        minRadius = minimum;
                    }
                    if (TryReadSpawnRadius(editorId, SpawnMaxRefTypePrefix, out float maximum))
                    {
                        maxRadius = maximum;
                    }
                }

                // Inverted bounds are swapped. For example, only SpawnMin2000 gives a minimum of
                // 2000 against the default maximum of 1024, which swaps to 1024–2000.
                if (maxRadius < minRadius)
                {
                    (minRadius, maxRadius) = (maxRadius, minRadius);
                }
                // The stored maximum is floored at 256. A SpawnMax100 with no minimum is logged
                // below as 0–100 but stored as 0–256, because the log prints the values before the
                // floor.
                encounterSpawnCenters[aliasName] = new EncounterSpawnCenter(
                    aliasName,
                    markerRef,
                    position,
                    minRadius,
                    Math.Max(256.0f, maxRadius));

                Logging.Write(LogLevel.Information,
                    "DailyOps_Mode01: {0} resolves to marker {1} at {2}, spawn ring {3}-{4}",
                    aliasName,
                    TypeHelpers.ToHex(markerRef), position, minRadius, maxRadius);
            }
        }

        /// <summary>
        /// Accepts an editor id starting with the prefix in any case and followed by a number, such
        /// as SpawnMax1500 giving 1500. An empty id, a non-numeric suffix or a negative value
        /// returns false, and callers then ignore radius.
        /// </summary>
        private static bool TryReadSpawnRadius(string editorId, string prefix, out float radius)
        {
            radius = 0.0f;
            return !string.IsNullOrEmpty(editorId) &&
                editorId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                float.TryParse(editorId.AsSpan(prefix.Length), out radius) &&
                radius >= 0.0f;
        }

        /// <summary>
        /// Resolves the boss-room marker from the Activator03 alias's location ref type. The radius
        /// comes from the InitialActivationDistance float property of the script attached to that
        /// alias id. If the marker or radius ends up zero, TryEnterActivator03 never fires and
        /// objective 300 cannot complete by proximity.
        /// </summary>
        private void ResolveActivator03Marker()
        {
            var alias = getQuest?.RefAliases?.FirstOrDefault(
                value => string.Equals(value.Name, BossRoomActivatorAliasName, StringComparison.OrdinalIgnoreCase));
            if (alias?.AliasLocationRefType is not { } markerType || markerType == 0)
            {
                Logging.Write(LogLevel.Warning,
                    "DailyOps_Mode01: quest {0} has no usable {1} alias ALRT",
                    TypeHelpers.ToHex(QuestFormID), BossRoomActivatorAliasName);
                return;
            }

            activator03MarkerRef = WorldState.DataService.GetLocationRefTypeMarker(displayLocationId, markerType);
            if (activator03MarkerRef != 0)
            {
                activator03Marker = WorldState.DataService.GetLocation(activator03MarkerRef).Item1;
            }

            var script = getQuest?.Virtualmachineadapter?.Scripts?.FirstOrDefault(
                value => value.AttachedAliasId == alias.Id);
            activator03Radius = script?.Properties?.FirstOrDefault(
                value => string.Equals(value.Propertyname, BossRoomActivatorRadiusProperty, StringComparison.OrdinalIgnoreCase))
                ?.Data?.FloatData ?? 0.0f;

            if (activator03MarkerRef == 0 || activator03Radius <= 0.0f)
            {
                Logging.Write(LogLevel.Warning,
                    "DailyOps_Mode01: {0} could not resolve a marker/radius for LCTN {1} (LCRT {2})",
                    BossRoomActivatorAliasName, TypeHelpers.ToHex(displayLocationId), TypeHelpers.ToHex(markerType));
                return;
            }

            Logging.Write(LogLevel.Information,
                "DailyOps_Mode01: objective 300 uses {0} marker {1} at {2}, authored radius {3}",
                BossRoomActivatorAliasName, TypeHelpers.ToHex(activator03MarkerRef), activator03Marker, activator03Radius);
        }

        /// <summary>
        /// Builds the start trigger box from the placed REFR that the AmbientEWSTrigger alias
        /// resolves to. A missing alias, marker, position or bounds with fewer than three values
        /// returns early and leaves operationStartTriggerBox null.
        /// </summary>
        private void ResolveOperationStartTrigger()
        {
            var alias = getQuest?.RefAliases?.FirstOrDefault(value =>
                string.Equals(value.Name, OperationStartTriggerAliasName, StringComparison.OrdinalIgnoreCase));
            if (alias?.AliasLocationRefType is not { } markerType || markerType == 0)
            {
                Logging.Write(LogLevel.Warning,
                    "DailyOps_Mode01: quest {0} has no usable {1} alias ALRT; operation cannot start",
                    TypeHelpers.ToHex(QuestFormID), OperationStartTriggerAliasName);
                return;
            }

            uint markerRef = WorldState.DataService.GetLocationRefTypeMarker(displayLocationId, markerType);
            var marker = markerRef == 0
                ? null
                : WorldState.ESM.GetRawTyped<Server76.Logic.ESM.Signatures.REFR>(
                    markerRef, WorldState.ESM.GetRawNode(markerRef)?.Tag ?? "REFR");
            if (marker?.Position == null || !(marker.Bounds?.Length >= 3))
            {
                Logging.Write(LogLevel.Warning,
                    "DailyOps_Mode01: LCTN {0} has no placed {1} trigger box for LCRT {2}; operation cannot start",
                    TypeHelpers.ToHex(displayLocationId), OperationStartTriggerAliasName, TypeHelpers.ToHex(markerType));
                return;
            }

            operationStartTriggerRef = marker.FormID;
            operationStartTriggerPosition = TypeHelpers.ToVector3(marker.Position);
            // A scale of zero or below is treated as 1. For example, bounds (100, 100, 4) at scale
            // 2 give extents (200, 200, 8), and the height is then floored to 16.
            float refScale = marker.Scale <= 0.0f ? 1.0f : marker.Scale;
            var authoredExtents = TypeHelpers.ToVector3(marker.Bounds) * refScale;
            // Authored rotation is in degrees and is converted to radians for the Box. A missing
            // rotation is treated as zero on all axes.
            var rotation = TypeHelpers.ToVector3(marker.Rotation ?? [0.0f, 0.0f, 0.0f]) *
                MathF.PI / 180.0f;
            operationStartTriggerBox = new Box(
                operationStartTriggerPosition,
                authoredExtents.X,
                authoredExtents.Y,
                Math.Max(16.0f, authoredExtents.Z),
                rotation.X,
                rotation.Y,
                rotation.Z);

            Logging.Write(LogLevel.Information,
                "DailyOps_Mode01: operation start uses {0} ref {1} ({2}) at {3}, bounds {4}",
                OperationStartTriggerAliasName, TypeHelpers.ToHex(operationStartTriggerRef),
                WorldState.ESM.GetRawNode(marker.Reference)?.EditorId, operationStartTriggerPosition, authoredExtents);
        }

        /// <summary>
        /// Finds the live trigger object once it exists in the instance, readies its bounds and
        /// hooks its activation. The cached result stops a second subscription. Until the object
        /// exists this returns null and callers use the authored box.
        /// </summary>
        private TesObject? ResolveOperationStartTriggerObject()
        {
            if (operationStartTriggerObject != null || operationStartTriggerRef == 0)
            {
                return operationStartTriggerObject;
            }

            TesObject? trigger = WorldState.ObjectManager.GetByOriginalFormId(operationStartTriggerRef, instancedCellId & 0xFFFFC000);
            if (trigger == null)
            {
                return null;
            }

            trigger.EnsureBoundsAndTriggerRegistered();
            trigger.OnActivated += HandleOperationStartTriggerActivated;
            operationStartTriggerObject = trigger;
            return trigger;
        }

        private void HandleOperationStartTriggerActivated(TesObject trigger, Actor activator)
        {
            // Ignored once started, for actors off the roster, and for actors whose quest sequence
            // does not match this run.
            if (operationStarted || activator == null || !ContainsPlayer(activator.EntityId) ||
                !TryGetQuestSequence(activator, out uint sequence))
            {
                return;
            }

            Logging.Write(LogLevel.Information,
                "DailyOps_Mode01: player {0} triggered {1} {2} for quest instance {3}",
                TypeHelpers.ToHex(activator.EntityId), OperationStartTriggerAliasName,
                TypeHelpers.ToHex(trigger.EntityId), questInstanceId);
            StartQuest();
        }

        /// <summary>
        /// Checked every Tick until the run starts. The live object's trigger box is preferred over
        /// the authored one, and each player position is wrapped into the trigger origin's cell
        /// frame before the containment test. The first qualifying player starts the run.
        /// </summary>
        private void TryStartOperationAtAuthoredTrigger()
        {
            if (operationStarted || operationStartTriggerRef == 0 || operationStartTriggerBox == null)
            {
                return;
            }

            TesObject? trigger = ResolveOperationStartTriggerObject();
            Box triggerBox = trigger?.GetTriggerBox() ?? operationStartTriggerBox;
            Vector3 triggerOrigin = trigger?.Position ?? operationStartTriggerPosition;
            foreach (Actor player in playersInDailyOp)
            {
                if (player == null || player.LocationId != instancedCellId ||
                    !triggerBox.Contains(ObjectManager.WrapToCellFrame(player.Position, triggerOrigin)))
                {
                    continue;
                }
                QuestInstance? playerQuest = player.GetQuestInstance(QuestIndex);
                if (playerQuest == null || playerQuest.QuestSequence != questInstanceId)
                {
                    continue;
                }

                Logging.Write(LogLevel.Information,
                    "DailyOps_Mode01: player {0} entered AmbientEWSTrigger box {1} for quest instance {2}",
                    TypeHelpers.ToHex(player.EntityId), TypeHelpers.ToHex(operationStartTriggerRef), questInstanceId);
                StartQuest();
                return;
            }
        }

        /// <summary>
        /// Each alias result is stored before the &amp;&amp; combine, so all three aliases are
        /// applied on every attempt even when an earlier one fails.
        /// </summary>
        private void TryApplyArenaObjectLayers()
        {
            bool enemiesApplied = ApplyObjectCollectionAlias("LocationEnemies", false);
            bool disabledApplied = ApplyObjectCollectionAlias("DisableObjects", false);
            bool enabledApplied = ApplyObjectCollectionAlias("EnableObjects", true);
            arenaLayersApplied = enemiesApplied && disabledApplied && enabledApplied;
        }

        /// <summary>
        /// Sets every authored ref under this collection alias's location ref type enabled or
        /// disabled in the instance. Returns true only when at least one ref was found and every
        /// one changed. For example, 4 of 5 changed returns false, and the next retry calls
        /// TrySetInstancedReferenceEnabled on all five again.
        /// </summary>
        private bool ApplyObjectCollectionAlias(string aliasName, bool enabled)
        {
            var member = getQuest?.RefAliases?.FirstOrDefault(
                value => string.Equals(value.Name, aliasName, StringComparison.OrdinalIgnoreCase));
            // The collection is matched to the ref alias by sharing its Id. The location ref type
            // itself comes from the ref alias.
            var collection = member == null
                ? null
                : getQuest.RefCollectionAliases?.FirstOrDefault(value => value.Id == member.Id);
            if (collection == null || member?.AliasLocationRefType is not { } type || type == 0)
            {
                Logging.Write(LogLevel.Warning,
                    "DailyOps_Mode01: quest {0} has no usable {1} collection alias/member ALRT",
                    TypeHelpers.ToHex(QuestFormID), aliasName);
                return false;
            }

            // Limit the refs to the arena's parent cell so shared location ref types
            // do not touch objects that belong to other cells.
            if (arenaParentCell == 0)
            {
                arenaParentCell = ResolveArenaCell(WorldState, displayLocationId)?.FormID ?? 0;
            }
            // Duplicate ref ids are dropped so that one ref is not counted twice against
            // targetRefs.Count.
            var targetRefs = WorldState.DataService.GetLocationRefTypeMarkers(displayLocationId, type)
                .Distinct()
                .Where(refId => arenaParentCell == 0 || WorldState.ESM.GetRawNode(refId)?.ParentObjectFormId == arenaParentCell)
                .ToList();
            int changed = 0;
            foreach (uint refId in targetRefs)
            {
                // A failing ref is logged and counted as unchanged. The loop carries on with the
                // remaining refs.
                try
                {
                    if (WorldState.CellManager.TrySetInstancedReferenceEnabled(instancedCellId, refId, enabled))
                    {
                        changed++;
                    }
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Warning,
                        "DailyOps_Mode01: collection alias {0} failed on ref {1} in instance {2}: {3}",
                        aliasName, TypeHelpers.ToHex(refId), TypeHelpers.ToHex(instancedCellId), ex);
                }
            }

            Logging.Write(LogLevel.Information,
                "DailyOps_Mode01: collection alias {0} ({1}, LCRT {2}) set enabled={3} on {4}/{5} refs in instance {6}",
                aliasName,
                collection.Id,
                TypeHelpers.ToHex(type),
                enabled,
                changed,
                targetRefs.Count,
                TypeHelpers.ToHex(instancedCellId));
            return targetRefs.Count > 0 && changed == targetRefs.Count;
        }

        /// <summary>
        /// Shared by both uplinks through ref parameters, so Tick passes the alpha or bravo fields
        /// plus that uplink's objective, activator objective, announcement and sound.
        /// </summary>
        private void TickUplinkProgress(ref byte progress, ref bool charging, ref bool objectiveComplete,
            short objective, uint activatorObjective,
            FormIndexLists.MessagesForms announce, FormIndexLists.SoundDescriptors sound)
        {
            // Math.Min keeps the byte from wrapping. At 250 the next step gives 255 and completes,
            // and once at 255 the value stays there.
            progress = (byte)Math.Min(byte.MaxValue, progress + 5);
            bool complete = progress == byte.MaxValue;

            // Every charge step sends the new progress value to each matching player, together
            // with the same HUD text variable used when the charge started.
            foreach (Actor player in playersInDailyOp.ToArray())
            {
                if (!TryGetQuestSequence(player, out uint sequence))
                {
                    continue;
                }
                QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    player, sequence, QuestIndex,
                    new List<short> { 4, 1 }, new List<short> { objective, objective }, new List<short> { 1, 1 },
                    0, false, 0, null, progress, false, true);
                QuestService.SetHUDQuestText(
                    sequence, QuestIndex, player.Session, ushort.MaxValue, 0x7f72, 0, 0, null,
                    new List<TextVarVal> { new() { Id = 0, Value = 1.0f } }, null, (ushort)objective);
            }

            if (!complete)
            {
                return;
            }

            // Clearing charging ends the caller's trigger flag, so Tick stops calling this method
            // for that uplink.
            charging = false;
            objectiveComplete = true;
            // Sets the uplink object's synced state to 5, completes the objective with progress
            // 255 and announces it. Then it tries to start objective 300, which succeeds only
            // after the second uplink.
            SetObjectiveObjectState(activatorObjective, 5);
            BroadcastObjectiveCompleted(objective, progress);
            foreach (Actor player in playersInDailyOp.ToArray())
            {
                if (TryGetQuestSequence(player, out uint sequence))
                {
                    WorldState.ShowQPAnnounceOne(player.Session, announce, sound);
                }
            }
            Logging.Write(LogLevel.Information,
                "DailyOps_Mode01: objective {0} reached progress 255 and completed for quest instance {1}",
                objective,
                questInstanceId);
            TryStartObjective300();
        }

        /// <summary>
        /// Starts objective 300 only when both uplinks are complete and no later objective has
        /// begun. The first uplink to finish returns here without effect.
        /// </summary>
        private void TryStartObjective300()
        {
            if (objective300Active || objective310Active || objective390Active || objective490Active ||
                !alphaComplete || !bravoComplete)
            {
                return;
            }

            // Both uplinks are complete; stop the ambient waves.
            wavesActive = false;
            objective300Active = true;
            BroadcastObjectiveStarted(300);
            BroadcastDailyOpTargets();
            Logging.Write(LogLevel.Information,
                "DailyOps_Mode01: objectives 190 and 290 complete; started objective 300 for quest instance {0}",
                questInstanceId);
        }

        private void TryEnterActivator03()
        {
            // Skipped when objective 300 is not active or when the marker or radius could not be
            // resolved.
            if (!objective300Active || activator03MarkerRef == 0 || activator03Radius <= 0.0f)
            {
                return;
            }

            // Squared distances avoid square roots. A radius of 512 compares against 262144.
            float radiusSquared = activator03Radius * activator03Radius;
            foreach (Actor player in playersInDailyOp.ToArray())
            {
                if (!TryGetQuestSequence(player, out _) || player.LocationId != instancedCellId)
                {
                    continue;
                }
                if (Vector3.DistanceSquared(player.Position, activator03Marker) > radiusSquared)
                {
                    continue;
                }

                // The first player inside the radius completes 300 and starts 310, and the loop
                // stops, so only one player triggers it.
                objective300Active = false;
                BroadcastObjectiveCompleted(300);

                StartObjective310();
                Logging.Write(
                    LogLevel.Information,
                    "DailyOps_Mode01: player {0} entered Activator03 marker {1}; objective 300 completed",
                    TypeHelpers.ToHex(player.EntityId),
                    TypeHelpers.ToHex(activator03MarkerRef));
                return;
            }
        }

        private void StartObjective310()
        {
            if (objective310Active || objective390Active || objective490Active)
            {
                return;
            }

            objective310Active = true;
            // The timer is preset at or above the one-second retry threshold, so a failed spawn
            // below is retried on the next TickWaves.
            encounterSpawnRetryTimer = WaveSpawnIntervalSeconds;
            BroadcastObjectiveStarted(310);
            BroadcastDailyOpTargets();
            TrySpawnObjective310Enemies();
        }

        private void TrySpawnObjective310Enemies()
        {
            if (!objective310Active || objective310EnemiesSpawned)
            {
                return;
            }

            // Scales with the roster size: 1 player gives 3, 2 give 6, 5 give 15, which is clamped
            // to 12, and an empty roster still gives 3 through Math.Max(1, …).
            int count = Math.Clamp(Math.Max(1, playersInDailyOp.Count) * EnemiesPerPlayer, EnemiesPerPlayer,
                MaxLivingEnemies);
            for (int i = 0; i < count; i++)
            {
                // Spawns around the EWSModule03 ring, or around the Activator03 marker when that
                // module has no resolved center.
                Actor? enemy = SpawnEnemy(RandomSpawnPoint("EWSModule03", activator03Marker), false);
                if (enemy != null)
                {
                    enemy.QuestIndex = QuestIndex;
                    enemy.QuestInstance = questInstanceId;
                    objective310Enemies.Add(enemy.EntityId);
                    EngageNearestPlayer(enemy);
                }
            }

            // Even one successful spawn counts as spawned and ends the retries. The objective then
            // only needs the enemies that did spawn to die.
            objective310EnemiesSpawned = objective310Enemies.Count > 0;
            if (objective310EnemiesSpawned)
            {
                BroadcastDailyOpTargets();
                Logging.Write(LogLevel.Information,
                    "DailyOps_Mode01: spawned {0} objective 310 enemies for quest instance {1}",
                    objective310Enemies.Count, questInstanceId);
            }
            else
            {
                Logging.Write(LogLevel.Warning,
                    "DailyOps_Mode01: could not spawn objective 310 enemies; will retry for quest instance {0}",
                    questInstanceId);
            }
        }

        /// <summary>
        /// Runs the enemy side of the run each Tick. It prunes dead ambient enemies and retargets
        /// idle ones every three seconds. It also drives the 310 enemies, the 390 boss and the
        /// ambient top-up, in that order.
        /// </summary>
        private void TickWaves(float dt)
        {
            if (complete)
            {
                return;
            }

            // Ids that are unknown to ActorManager count as dead here, so despawned enemies also
            // leave the set.
            livingEnemies.RemoveWhere(id => !IsAlive(id));
            engageRetargetTimer += dt;
            if (engageRetargetTimer >= EngageRetargetSeconds)
            {
                engageRetargetTimer = 0.0f;
                // The boss is retargeted only after bossSpawned, because bossActorId is not valid
                // before that.
                EngageIdleEnemies(livingEnemies);
                EngageIdleEnemies(objective310Enemies);
                if (bossSpawned)
                {
                    EngageIdleEnemies(new[] { bossActorId });
                }
            }

            if (objective310Active)
            {
                if (!objective310EnemiesSpawned)
                {
                    encounterSpawnRetryTimer += dt;
                    if (encounterSpawnRetryTimer >= EncounterSpawnRetrySeconds)
                    {
                        encounterSpawnRetryTimer = 0.0f;
                        TrySpawnObjective310Enemies();
                    }
                }
                else
                {
                    // Dead ids are collected before removal, because the set cannot be changed
                    // while the Where query is enumerating it.
                    uint[] defeated = objective310Enemies.Where(id => !IsAlive(id)).ToArray();
                    foreach (uint id in defeated)
                    {
                        objective310Enemies.Remove(id);
                    }

                    if (objective310Enemies.Count == 0)
                    {
                        // Returns right after starting 390 so this tick neither checks the freshly
                        // spawned boss nor tops up ambient waves.
                        StartObjective390();
                        return;
                    }

                    // Targets are rebroadcast only when someone died, so the 310 marker list
                    // shrinks as enemies fall.
                    if (defeated.Length > 0)
                    {
                        BroadcastDailyOpTargets();
                    }
                }
            }

            if (objective390Active)
            {
                if (!bossSpawned)
                {
                    encounterSpawnRetryTimer += dt;
                    if (encounterSpawnRetryTimer >= EncounterSpawnRetrySeconds)
                    {
                        encounterSpawnRetryTimer = 0.0f;
                        TrySpawnBoss();
                    }
                }
                else if (!IsAlive(bossActorId))
                {
                    CompleteObjective390AndStart490();
                    return;
                }
            }

            // TryStartObjective300 clears wavesActive, so ambient top-ups stop once both uplinks
            // finish. Enemies already in livingEnemies are still retargeted above.
            if (!wavesActive || activeAmbientSpawnCenter == null || waveKeywordForm == 0)
            {
                return;
            }

            // Enemy count tracks players: three alive when solo, up to twelve,
            // topped up by at most three per wave tick.
            waveSpawnTimer += dt;
            if (waveSpawnTimer < WaveSpawnIntervalSeconds)
            {
                return;
            }
            waveSpawnTimer = 0;

            // Target minus living, capped at three per tick. With 2 players the target is 6: if 2
            // are alive the deficit is min(4, 3) = 3, and if 7 are alive it is −1, so the loop
            // below does not run.
            int deficit = Math.Min(
                Math.Clamp(Math.Max(1, playersInDailyOp.Count) * EnemiesPerPlayer, EnemiesPerPlayer,
                    MaxLivingEnemies) - livingEnemies.Count,
                EnemiesPerWaveTick);
            for (int i = 0; i < deficit; i++)
            {
                Actor? m = SpawnEnemy(RandomSpawnPoint(activeAmbientSpawnCenter), false);
                if (m != null)
                {
                    livingEnemies.Add(m.EntityId);
                    EngageNearestPlayer(m);
                }
            }
        }

        /// <summary>
        /// Order matters here. The 310 flag is cleared first so the rebroadcast drops the 310
        /// markers. Then 310 is completed and 390 started, the boss spawn is attempted, and the
        /// boss announcement plays.
        /// </summary>
        private void StartObjective390()
        {
            if (!objective310Active || objective390Active || objective490Active)
            {
                return;
            }

            objective310Active = false;
            BroadcastDailyOpTargets();
            BroadcastObjectiveCompleted(310);
            objective390Active = true;
            encounterSpawnRetryTimer = WaveSpawnIntervalSeconds;
            BroadcastObjectiveStarted(390);
            TrySpawnBoss();
            foreach (Actor player in playersInDailyOp.ToArray())
            {
                if (TryGetQuestSequence(player, out uint sequence))
                {
                    WorldState.ShowQPAnnounceOne(player.Session,
                        FormIndexLists.MessagesForms.AttackingTheMainAreaGrabTheLootQPMessage,
                        FormIndexLists.SoundDescriptors.DailyOps_BossSpawned);
                }
            }
        }

        private void TrySpawnBoss()
        {
            if (!objective390Active || bossSpawned)
            {
                return;
            }

            // Spawned around the EWSModule04 ring, or the Activator03 marker when that module is
            // not resolved. A failure leaves bossSpawned false so TickWaves retries every second.
            Actor? boss = SpawnEnemy(RandomSpawnPoint("EWSModule04", activator03Marker), true);
            if (boss == null)
            {
                Logging.Write(LogLevel.Warning,
                    "DailyOps_Mode01: could not spawn objective 390 boss; will retry for quest instance {0}",
                    questInstanceId);
                return;
            }

            bossActorId = boss.EntityId;
            bossSpawned = true;
            boss.QuestIndex = QuestIndex;
            boss.QuestInstance = questInstanceId;
            // The boss is set always-active before it engages. EngageNearestPlayer repeats this
            // only when a player is available.
            boss.AI.SetAlwaysActive(true);
            EngageNearestPlayer(boss);
            BroadcastDailyOpTargets();
            Logging.Write(LogLevel.Information,
                "DailyOps_Mode01: spawned objective 390 boss {0} for quest instance {1}",
                TypeHelpers.ToHex(bossActorId), questInstanceId);
        }

        /// <summary>
        /// Finishes the boss objective exactly once. Setting complete stops TickWaves for good,
        /// objective 490 starts, and each matching player is paid and shown the return
        /// announcement.
        /// </summary>
        private void CompleteObjective390AndStart490()
        {
            if (!objective390Active || objective490Active)
            {
                return;
            }

            objective390Active = false;
            BroadcastDailyOpTargets();
            BroadcastObjectiveCompleted(390);
            objective490Active = true;
            complete = true;
            wavesActive = false;
            BroadcastObjectiveStarted(490);

            // Milliseconds converted to seconds. A start at 120000 ms with the current time at
            // 1020000 ms gives 900 s. A start timestamp of zero gives float.MaxValue.
            float elapsedSeconds = operationStartedAtMs == 0
                ? float.MaxValue
                : (WorldState.Timestamp - operationStartedAtMs) / 1000.0f;
            foreach (Actor player in playersInDailyOp.ToArray())
            {
                if (TryGetQuestSequence(player, out uint sequence))
                {
                    GrantCompletionRewards(player, sequence, elapsedSeconds);
                    WorldState.ShowQPAnnounceOne(player.Session,
                        FormIndexLists.MessagesForms.BossIsDeadReturnToDropPodQP_Announce,
                        FormIndexLists.SoundDescriptors.DailyOps_BravoUplinkComplete);
                }
            }

            Logging.Write(LogLevel.Error,
                "DailyOps_Mode01: boss {0} died after {1:F0}s; objective 390 completed and objective 490 started in arena {2}",
                TypeHelpers.ToHex(bossActorId), elapsedSeconds, TypeHelpers.ToHex(displayLocationId));
        }

        private ulong DailyRewardTierClaimKey(uint tierActorValue)
        {
            // The cast keeps only the low 16 bits of the tier actor value when the claim key is
            // formed.
            return Server76.Logic.StoryTeller.DailyReputationRewards.ClaimKey(QuestFormID, (ushort)tierActorValue);
        }

        /// <summary>
        /// Zeroes each tier actor value not yet claimed in the current reset day. A claim recorded
        /// for day 10 is kept while the current day is 10 and reset once it becomes 11. Values
        /// already at zero are not written.
        /// </summary>
        private void RefreshDailyRewardTiers(Actor player)
        {
            if (player == null)
            {
                return;
            }

            int currentDay = Server76.Logic.StoryTeller.DailyReputationRewards.ResetDay(DateTime.UtcNow);
            foreach (uint tierActorValue in DailyRewardTierActorValues)
            {
                if (player.DailyReputationClaims.TryGetValue(DailyRewardTierClaimKey(tierActorValue), out int claimedDay) &&
                    claimedDay >= currentDay)
                {
                    continue;
                }

                if (ReadActorValue(player, tierActorValue) != 0.0f)
                {
                    player.SetActorValue(tierActorValue, 0.0f);
                }
            }
        }

        /// <summary>
        /// Converts the typed actor value to a float. A bool becomes 1 or 0, and any other type or
        /// a null result reads as 0, so a missing value counts as unset.
        /// </summary>
        private static float ReadActorValue(Actor actor, uint actorValue)
        {
            return actor.GetActorValue(actorValue) switch
            {
                BaseComponentTypes.FloatActorValue value => value.Value,
                BaseComponentTypes.ShortActorValue value => value.Value,
                BaseComponentTypes.BoolActorValue value => value.Value ? 1.0f : 0.0f,
                _ => 0.0f
            };
        }

        /// <summary>
        /// Pays the stage 390 reward rows to one player. It uses the first log entry that has rows
        /// and evaluates each row's conditions with the player as subject and the run time as
        /// questTimerSeconds. Items, legendaries, XP and currency are granted per passing row. The
        /// inventory difference becomes the reward popup, and a save is requested even when nothing
        /// was paid.
        /// </summary>
        private void GrantCompletionRewards(Actor player, uint sequence, float elapsedSeconds)
        {
            if (player?.Session == null || player.Inventory == null)
            {
                return;
            }

            var reward = getQuest?.Stages?.FirstOrDefault(stage => stage.StageIndex == CompletionRewardStage)
                ?.LogEntries?.FirstOrDefault(value => value.RewardRows.Count > 0);
            if (reward == null)
            {
                Logging.Write(LogLevel.Warning, "DailyOps_Mode01: quest {0} stage {1} has no reward rows; nothing paid",
                    TypeHelpers.ToHex(QuestFormID), CompletionRewardStage);
                return;
            }

            // Reset tier values left over from a previous day before the reward row
            // conditions are checked.
            RefreshDailyRewardTiers(player);

            StoryManagerEventData eventData = new()
            {
                actor = player,
                targetActor = player,
                subjectRefId = player.EntityId,
                questTimerSeconds = elapsedSeconds
            };
            int playerLevel = Actor.NormalizePlayerLevel(player.Session.PlayerSession?.Level ?? 1);
            // A snapshot of stack counts keyed by SerializeID, compared afterwards to list only
            // what this payout added.
            var before = player.Inventory.GetAllItems().ToDictionary(item => item.SerializeID, item => item.Count);
            var currencies = new List<CurrencyItem>();
            uint xp = 0;
            int dailyResetDay = Server76.Logic.StoryTeller.DailyReputationRewards.ResetDay(DateTime.UtcNow);
            var paidRows = new List<string>();
            for (int index = 0; index < reward.RewardRows.Count; index++)
            {
                var row = reward.RewardRows[index];
                if (!WorldState.StoryManager.CheckConditions(row.Conditions, eventData, 0, passUnsupported: false))
                {
                    continue;
                }

                foreach (var item in row.RewardedItems.Where(value => value.Item != 0 && value.Count != 0))
                {
                    WorldState.Inventories.AddRewardedItem(player, item.Item, (int)Math.Min(item.Count, int.MaxValue));
                }

                if (row.LegendaryRewardList != 0)
                {
                    // The authored rank is clamped to 1–3. With a random rank the draw is
                    // Random(1, rank + 1), the same bound style as the Random(0, Count) list
                    // indexing used elsewhere.
                    int rank = Math.Clamp((int)row.LegendaryRewardRank, 1, 3);
                    if (row.LegendaryRankRandom)
                    {
                        rank = Server76.Common.MersenneRandom.Random(1, rank + 1);
                    }
                    WorldState.Inventories.GrantLegendaryItem(
                        player.EntityId, row.LegendaryRewardList, rank, playerLevel, player);
                }

                // Each row is capped at 30000 XP, and the sum is capped again at 30000 after the
                // loop.
                xp += RewardAmount(row.XpAmountGlobal, row.XpAmount, 30000);
                uint currency = row.RewardCurrency ?? 0;
                // The amount comes only from the currency global, since no literal is passed. It
                // is rounded and clamped to 0x3fff, which is 16383.
                uint amount = RewardAmount(row.CurrencyAmountGlobal, null, 0x3fff);
                if (currency != 0 && amount > 0)
                {
                    // Currency 15 is paid through ModifyCaps. An empty entry is created first when
                    // the player's currency list lacks it.
                    if (currency == 15)
                    {
                        // Caps are paid through the inventory cap path.
                        if (!WorldState.Inventories.GetCurrencies(player.EntityId, true).ContainsKey(currency))
                        {
                            WorldState.Inventories.AddCurrency(player.EntityId, currency, 0);
                        }
                        player.Inventory.ModifyCaps(player.Session, (int)amount);
                    }
                    else
                    {
                        WorldState.Inventories.AddCurrency(player.EntityId, currency, amount);
                    }
                    currencies.Add(new CurrencyItem
                    {
                        currencyID = currency,
                        currencyAmount = amount
                    });
                }

                // A row marks a tier when one of its function-14 conditions names a tier actor
                // value as its first parameter. Paying it sets that value to 1 and records today's
                // reset day as the claim.
                uint tierActorValue = row.Conditions
                    .Where(condition => condition.Function == 14)
                    .Select(condition => condition.Paramone)
                    .FirstOrDefault(actorValue => DailyRewardTierActorValues.Contains(actorValue));
                if (tierActorValue != 0)
                {
                    player.SetActorValue(tierActorValue, 1.0f, true, 0.0f, 0.0f, 0f, 1);
                    player.DailyReputationClaims[DailyRewardTierClaimKey(tierActorValue)] = dailyResetDay;
                }
                paidRows.Add(tierActorValue == 0
                    ? $"row {index}"
                    : WorldState.ESM?.GetRawNode(tierActorValue)?.EditorId ?? TypeHelpers.ToHex(tierActorValue));
            }

            xp = Math.Min(xp, 30000U);
            if (xp > 0)
            {
                WorldState.Progression.ApplyXP(player.Session, (int)xp, XPSource.Quest);
            }

            // Only stacks that grew are listed, each with its increase. A stack going from 2 to 5
            // reports 3, and a new handle absent from the snapshot reports its full count.
            List<RewardItem> rewards = player.Inventory.GetAllItems()
                .Where(item => item.Count > (before.TryGetValue(item.SerializeID, out uint old) ? old : 0U))
                .Select(item => new RewardItem
                {
                    itemHandle = item.SerializeID,
                    itemID = item.ItemFormID,
                    numOfRewardedItems = item.Count - (before.TryGetValue(item.SerializeID, out uint old) ? old : 0U)
                })
                .ToList();

            // The popup and the stage 390 invoke carrying the rewards are sent only when something
            // was paid. They use getFlags plus the popup and native-reward flags.
            if (rewards.Count > 0 || currencies.Count > 0 || xp > 0)
            {
                QuestFlags flags = getFlags | QuestFlags.CallRewardPopup | QuestFlags.PlayerNativeReward;
                QuestService.DeliverRewardPopup(player, () =>
                {
                    QuestService.InvokeQuest(player, sequence, QuestIndex, CompletionRewardStage, flags, 0,
                        11, 1, 0, false, true, 0, 0, ushort.MaxValue, new List<Alias>(), false, 0, false, null,
                        rewards, currencies, null, null, xp);
                });
            }
            WorldState.RequestPlayerSave(player, "DailyOps reward", 2.0);

            Logging.Write(LogLevel.Information,
                "DailyOps_Mode01: player {0} finished in {1:F0}s; paid [{2}]: {3} XP, {4} item stack(s), {5} currency row(s)",
                TypeHelpers.ToHex(player.EntityId), elapsedSeconds, string.Join(", ", paidRows), xp, rewards.Count, currencies.Count);
        }

        /// <summary>
        /// A non-zero global form overrides the literal when the global is found. The result is
        /// rounded and clamped to 0..maximum, so 2.6 gives 3, −5 gives 0 and 40000 with a maximum
        /// of 30000 gives 30000.
        /// </summary>
        private uint RewardAmount(uint? globalForm, float? literal, int maximum)
        {
            float value = literal ?? 0;
            if (globalForm is { } form && form != 0)
            {
                value = WorldState.DataService.Get<Server76.Logic.ESM.Signatures.GLOB>(form)?.Fltv ?? value;
            }

            return (uint)Math.Clamp(MathF.Round(value), 0, maximum);
        }

        private void BroadcastDailyOpTargets()
        {
            foreach (Actor player in playersInDailyOp.ToArray())
            {
                SendDailyOpTargets(player);
            }
        }

        /// <summary>
        /// Rebuilds the player's complete target list from current state each call. Anything in
        /// TrackedObjectiveIds that is not rebuilt is sent as removed. For example, after 90 and
        /// 100 are activated the list holds only 200, and 90, 100, 300, 310 and 390 are removed.
        /// </summary>
        private void SendDailyOpTargets(Actor player)
        {
            if (!TryGetQuestSequence(player, out uint sequence))
            {
                return;
            }

            List<LargeDataQuestTargetUpdate.Target> targets = new();
            if (!IsObjectiveObjectActivated(90))
            {
                TryAddObjectiveObjectTarget(targets, sequence, 90);
            }
            else
            {
                // Once the signal repeater is activated, point only to the uplinks
                // that have not been activated yet.
                if (!IsObjectiveObjectActivated(100))
                {
                    TryAddObjectiveObjectTarget(targets, sequence, 100);
                }
                if (!IsObjectiveObjectActivated(200))
                {
                    TryAddObjectiveObjectTarget(targets, sequence, 200);
                }
            }
            if (objective300Active && activator03MarkerRef != 0)
            {
                var marker = WorldState.ObjectManager.GetByOriginalFormId(activator03MarkerRef, instancedCellId & 0xFFFFC000);
                // Falls back to the authored marker ref id and position when no live object is
                // found in the instance.
                uint markerEntity = marker?.EntityId ?? activator03MarkerRef;
                var markerPosition = marker?.Position ?? activator03Marker;
                targets.Add(BuildTarget(sequence, 300, markerEntity, markerPosition,
                    questItem: true, radius: (uint)Math.Max(0.0f, activator03Radius)));
            }

            List<LargeDataQuestTargetUpdate.TargetRef> objective310Refs = new();
            if (objective310Active)
            {
                foreach (uint enemyId in objective310Enemies)
                {
                    if (WorldState.ActorManager.TryGetActor(enemyId, out Actor? enemy) && enemy != null &&
                        !enemy.IsDead)
                    {
                        objective310Refs.Add(BuildTargetRef(enemy.EntityId, enemy.Position, false));
                    }
                }
            }

            // All living 310 enemies share one target entry with several refs. The entry is added
            // only when at least one is alive.
            if (objective310Refs.Count > 0)
            {
                targets.Add(new LargeDataQuestTargetUpdate.Target
                {
                    TargetInstanceID = (ushort)sequence,
                    cFlags = 0x80,
                    _Radius = 0,
                    TargetRefsSize = (ushort)objective310Refs.Count,
                    TargetRefs = objective310Refs,
                    _QuestKey = BuildQuestKey(sequence, 310)
                });
            }

            if (objective390Active && bossSpawned &&
                WorldState.ActorManager.TryGetActor(bossActorId, out Actor? boss) && boss != null && !boss.IsDead)
            {
                targets.Add(BuildTarget(sequence, 390, boss.EntityId, boss.Position, false));
            }

            // Every target built above has a quest key, so the ! dereference holds for this list.
            HashSet<ushort> activeObjectives = targets.Select(target => target._QuestKey!.ObjectiveIndex).ToHashSet();
            List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = TrackedObjectiveIds
                .Where(objective => !activeObjectives.Contains(objective))
                .Select(objective => BuildRemovedTarget(sequence, objective))
                .ToList();

            QuestService.UpdateQuestTargetList(player.Session, targets, removedTargets);
        }

        /// <summary>
        /// Returns false when the objective never materialized, so a missing repeater keeps
        /// objective 90 pending in the targets.
        /// </summary>
        private bool IsObjectiveObjectActivated(uint objective)
        {
            QuestObjects? objects = objectiveQuestObjects.Values.FirstOrDefault(value => value.LinkedObjective == objective);
            return objects != null && activatedObjectiveObjects.Contains(objects.questObject);
        }

        private void TryAddObjectiveObjectTarget(
            List<LargeDataQuestTargetUpdate.Target> targets, uint sequence, ushort objective)
        {
            QuestObjects? objects = objectiveQuestObjects.Values.FirstOrDefault(value => value.LinkedObjective == objective);
            if (objects == null || !monitoredObjectiveObjects.TryGetValue(objects.questObject, out TesObject? target))
            {
                return;
            }

            targets.Add(BuildTarget(sequence, objective, target.EntityId, target.Position, questItem: true));
        }

        /// <summary>
        /// Builds a single-ref target. The sequence is narrowed to ushort for TargetInstanceID,
        /// while BuildQuestKey keeps the full uint value.
        /// </summary>
        private LargeDataQuestTargetUpdate.Target BuildTarget(uint sequence,
            ushort objective,
            uint entityId,
            Vector3 position,
            bool questItem,
            uint radius = 0)
        {
            return new LargeDataQuestTargetUpdate.Target
            {
                TargetInstanceID = (ushort)sequence,
                cFlags = 0x80,
                _Radius = radius,
                TargetRefsSize = 1,
                TargetRefs = new List<LargeDataQuestTargetUpdate.TargetRef>
                {
                    BuildTargetRef(entityId, position, questItem)
                },
                _QuestKey = BuildQuestKey(sequence, objective)
            };
        }

        /// <summary>
        /// The same entity id fills all three tracking fields. The fallback coordinates keep only X
        /// and Y of the position.
        /// </summary>
        private static LargeDataQuestTargetUpdate.TargetRef BuildTargetRef(
            uint entityId, Vector3 position, bool questItem)
        {
            return new LargeDataQuestTargetUpdate.TargetRef
            {
                Target = entityId,
                LocalTrackingTarget = entityId,
                WorldTrackingTarget = entityId,
                FallbackCoords = new Vector2(position.X, position.Y),
                QuestItem = questItem,
                Flags = 0x10
            };
        }

        /// <summary>
        /// Removes every tracked objective target for this player. It is a no-op once the player's
        /// sequence no longer matches, which is why ActorExitQuest calls it first.
        /// </summary>
        private void ClearDailyOpTargets(Actor player)
        {
            if (!TryGetQuestSequence(player, out uint sequence))
            {
                return;
            }

            QuestService.UpdateQuestTargetList(player.Session,
                new List<LargeDataQuestTargetUpdate.Target>(),
                TrackedObjectiveIds.Select(objective => BuildRemovedTarget(sequence, objective)).ToList());
        }

        private LargeDataQuestTargetUpdate.RemovedTarget BuildRemovedTarget(uint sequence, ushort objective)
        {
            return new LargeDataQuestTargetUpdate.RemovedTarget
            {
                TargetInstanceID = (ushort)sequence,
                _QuestKey = BuildQuestKey(sequence, objective)
            };
        }

        private QuestKey BuildQuestKey(uint sequence, ushort objective)
        {
            return new QuestKey
            {
                QuestIndex = QuestIndex,
                QuestInstanceID = sequence,
                ObjectiveIndex = objective
            };
        }

        /// <summary>
        /// Sends the single-then-paired start events and the HUD text for an objective to every
        /// matching roster member.
        /// </summary>
        private void BroadcastObjectiveStarted(short objective)
        {
            foreach (Actor player in playersInDailyOp.ToArray())
            {
                if (TryGetQuestSequence(player, out uint sequence))
                {
                    QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                        player, sequence, QuestIndex, new List<short> { 4 }, new List<short> { objective },
                        new List<short> { 1 }, 0, false, 0, null, 255, false, true);
                    QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                        player, sequence, QuestIndex, new List<short> { 4, 1 },
                        new List<short> { objective, objective }, new List<short> { 1, 1 }, 0, false, 0, null,
                        255, false, true);
                    QuestService.SetHUDQuestText(sequence, QuestIndex, player.Session, ushort.MaxValue,
                        0x7f72, 0, 0, null, null, null, (ushort)objective);
                }
            }
        }

        /// <summary>
        /// Progress defaults to 0. The uplinks pass 255 so the completed objective reports a full
        /// bar.
        /// </summary>
        private void BroadcastObjectiveCompleted(short objective, byte progress = 0)
        {
            foreach (Actor player in playersInDailyOp.ToArray())
            {
                if (TryGetQuestSequence(player, out uint sequence))
                {
                    QuestService.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                        player, sequence, QuestIndex, new List<short> { 3 }, new List<short> { objective },
                        new List<short> { 3 }, 0, false, 0, null, progress, false, true);
                }
            }
        }

        /// <summary>
        /// The membership test used by most sends: the player needs a session and this quest with a
        /// sequence equal to questInstanceId. The out value is 0 whenever false is returned.
        /// </summary>
        private bool TryGetQuestSequence(Actor player, out uint sequence)
        {
            sequence = 0;
            if (player?.Session == null)
            {
                return false;
            }

            var playerQuest = player.GetQuestInstance(QuestIndex);
            if (playerQuest == null || playerQuest.QuestSequence != questInstanceId)
            {
                return false;
            }

            sequence = playerQuest.QuestSequence;
            return true;
        }

        /// <summary>
        /// Does nothing when the objective has no materialized object.
        /// </summary>
        private void SetObjectiveObjectState(uint linkedObjective, uint state)
        {
            var objects = objectiveQuestObjects.Values.FirstOrDefault(value => value.LinkedObjective == linkedObjective);
            if (objects == null || !monitoredObjectiveObjects.TryGetValue(objects.questObject, out TesObject? target))
            {
                return;
            }

            target.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
            {
                item.CurrentSyncedStates = new List<uint> { state };
            });
        }

        /// <summary>
        /// Switches ambient waves to a new module and spawns the first group at once. Clearing
        /// livingEnemies means enemies left from an earlier module are no longer counted or
        /// retargeted, though they stay in the world.
        /// </summary>
        private void BeginAmbientEncounter(string moduleAlias, Vector3 fallbackCenter)
        {
            activeAmbientSpawnCenter = encounterSpawnCenters.GetValueOrDefault(moduleAlias)
                ?? new EncounterSpawnCenter(moduleAlias, 0, fallbackCenter, 256.0f, 1024.0f);
            wavesActive = true;
            waveSpawnTimer = 0;
            livingEnemies.Clear();

            // Uses the same player-scaled count as objective 310: 3 per player, at least 3 and at
            // most 12.
            int initialCount = Math.Clamp(Math.Max(1, playersInDailyOp.Count) * EnemiesPerPlayer,
                EnemiesPerPlayer, MaxLivingEnemies);
            for (int i = 0; i < initialCount; i++)
            {
                Actor? enemy = SpawnEnemy(RandomSpawnPoint(activeAmbientSpawnCenter), false);
                if (enemy != null)
                {
                    livingEnemies.Add(enemy.EntityId);
                    EngageNearestPlayer(enemy);
                }
            }

            Logging.Write(LogLevel.Information,
                "DailyOps_Mode01: {0} encounter spawned {1}/{2} enemies around marker {3}",
                moduleAlias,
                livingEnemies.Count,
                initialCount,
                TypeHelpers.ToHex(activeAmbientSpawnCenter.MarkerRef));
        }

        /// <summary>
        /// Uses the resolved ring for the module when there is one, otherwise a 256–1024 ring
        /// around the given fallback center.
        /// </summary>
        private Vector3 RandomSpawnPoint(string moduleAlias, Vector3 fallbackCenter)
        {
            EncounterSpawnCenter center = encounterSpawnCenters.GetValueOrDefault(moduleAlias)
                ?? new EncounterSpawnCenter(moduleAlias, 0, fallbackCenter, 256.0f, 1024.0f);
            return RandomSpawnPoint(center);
        }

        // Picks a random point within the maximum radius around the marker and
        // rejects points inside the minimum radius, so creatures do not stack.
        private Vector3 RandomSpawnPoint(EncounterSpawnCenter center)
        {
            // A null center or one at zero falls back to the Activator03 marker, then to the
            // trigger position.
            if (center == null || center.Position == Vector3.Zero)
            {
                return activator03Marker != Vector3.Zero ? activator03Marker : operationStartTriggerPosition;
            }

            // Up to eight tries. A zero candidate or one inside the minimum ring is rejected, for
            // example any point closer than 300 units when the squared minimum is 90000. After
            // eight misses the center itself is used.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                Vector3 candidate = WorldState.WorldSim.RandomPositionAround(
                    center.Position, instancedCellId, center.MaxRadius);
                if (candidate != Vector3.Zero &&
                    Vector3.DistanceSquared(candidate, center.Position) >=
                    center.MinRadius * center.MinRadius)
                {
                    return candidate;
                }
            }

            return center.Position;
        }

        /// <summary>
        /// An id that ActorManager cannot find counts as not alive.
        /// </summary>
        private bool IsAlive(uint id)
        {
            return WorldState.ActorManager.TryGetActor(id, out Actor? actor) && actor != null && !actor.IsDead;
        }

        /// <summary>
        /// Chooses the closest living roster player in the instance by squared distance. With no
        /// such player the enemy is left as it is.
        /// </summary>
        private void EngageNearestPlayer(Actor enemy)
        {
            if (enemy?.AI == null || enemy.IsDead)
            {
                return;
            }

            Actor? player = playersInDailyOp
                .Where(player => player != null && !player.IsDead && player.LocationId == instancedCellId)
                .OrderBy(player => Vector3.DistanceSquared(player.Position, enemy.Position))
                .FirstOrDefault();
            if (player == null)
            {
                return;
            }

            enemy.AI.SetAlwaysActive(true);
            enemy.AI.SetAggression(true);
            // Seed the threat list and the combat target so the enemy engages the
            // nearest player at once.
            enemy.AI.Combat?.RegisterThreat(player, 500.0f);
            enemy.AI.SetCombatTarget(player);
        }

        /// <summary>
        /// An enemy with no combat target or with a dead one counts as idle and is re-engaged. An
        /// enemy already fighting a living target is left alone.
        /// </summary>
        private void EngageIdleEnemies(IEnumerable<uint> enemyIds)
        {
            foreach (uint id in enemyIds)
            {
                if (WorldState.ActorManager.TryGetActor(id, out Actor? enemy) && enemy != null && !enemy.IsDead &&
                    enemy.AI?.Combat?.Target is not { IsDead: false })
                {
                    EngageNearestPlayer(enemy);
                }
            }
        }

        /// <summary>
        /// Picks a creature form from the waves tagged with the configured keyword. A boss uses the
        /// first wave whose editor id contains "Boss" and that wave's first definition. Other
        /// enemies use the first wave without it and a random definition. Each falls back to the
        /// first wave.
        /// </summary>
        private Actor? SpawnEnemy(Vector3 pos, bool boss)
        {
            if (waveKeywordForm == 0)
            {
                return null;
            }

            var waves = WorldState.DangerRoom?.WavesForKeyword(waveKeywordForm);
            if (waves == null || waves.Count == 0)
            {
                return null;
            }

            var wave = boss
                ? waves.FirstOrDefault(w => w.EditorId?.Contains("Boss", StringComparison.OrdinalIgnoreCase) == true) ?? waves[0]
                : waves.FirstOrDefault(w => w.EditorId?.Contains("Boss", StringComparison.OrdinalIgnoreCase) != true) ?? waves[0];
            var defs = wave.Waveencounterdefinitions;
            if (defs == null || defs.Count == 0)
            {
                return null;
            }

            uint form = boss ? defs[0].Spawnreference : defs[Server76.Common.MersenneRandom.Random(0, defs.Count)].Spawnreference;
            return SpawnCreature(form, pos, boss);
        }

        private Actor? SpawnCreature(uint baseFormId, Vector3 pos, bool boss)
        {
            // Plain NPC base data is tried first, then the form is processed as a levelled NPC
            // list.
            var npc = WorldState.DataService.GetNPCBaseData(baseFormId)
                      ?? WorldState.NPCDataHelper.ProcessLevelledNPC(WorldState.ESM?.GetRawLvln(baseFormId),
                          WorldStateService.Appalachia);
            if (npc == null)
            {
                return null;
            }

            FormIndexLists.RaceList race;
            // A failed parse leaves the enum at its default. A template that does not parse falls
            // back to the NPC's own enum value.
            Enum.TryParse("RACE_" + TypeHelpers.ToHex(npc.RaceID), out race);
            FormIndexLists.NPCs npcEnum;
            Enum.TryParse("NPC_" + TypeHelpers.ToHex(npc.FormID), out npcEnum);
            FormIndexLists.NPCs tpl;
            if (!Enum.TryParse("NPC_" + TypeHelpers.ToHex(npc.DefaultTemplateID), out tpl))
            {
                tpl = npcEnum;
            }

            NPCDefinition def = new()
            {
                achrID = 0,
                npcID = npc.FormID,
                npc = npcEnum,
                templateNPC = tpl,
                race = race,
                Name = string.IsNullOrEmpty(npc.FullName) ? npc.ShortName : npc.FullName,
                position = pos,
                rotation = Vector3.Zero,
                spawnlocationCell = instancedCellId,
                realCellID = instancedCellId,
                dialog = new List<ActorDialog>(),
                health = npc.BaseHealth > 0 ? npc.BaseHealth : (boss ? 2000 : 500),
                resourceId = npc.FormID
            };

            return WorldState.NPCDataHelper.BuildNPC(def);
        }

        public bool ContainsPlayer(uint entityId)
        {
            return playersInDailyOp.Any(p => p.EntityId == entityId);
        }

        /// <summary>
        /// Unsubscribes from every objective object and the trigger object, then clears the per-run
        /// maps and sets before the base dispose.
        /// </summary>
        public override void Dispose()
        {
            foreach (TesObject objectiveObject in monitoredObjectiveObjects.Values)
            {
                objectiveObject.OnActivated -= HandleObjectiveActivated;
            }
            if (operationStartTriggerObject != null)
            {
                operationStartTriggerObject.OnActivated -= HandleOperationStartTriggerActivated;
            }
            operationStartTriggerObject = null;
            monitoredObjectiveObjects.Clear();
            objectiveQuestObjects.Clear();
            activatedObjectiveObjects.Clear();
            playersSentOperationStart.Clear();
            privateQuestStatesByPlayer.Clear();
            base.Dispose();
        }

        /// <summary>
        /// Returns the respawn point nearest the player by squared distance. It returns false when
        /// the player is null or no respawn marker resolved.
        /// </summary>
        public bool TryGetRespawn(Actor player, out Vector3 pos, out uint loc)
        {
            pos = Vector3.Zero;
            loc = 0;
            if (player == null || respawnPoints.Count == 0)
            {
                return false;
            }

            var nearest = respawnPoints.OrderBy(r => Vector3.DistanceSquared(r.pos, player.Position)).First();
            pos = nearest.pos;
            loc = nearest.loc;
            return true;
        }
        /// <summary>
        /// Plays one random intro line and then one random repeater-facing line to the player, both
        /// through the dialogue manager in that order.
        /// </summary>
        private void RandomDailyOpIntroDialog(AccountSession session)
        {
            List<uint> introNonRepeaterLines = new()
            {
                6078976U, 6078975U, 6078978U, 6078979U, 6078974U, 6078977U, 6078873U, 6078973U, 6078872U
            };
            List<uint> fixedRepeaterFacingLines = new()
            {
                6078875U, 6078879U, 6078881U, 6078877U, 6078883U, 6078882U, 6078878U, 6078880U,
                6078884U, 6078876U
            };

            int randomNonRepeaterIndex = Server76.Common.MersenneRandom.Random(0, introNonRepeaterLines.Count);
            int randomRepeaterFacingIndex = Server76.Common.MersenneRandom.Random(0, fixedRepeaterFacingLines.Count);

            WorldState.DialogueManager.PlayDialog(
                introNonRepeaterLines[randomNonRepeaterIndex],
                session.ActiveActor.EntityId,
                session.ActiveActor,
                uint.MaxValue);

            WorldState.DialogueManager.PlayDialog(
                fixedRepeaterFacingLines[randomRepeaterFacingIndex],
                session.ActiveActor.EntityId,
                session.ActiveActor,
                uint.MaxValue);
        }
        /// <summary>
        /// Played to each roster member with a session when objective 90 completes.
        /// </summary>
        public void RandomDailyOpFixedRepeaterDialog(AccountSession session)
        {
            List<uint> dailyOpsFixedReapeatorDialogLibrary = new()
            {
                6078890U, 6078886U, 6078888U, 6078891U, 6078889U, 6078887U, 6078893U, 6078894U, 6078895U, 6078892U
            };
            int randomIntroIndex = Server76.Common.MersenneRandom.Random(0, dailyOpsFixedReapeatorDialogLibrary.Count);
            WorldState.DialogueManager.PlayDialog(
                dailyOpsFixedReapeatorDialogLibrary[randomIntroIndex],
                session.ActiveActor.EntityId,
                session.ActiveActor,
                uint.MaxValue);
        }
        /// <summary>
        /// Played when the Alpha uplink starts charging. The Bravo pool below is used for the
        /// second uplink.
        /// </summary>
        public void RandomDailyOpUplink1StartedDialog(AccountSession session)
        {
            List<uint> dailyOpsUplink1DialogLibrary = new()
            {
                6078906U, 6078903U, 6078898U, 6078897U, 6078905U, 6078904U, 6078899U, 6078900U, 6078902U, 6078901U
            };
            int randomIntroIndex = Server76.Common.MersenneRandom.Random(0, dailyOpsUplink1DialogLibrary.Count);
            WorldState.DialogueManager.PlayDialog(
                dailyOpsUplink1DialogLibrary[randomIntroIndex],
                session.ActiveActor.EntityId,
                session.ActiveActor,
                uint.MaxValue);
        }
        public void RandomDailyOpUplink2StartedDialog(AccountSession session)
        {
            List<uint> dailyOpsUplink2DialogLibrary = new()
            {
                6078920U, 6078922U, 6078927U, 6078924U, 6078921U, 6078928U, 6078923U, 6078926U, 6078919U, 6078925U
            };
            int randomIntroIndex = Server76.Common.MersenneRandom.Random(0, dailyOpsUplink2DialogLibrary.Count);
            WorldState.DialogueManager.PlayDialog(
                dailyOpsUplink2DialogLibrary[randomIntroIndex],
                session.ActiveActor.EntityId,
                session.ActiveActor,
                uint.MaxValue);
        }
        /// <summary>
        /// Snapshot of one private quest slot. Slot is the array index, and QuestIndex and
        /// QuestInstanceId must still match at exit before the flags are restored.
        /// </summary>
        private sealed record PrivateQuestState(
            int Slot,
            FormIndexLists.Quests QuestIndex,
            uint QuestInstanceId,
            bool Active,
            bool AlwaysTracked);
        /// <summary>
        /// One objective object to materialize. RefId is the authored marker ref, and
        /// LinkedObjective routes its activation in QuestObjectives.
        /// </summary>
        private sealed record DailyOpObjectiveDefinition(
            uint RefId,
            uint ObjectBase,
            uint LinkedObjective,
            bool IsQuestItem);
        /// <summary>
        /// Ring around a marker where enemies spawn. MarkerRef is 0 for fallback centers that were
        /// not resolved from a module alias.
        /// </summary>
        private sealed record EncounterSpawnCenter(
            string AliasName,
            uint MarkerRef,
            Vector3 Position,
            float MinRadius,
            float MaxRadius);
    }
}
