using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Project Beanstalk (FF08) — "Protect the Pharmabot": escort Dr. Madison's Control Pharmabot
    /// to three experimental-plant spray points around Silva Homestead and defend it while it
    /// treats each one.
    ///
    /// A spawned Control Pharmabot creature stands in for the Pharmabot and a spawned WAVE
    /// creature pack stands in for each spray wave.
    ///
    /// FormIDs: the instanced event ref (its QP root) 0x003B385F,
    /// center 0x0029DBCE, pharmabot base 0x0029DBBD, wave keyword 0x0029DBCC,
    /// scenes Event_Init_Scene 0x0035678A / Event_Experiment_Scene 0x002A9285,
    /// Event_Failure_Scene 0x00356795.
    /// </summary>
    public class FF08_ProjectBeanstalk : EventQuestBase
    {
        private const uint BeanstalkFormId = 289116u;       // FF08
        private const uint QpRootRef       = 3881055u;      // Silva Homestead (Project Beanstalk instanced event ref)
        private const uint SpawnCenterRef  = 2743246u;      // Center ref — fallback origin of the wave spawn
        private const uint PharmabotBase   = 2743229u;      // Control Pharmabot creature base
        private const uint WaveKeyword     = 2743244u;      // Wave composition keyword
        private const uint InitScene          = 3499914u;   // Event_Init_Scene
        private const uint ExperimentScene    = 2790021u;   // Event_Experiment_Scene (played as each wave starts)
        private const uint FailScene          = 3499925u;   // Event_Failure_Scene
        private const float EventRadius = 3700f;

        // Objectives — the "spray the experimental plants" objectives and the event's own
        // protect/fail objectives.
        private const short ProtectObjective = 100;         // keep the Pharmabot alive
        private const short FailObjective    = 600;         // mission failed
        private const ushort ActiveStage     = 10;
        private const ushort SuccessStage    = 90;
        private const ushort CompleteStage   = 100;
        private const ushort FailStage       = 97;
        private const uint EventDurationSeconds = 600u;

        // QUST stages:
        //   30 -> 300 "spray experimental plants 1" (4 enemies)
        //   40 -> 400 "spray experimental plants 2" (6 enemies)
        //   50 -> 500 "spray experimental plants 3" (8 enemies)
        //   90 complete (all waves survived)   97 failed (Pharmabot lost)
        //   100 cleanup
        // The Pharmabot walks to each spray point; once it arrives the wave starts.
        private static readonly short[]  SprayObjectives = { 300, 400, 500 };
        /// <summary>
        /// Indexed by phase alongside SprayObjectives, so these arrays must be at least as long as
        /// SprayObjectives. SprayAngles must match sprayPositions as well.
        /// </summary>
        private static readonly ushort[] SprayStages     = { 30, 40, 50 };
        private static readonly int[]    WaveSizes       = { 4, 6, 8 };

        // The three spray points sit at fixed angles and distance from the Silva root. The
        // Pharmabot walks to an invisible goal marker at that point, and once it gets there
        // (MoveToTarget == 0) the spray plays and its wave spawns.
        private static readonly float[] SprayAngles = { 1.5708f, 3.6652f, 5.7596f };
        private const float  SprayRadius    = 700f;         // distance from the root
        private const uint   SprayMarkerBase = 59u;         // marker base form id for the goal point
        private const float  TravelTimeoutSeconds = 90f;    // spray even if the Pharmabot wanders off

        private Vector3 rootPos;
        private Vector3 spawnPos;
        private Vector3[] sprayPositions = new Vector3[SprayObjectives.Length];

        private Actor pharmabot;
        private bool finished;

        // Spray stage the Pharmabot is currently escorting towards / spraying.
        private int phase = -1;
        private Vector3 currentSprayPos;
        private TesObject sprayMarker;     // goal marker ref the Pharmabot walks to
        private int travelToken;           // token for the stale-timeout timer; bumped when the leg ends
        private bool traveling;

        // Quest state sent with InvokeQuest and the target list.
        private readonly List<Alias> aliases = new List<Alias>();
        private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new List<LargeDataQuestTargetUpdate.RemovedTarget>();
        private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = new List<LargeDataQuestTargetUpdate.Target>();

        // Wave enemies spawned for the current spray objective.
        private readonly HashSet<uint> waveEnemies = new HashSet<uint>();

        public FF08_ProjectBeanstalk() : base() { }

        public FF08_ProjectBeanstalk(WorldStateService service) : base(service) { }

        public override void Init()
        {
            if (worldState == null)
                worldState = ServiceHost.GetService<WorldStateService>(autoCreate: true);

            questIndex = FormIndexLists.Quests.Project_Beanstalk_Event_000A50DF;
            questFormID = BeanstalkFormId;

            // qpRoot and the radii are assigned after base.Init, so they replace whatever the base
            // sets.
            base.Init();

            // Use the instanced event ref as the QP root.
            qpRoot = QpRootRef;
            EntryRadius = EventRadius;
            ExitRadius = EventRadius;

            var root = SpawnQuestRootMarker();
            // Without the root marker nothing is published and IsRunning stays false.
            if (root == null)
            {
                Logging.Write(LogLevel.Error,
                    "FF08_ProjectBeanstalk: QP root 0x{0:X8} not found; event not started.", qpRoot);
                return;
            }

            rootPos = root.Position;
            // The wave fallback origin starts at the root and moves only if the centre ref and its
            // spawn both succeed.
            spawnPos = rootPos;

            // Each spray goal sits a fixed distance from the Silva root; the Pharmabot walks to it.
            for (int i = 0; i < sprayPositions.Length; i++)
            {
                // The angles are in radians, 120 degrees apart. Point 1 at about pi/2 lies at
                // (root.X, root.Y + 700, root.Z).
                double angle = SprayAngles[i];
                sprayPositions[i] = new Vector3(
                    rootPos.X + (float)(Math.Cos(angle) * SprayRadius),
                    rootPos.Y + (float)(Math.Sin(angle) * SprayRadius),
                    rootPos.Z);
            }

            var center = worldState.DataService.Get<REFR>(SpawnCenterRef);
            if (center != null)
            {
                var centerRoot = worldState.ObjectManager.SpawnPlacedRef(center, WorldStateService.Appalachia);
                if (centerRoot != null)
                    spawnPos = centerRoot.Position;
            }

            // Publish the event on the QP root so it shows as the available Silva Homestead event.
            worldState.EventQuestManager.PublicEvent(
                questFormID, questIndex, root.EntityId, true,
                ActiveStage, new List<ushort> { ActiveStage },
                false, false,
                widgets: new List<NetworkQuestComponent.Widget>(),
                (uint)EventRadius, true);

            // The instance id is only available once PublicEvent has registered the quest.
            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
            // TryAdd leaves an entry already registered for this quest index in place.
            worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

            // The Pharmabot is the quest's NPC — it escorts the player to each spray point.
            // Spawned at the Silva Homestead root.
            pharmabot = SpawnCreature(PharmabotBase, rootPos);
            if (pharmabot != null)
            {
                aliases.Add(new Alias
                {
                    AliasId = 10u,
                    EntityId = pharmabot.EntityId,
                    FormID = pharmabot.ReferenceFormID,
                });
                addedTargets.Add(BuildTarget(pharmabot.EntityId, ProtectObjective));

                // Losing the Pharmabot fails the event.
                pharmabot.OnDeath += _ => FailEvent();

                // Keep the Pharmabot's AI always active.
                try { pharmabot.AI?.SetAlwaysActive(true); } catch { }
            }

            currentObjective.Add(ProtectObjective);
            IsRunning = true;

            PlaySceneDialogue(InitScene);   // Dr. Madison's intro scene

            // The first escort leg starts only after the quest is marked running and the intro
            // scene is queued.
            StartPhase(0);

            // Hard timebox so a stalled event can't run forever.
            worldState.TimerService.CreateTimer(EventDurationSeconds,
                _ => { if (!finished) FailEvent(); });

            Logging.Write(LogLevel.Information,
                "FF08_ProjectBeanstalk: Project Beanstalk started at Silva Homestead (instance 0x{0:X8}), pharmabot 0x{1:X8}.",
                instanceid, pharmabot?.EntityId ?? 0);
        }

        public override void ActorJoinQuest(NetworkHandling.AccountSession session)
        {
            base.ActorJoinQuest(session);

            var actor = session?.ActiveActor;
            // A player joining after the end still gets the base join, but no objectives or
            // targets.
            if (actor == null || finished) return;

            getFlags |= QuestFlags.GetCompleted | QuestFlags.IsEvent;

            // Only objectives still in currentObjective are sent, so finished sprays are not
            // shown.
            foreach (var objective in currentObjective)
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    actor, instanceid, questIndex,
                    new List<short> { 4, 1 }, new List<short> { objective, objective },
                    new List<short> { 1, 1 }, 0, false, 0, null, 0xFF, false, true);

            worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex,
                ActiveStage, getFlags, 0, 8, 1, 0, false, true, 0, 0, 65535, aliases);
            worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex,
                ActiveStage, getFlags, 0, 4, 1, 0, false, true, 0, 0, 65535, aliases);

            if (addedTargets.Count > 0)
                UpdateQuestTargetList(addedTargets, removedTargets, session);

            // The event is the closest QP in the player's private core so the client points
            // its prompt and compass toward the instanced event.
            actor.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
            {
                item.ClosestQPRootID = qpRoot;
                item.ClosestQPRootQuestID = questFormID;
                item.ClosestQPRootQuestInstanceID = instanceid;
                item.ClosestQPServerTimeMS = worldState.Timestamp;
                // EntryRadius is 3700, sent as a whole number.
                item.ClosestQPRootActivityRadius = (uint)EntryRadius;
                item.IsInClosestQPBounds = true;
            });
        }

        private void StartPhase(int index)
        {
            if (finished || index >= SprayObjectives.Length) return;
            // phase must be set before the walk starts, because OnSprayReached, which may run at
            // once, reads phase to pick the spray to begin.
            phase = index;
            WalkToSpray(index);
        }

        /// <summary>
        /// currentSprayPos is set before any early exit, because SpawnWave anchors the wave on it.
        /// </summary>
        private void WalkToSpray(int index)
        {
            currentSprayPos = sprayPositions[index];

            // Tear down the previous goal marker before drawing the next one.
            ClearSprayMarker();

            if (pharmabot != null)
            {
                // Drop an invisible goal marker at the spray point and walk the Pharmabot to it.
                // Once the Pharmabot arrives the spray plays and its wave spawns.
                var markerFormId = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
                sprayMarker = worldState.ObjectManager.CreateAndSpawnObject(markerFormId,
                    referenceFormID: SprayMarkerBase,
                    resourceId: SprayMarkerBase,
                    locationId: WorldStateService.Appalachia,
                    scale: 1f,
                    transform: currentSprayPos,
                    canActivate: false);

                if (sprayMarker != null)
                {
                    traveling = true;
                    pharmabot.AI?.SetMoveToTarget(sprayMarker.EntityId);

                    // Don't let a Pharmabot that wandered off the escort leg strand the mission —
                    // after a while, spray anyway.
                    int token = ++travelToken;
                    worldState.TimerService.CreateTimer(TravelTimeoutSeconds, _ =>
                    {
                        // The timer only acts if this leg is still running and no newer leg has
                        // taken the token. An arrival, or a later WalkToSpray, bumps travelToken,
                        // so an old 90-second timer firing afterwards does nothing.
                        if (traveling && travelToken == token)
                        {
                            Logging.Write(LogLevel.Warning,
                                "FF08_ProjectBeanstalk: escort leg to spray point {0} timed out; spraying anyway.", index + 1);
                            OnSprayReached();
                        }
                    });

                    Logging.Write(LogLevel.Information,
                        "FF08_ProjectBeanstalk: Pharmabot escorting to spray point {0} at {1}.", index + 1, currentSprayPos);
                    return;
                }

                Logging.Write(LogLevel.Error,
                    "FF08_ProjectBeanstalk: failed to spawn spray goal marker for point {0}; spraying in place.", index + 1);
            }

            // Reached when there is no Pharmabot or the marker failed to spawn; the spray then
            // starts straight away at currentSprayPos.
            OnSprayReached();
        }

        /// <summary>The Pharmabot has arrived at the current spray point — spray and spawn the wave.</summary>
        private void OnSprayReached()
        {
            if (finished) return;

            traveling = false;
            // Bumping the token here keeps a pending timeout from spraying a second time after the
            // Tick arrival check already fired, and clearing traveling keeps Tick from firing
            // again while the wave runs.
            travelToken++;                 // invalidate any pending travel-timeout timer
            ClearSprayMarker();

            BeginSpray(phase);
        }

        private void BeginSpray(int index)
        {
            // index is phase, which is -1 until StartPhase runs, so out-of-range values are
            // ignored here.
            if (finished || index < 0 || index >= SprayObjectives.Length) return;

            var objective = SprayObjectives[index];
            if (!currentObjective.Contains(objective))
                currentObjective.Add(objective);
            DisplayObjectiveToAll(objective);

            // The index is clamped so a phase past the end of WaveSizes reuses the last size.
            SpawnWave(WaveSizes[Math.Min(index, WaveSizes.Length - 1)]);

            // Spray Experimental Plants — Event_Experiment_Scene plays as the Pharmabot treats the plants.
            PlaySceneDialogue(ExperimentScene);

            Logging.Write(LogLevel.Information,
                "FF08_ProjectBeanstalk: spray phase {0} (stage {1}, obj {2}) — {3} enemies.",
                index + 1, SprayStages[index], objective, waveEnemies.Count);
        }

        /// <summary>
        /// Arrival is checked after the base tick, and only while traveling is set, so each escort
        /// leg triggers OnSprayReached at most once from here.
        /// </summary>
        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);

            // Arrival check: the Pharmabot's move target settles to 0 when it reaches the goal marker.
            if (traveling && pharmabot != null && pharmabot.AI != null && pharmabot.AI.MoveToTarget == 0)
                OnSprayReached();
        }

        private void ClearSprayMarker()
        {
            if (sprayMarker == null) return;

            worldState.ObjectManager.RemoveObject(sprayMarker.EntityId, sprayMarker.ResourceId,
                sprayMarker.ReferenceFormID, false);
            // Set to null so later calls from OnSprayReached, SucceedEvent or FailEvent return
            // early.
            sprayMarker = null;
        }

        /// <summary>
        /// Only the last death of the wave completes the objective and moves the phase on.
        /// HashSet.Remove of an id already gone changes nothing.
        /// </summary>
        private void OnWaveEnemyDied(uint entity)
        {
            waveEnemies.Remove(entity);
            if (finished || waveEnemies.Count > 0) return;

            // Whole wave down — advance the event.
            CompleteObjectiveForAll(SprayObjectives[phase]);

            if (phase + 1 < SprayObjectives.Length)
                StartPhase(phase + 1);
            else
                SucceedEvent();
        }

        /// <summary>
        /// count is always one of WaveSizes, so the angle step never divides by zero.
        /// </summary>
        private void SpawnWave(int count)
        {
            // Wave creatures come from the first WAVE record for the wave keyword.
            var wave = worldState.DangerRoom?
                .WavesForKeyword(WaveKeyword)?
                .FirstOrDefault();
            var units = wave?.Waveencounterdefinitions;

            if (units == null || units.Count == 0)
            {
                Logging.Write(LogLevel.Error,
                    "FF08_ProjectBeanstalk: no WAVE creatures for keyword 0x{0:X8}.", WaveKeyword);
                return;
            }

            // Vector3.Zero stands for "no spray point set", and the wave then centres on spawnPos.
            var anchor = currentSprayPos == Vector3.Zero ? spawnPos : currentSprayPos;

            // Fan the wave out in a 400–800 unit ring around the anchor.
            for (int j = 0; j < count; j++)
            {
                // Wave members are spread evenly round the circle, plus up to about 0.6 rad of
                // jitter. With count 4 they sit 90 degrees apart at 400 to 800 units out, for
                // example j = 1 lies at about 1.57 to 2.17 rad.
                double angle = j * (Math.PI * 2 / count) + MersenneRandom.Random(0, 60) * 0.01;
                float dist = 400f + MersenneRandom.Random(0, 400);
                var pos = new Vector3(
                    anchor.X + (float)(Math.Cos(angle) * dist),
                    anchor.Y + (float)(Math.Sin(angle) * dist),
                    anchor.Z);

                // Spawn definitions are used in turn. With 6 enemies and 4 definitions the indices
                // run 0,1,2,3,0,1.
                var enemy = SpawnCreature(units[j % units.Count].Spawnreference, pos);
                if (enemy != null)
                {
                    waveEnemies.Add(enemy.EntityId);

                    // The id is copied into a local so each death handler removes its own enemy.
                    uint entity = enemy.EntityId;
                    enemy.OnDeath += _ => OnWaveEnemyDied(entity);

                    // The enemies run at the Pharmabot.
                    if (pharmabot != null)
                    {
                        try
                        {
                            enemy.AI?.SetMoveToTarget(pharmabot.EntityId);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        private void SucceedEvent()
        {
            if (finished) return;
            // finished is set before anything is sent, so a later Pharmabot death or the
            // 600-second timer calling FailEvent returns at once.
            finished = true;
            ClearSprayMarker();

            CompleteObjectiveForAll(ProtectObjective);

            // Loops over a snapshot of players, so joins or leaves during the sends don't touch
            // the loop.
            foreach (var sessionID in players.ToArray())
            {
                // Sessions that can't be found or have no active actor are skipped rather than
                // failing the loop.
                if (!worldState.ActorManager.TryGetPeer(sessionID, out var session)) continue;
                if (session?.ActiveActor == null) continue;

                // Event Complete (90) then Cleanup (100).
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex,
                    SuccessStage, getFlags, 0, 7, 1, 0, false, true, 0, 0, 65535, aliases);
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex,
                    CompleteStage, getFlags, 0, 7, 1, 0, false, true, 0, 0, 65535, aliases);
            }

            Logging.Write(LogLevel.Information, "FF08_ProjectBeanstalk: all spray stages defended — event complete.");
            FinishEvent(true);
            IsRunning = false;
        }

        private void FailEvent()
        {
            if (finished) return;
            // Same guard: once failed, a late wave death or success path cannot run its end
            // sequence too.
            finished = true;
            ClearSprayMarker();

            // Event_Failure_Scene — the Pharmabot was lost / the event timed out.
            PlaySceneDialogue(FailScene);

            foreach (var sessionID in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeer(sessionID, out var session)) continue;
                if (session?.ActiveActor == null) continue;

                var actor = session.ActiveActor;
                // The fail objective is first shown, then sent again marked completed.
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    actor, instanceid, questIndex,
                    new List<short> { 4, 1 }, new List<short> { FailObjective, FailObjective },
                    new List<short> { 1, 1 }, 0, false, 0, null, 0xFF, false, true);
                // Fail objective set COMPLETED
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    actor, instanceid, questIndex,
                    new List<short> { 4 }, new List<short> { FailObjective },
                    new List<short> { 4 }, 0, false, 0, null, 0xFF, false, true);

                worldState.QuestManager.InvokeQuest(actor, instanceid, questIndex,
                    FailStage, getFlags, 0, 7, 1, 0, false, true, 0, 0, 65535, aliases);
            }

            Logging.Write(LogLevel.Information,
                "FF08_ProjectBeanstalk: the Pharmabot fell (or time ran out) — event failed.");
            FinishEvent(false);
            IsRunning = false;
        }

        private void DisplayObjectiveToAll(short objective)
        {
            foreach (var sessionID in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeer(sessionID, out var session)) continue;
                if (session?.ActiveActor == null) continue;

                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    session.ActiveActor, instanceid, questIndex,
                    new List<short> { 4, 1 }, new List<short> { objective, objective },
                    new List<short> { 1, 1 }, 0, false, 0, null, 0xFF, false, true);
            }
        }

        private void CompleteObjectiveForAll(short objective)
        {
            // Moving the objective from current to completed keeps ActorJoinQuest from re-showing
            // it to players who join later.
            currentObjective.Remove(objective);
            completedObjective.Add(objective);

            foreach (var sessionID in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeer(sessionID, out var session)) continue;
                if (session?.ActiveActor == null) continue;

                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    session.ActiveActor, instanceid, questIndex,
                    new List<short> { 3 }, new List<short> { objective },
                    new List<short> { 3 }, 0, false, 0, null, 0xFF, false, true);
            }
        }

        // ---------------------------------------------------------------- plumbing

        /// <summary>Standalone creature build from the NPC base data or a levelled list.</summary>
        private Actor SpawnCreature(uint baseFormId, Vector3 pos)
        {
            uint cell = WorldStateService.Appalachia;
            // Falls back to the levelled list when the form has no NPC base data. Both missing
            // means no creature.
            var data = worldState.DataService.GetNPCBaseData(baseFormId) ??
                       worldState.NPCDataHelper.ProcessLevelledNPC(
                            worldState.ESM?.GetRawLvln(baseFormId), cell);
            if (data == null) return null;

            // Parse results are ignored here; a failed parse leaves the enum at its default value.
            Enum.TryParse("RACE_" + TypeHelpers.ToHex(data.RaceID), out FormIndexLists.RaceList race);
            Enum.TryParse("NPC_" + TypeHelpers.ToHex(data.FormID), out FormIndexLists.NPCs npc);

            // With no matching template entry the NPC stands as its own template.
            if (!Enum.TryParse("NPC_" + TypeHelpers.ToHex(data.DefaultTemplateID), out FormIndexLists.NPCs template))
                template = npc;

            // The full name is used when present, else the short name. Base health of zero or less
            // becomes 500.
            var def = new NPCDefinition
            {
                achrID = 0,
                npcID = data.FormID,
                npc = npc,
                templateNPC = template,
                race = race,
                Name = string.IsNullOrEmpty(data.FullName) ? data.ShortName : data.FullName,
                position = pos,
                rotation = Vector3.Zero,
                spawnlocationCell = cell,
                realCellID = cell,
                dialog = new List<ActorDialog>(),
                health = data.BaseHealth > 0 ? data.BaseHealth : 500f,
                resourceId = data.FormID
            };
            return worldState.NPCDataHelper.BuildNPC(def, false, false);
        }

        // Quest target entry marking the given ref for an objective.
        private LargeDataQuestTargetUpdate.Target BuildTarget(uint refEntity, short objective)
        {
            // instanceid is cut to its low 16 bits here, for example 0x00012345 becomes 0x2345.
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
                        Target = refEntity,
                        LocalTrackingTarget = refEntity,
                        WorldTrackingTarget = refEntity,
                        FallbackCoords = Vector2.Zero,
                        QuestItem = true,
                        Flags = 0x10,
                    },
                },
                _QuestKey = new QuestKey { QuestIndex = questIndex, QuestInstanceID = instanceid, ObjectiveIndex = (ushort)objective },
            };
        }
    }
}
