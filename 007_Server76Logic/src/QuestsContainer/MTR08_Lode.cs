/*
 * Runs the "Lode Baring" public event as a server-side quest with a strictly forward flow. Init
 * picks a placement, spawns the Start Button and the rubble, and registers the public event.
 * Activating the button deletes the rubble and moves the quest to the mine entrance. Once any
 * quest player is in the interior cell, three miner repairs unlock, by proximity or by activation.
 * Each repair spawns a wave whose deaths are tracked per miner, and when every miner's wave is
 * cleared the quest broadcasts stage 70 and ends at 100. Every progress step re-sends objectives,
 * stages and waypoints to all current players.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// MTR08 — &quot;Lode Baring&quot;: push the Start Button to clear the rubble,
    /// descend into the mine, and fix all three auto-miners — each repair brings
    /// a wave that must be beaten off before that miner counts as defended.
    /// </summary>
    /// <remarks>
    /// Server stages:
    ///   5   start                        6    start button pushed
    ///   10  mine open                    11/12 crew inside, repairs unlock
    ///   20/21/22 miner 1/2/3 defended    70   all miners defended
    ///   100 COMPLETE (quest ends)
    ///
    /// Objectives:
    ///   5  — Press the Start Button.
    ///   10 — Enter the mine.
    ///   20/30/40 — Repair Auto-Miner N; each repair opens 25/35/45 (defend it).
    /// </remarks>
    public class MTR08_Lode : EventQuestBase
    {
        /// <summary>
        /// Quest form ID handed to the base class through questFormID in Init; it must be set
        /// before base.Init runs.
        /// </summary>
        private const uint QuestForm = 0x00042F7E;

        /// <summary>Encounter-type keyword of the defender waves.</summary>
        private const uint EnemyKeyword = 0x00452C88;

        /// <summary>
        /// Target lists shared by all players: BuildActiveWaypoints rebuilds addedTargets from
        /// scratch, and ActorJoinQuest sends the current lists to a late joiner.
        /// </summary>
        private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new();
        private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = new();

        /// <summary>Rubble objects removed when the Start Button is pushed.</summary>
        private readonly List<uint> blockerIds = new();

        /// <summary>
        /// Per-miner state indexed 0..2, parallel to Placement.MinerRefs, MinerSpawns,
        /// RepairObjectives and ProtectObjectives; minerPos stays Vector3.Zero until
        /// StartRepairPhase reads the miner refs.
        /// </summary>
        private readonly Vector3[] minerPos = new Vector3[3];
        private readonly bool[] minerRepaired = new bool[3];
        private readonly bool[] minerDefended = new bool[3];

        /// <summary>Live defender-wave actors per miner (cleared when the quest ends).</summary>
        private readonly HashSet<uint>[] minerEnemies =
        {
            new(), new(), new()
        };

        /// <summary>
        /// Two known event placements; ChoosePlacement matches the trigger ref against ExteriorRoot
        /// or StartButton, and MinerRefs[i] pairs with MinerSpawns[i] by index.
        /// </summary>
        private static readonly Placement[] Placements =
        {
            new Placement
            {
                // Both placements list exactly three miner refs and three spawn refs, matching the
                // fixed size of the per-miner arrays above.
                ExteriorRoot = 1626766,
                StartButton = 5716794,
                ExteriorBlockers = new uint[] { 3805536 },
                InteriorBlockers = new uint[] { 319421, 3719672 },
                InteriorCell = 3719347,
                Obj10Marker = 3719364,
                MinerRefs = new uint[] { 3719674, 3719673, 3719675 },
                MinerSpawns = new uint[] { 3719370, 3719371, 3719369 }
            },
            new Placement
            {
                ExteriorRoot = 312703,
                StartButton = 5716792,
                ExteriorBlockers = new uint[] { 320404 },
                InteriorBlockers = new uint[] { 319420 },
                InteriorCell = 2790574,
                Obj10Marker = 3775528,
                MinerRefs = new uint[] { 3731710, 3731712, 3731711 },
                MinerSpawns = new uint[] { 3731708, 3731709, 3731707 }
            }
        };

        /// <summary>Objective indices: repair 20/30/40 → defend 25/35/45.</summary>
        private static readonly short[] RepairObjectives = { 20, 30, 40 };
        /// <summary>
        /// Same index as RepairObjectives, so repairing miner 1 completes objective 30 and opens
        /// objective 35.
        /// </summary>
        private static readonly short[] ProtectObjectives = { 25, 35, 45 };

        /// <summary>
        /// Objective 5 guides players to the button; objective 10 guides them to the mine marker.
        /// </summary>
        private const short PushButtonObjective = 5;
        private const short EnterMineObjective = 10;

        /// <summary>
        /// Stage 11 and the per-miner stages 20, 21 and 22 are sent as literals or computed values
        /// instead of constants.
        /// </summary>
        private const ushort StartStage = 5;
        private const ushort OpenedStage = 6;
        private const ushort InsideStage = 10;
        private const ushort RepairStage = 12;
        private const ushort DoneStage = 70;
        private const ushort CompleteStage = 100;

        /// <summary>
        /// Set once in Init; every ref lookup, waypoint and interior-cell check afterwards reads
        /// from it.
        /// </summary>
        private Placement placement;

        /// <summary>
        /// Progress flags that only go from false to true: mineOpened gates Tick and the button,
        /// repairPhaseStarted gates the miner repairs, and ended blocks all further progress.
        /// </summary>
        private bool mineOpened;
        private bool repairPhaseStarted;
        private bool ended;

        /// <summary>Repair-prop capture radius.</summary>
        private const float RepairRadius = 450f;

        /// <summary>Defender wave difficulty.</summary>
        private const int WaveDifficulty = 2;

        /// <summary>
        /// Order matters: the quest index and form go in before base.Init, the placement must exist
        /// before qpRoot and the radii are set, and the instance ID can only be read after
        /// PublicEvent has registered the event.
        /// </summary>
        public override void Init()
        {
            questIndex = Quests.MTR08_Lode;
            questFormID = QuestForm;
            base.Init();

            // A trigger ref of 0 or uint.MaxValue, or one that matches no placement, falls back to
            // the first placement.
            placement = ChoosePlacement(TriggerRefId);
            qpRoot = placement.ExteriorRoot;

            EntryRadius = 11000f;
            ExitRadius = 8000f;
            ApplyDefaultEventQuestRadii();

            TesObject qpRootMarker = SpawnQuestRootMarker();
            // If the root marker cannot be spawned, Init returns before IsRunning is set.
            // HandleActivation then ignores input, and Tick does nothing because mineOpened stays
            // false.
            if (qpRootMarker == null)
            {
                Logging.Write(LogLevel.Always, $"MTR08_Lode: root marker 0x{qpRoot:X8} not resolved; not started.");
                return;
            }

            SpawnStartButton();
            TrackBlockers();

            worldState.EventQuestManager.PublicEvent(questFormID, questIndex,
                qpRootMarker.EntityId, true, StartStage, new List<ushort> { StartStage },
                false, false,
                new List<Data.Snapshots.Components.BaseComponentTypes.NetworkQuestComponent.Widget>(),
                18000, true);
            // The instance ID is read back from the event manager's entry for this quest index,
            // then used in every later quest message and target key.
            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;

            worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

            // Objective 5 (Press the Start Button), current stage 5.
            startStage = StartStage;
            // Objective 5 and stage 5 are recorded locally, so later joiners receive them through
            // the base join logic, and the button waypoint is built straight away.
            currentObjective.Add(PushButtonObjective);
            currentStage.Add(StartStage);
            BuildActiveWaypoints();

            IsRunning = true;
            Logging.Write(LogLevel.Always,
                $"MTR08_Lode: Lode Baring started (instance 0x{instanceid:X8}) — push the Start Button 0x{placement.StartButton:X8}.");
        }

        /// <summary>
        /// After the base join, the player gets the HUD quest and then the current waypoint lists.
        /// The second send is skipped when the session has no active actor.
        /// </summary>
        public override void ActorJoinQuest(AccountSession session)
        {
            base.ActorJoinQuest(session);
            JoinAsHudQuest(session, addedTargets, removedTargets);
            if (session?.ActiveActor != null)
                UpdateQuestTargetList(addedTargets, removedTargets, session);
        }

        public override void ActorExitQuest(AccountSession session)
        {
            base.ActorExitQuest(session);
        }

        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);
            // Nothing here runs until the button has been pushed, and nothing runs once the quest
            // has ended.
            if (ended || !mineOpened)
                return;

            // Any player on the mine interior cell without the quest running gets it.
            foreach (AccountSession peer in worldState.ActorManager.GetPeers())
            {
                // Players standing in this placement's interior cell are pulled into the quest
                // even if they never entered the exterior radius.
                Actor a = peer?.ActiveActor;
                if (a == null || a.LocationId != placement.InteriorCell)
                    continue;
                if (!players.Contains(a.EntityId))
                    ActorJoinQuest(peer);
            }

            // The auto-join happens first, so a player who walks into the mine is counted in the
            // same tick and can trigger the repair phase at once.
            if (!repairPhaseStarted && AnyPlayerInInterior())
                StartRepairPhase();

            if (repairPhaseStarted)
            {
                // A miner is repaired when a quest player comes within the capture radius.
                for (int i = 0; i < placement.MinerRefs.Length; i++)
                {
                    // Repair by proximity is an alternative to activation. RepairMiner ignores
                    // miners that are already repaired, so both paths can fire safely.
                    if (!minerRepaired[i] && PlayerNear(minerPos[i], RepairRadius))
                        RepairMiner(i);
                }
            }
        }

        public override void HandleActivation(TesObject tesObject, Actor interactingActor = null)
        {
            // Activations are ignored once the quest is not running or has ended; the base handler
            // still receives them first.
            base.HandleActivation(tesObject, interactingActor);
            if (!IsRunning || ended || tesObject == null)
                return;

            // Start Button — only while the mine is still closed.
            if (!mineOpened && tesObject.EntityId == placement.StartButton)
            {
                // Returning here keeps the button activation from also being checked against the
                // miner refs.
                OpenMine();
                return;
            }

            // The in-mine repair props (Obj 20-40).
            if (repairPhaseStarted)
            {
                // Array.IndexOf returns -1 for any object that is not a miner ref of this
                // placement, so unrelated activations fall through without effect.
                int i = Array.IndexOf(placement.MinerRefs, tesObject.EntityId);
                if (i >= 0 && !minerRepaired[i])
                    RepairMiner(i);
            }
        }

        /// <summary>
        /// Shared by the Start Button and ForcePushButton; the guard makes a second push harmless.
        /// Stages 6 and 10 are sent back to back, so the flow jumps straight to "enter the mine".
        /// </summary>
        private void OpenMine()
        {
            if (mineOpened)
                return;
            mineOpened = true;
            // The rubble must go before players are sent inside, because the blockers stand in the
            // way.
            ClearRubble();
            CompleteObjective(PushButtonObjective);
            BroadcastStage(OpenedStage);
            BroadcastStage(InsideStage);
            ShowObjective(EnterMineObjective);
            BuildActiveWaypoints();
            Logging.Write(LogLevel.Always, "MTR08_Lode: Start Button pushed — rubble cleared, mine open.");
        }

        private void ClearRubble()
        {
            // blockerIds holds entity IDs of objects spawned by TrackBlocker. Entries that are
            // gone or already deleted are skipped, so a repeat clear does nothing.
            foreach (uint id in blockerIds)
            {
                TesObject obj = worldState.ObjectManager[id];
                if (obj != null && !obj.Deleted)
                    obj.Delete(null);
            }
        }

        /// <summary>
        /// Runs once, on the first tick that finds a quest player inside, or when forced. Objective
        /// 10 is completed, and stages 11 and 12 are sent before the repair objectives appear.
        /// </summary>
        private void StartRepairPhase()
        {
            if (repairPhaseStarted)
                return;
            repairPhaseStarted = true;
            CompleteObjective(EnterMineObjective);
            BroadcastStage(11);
            BroadcastStage(RepairStage);  // repair props visible

            for (int i = 0; i < placement.MinerRefs.Length; i++)
            {
                // Miner positions are cached only here. A missing ref gives Vector3.Zero, which
                // PlayerNear treats as "no position", so that miner can then be repaired only by
                // activation.
                minerPos[i] = RefPosition(placement.MinerRefs[i]);
                ShowObjective(RepairObjectives[i]);
            }
            BuildActiveWaypoints();
            Logging.Write(LogLevel.Always, "MTR08_Lode: crew is inside — repair the three auto-miners.");
        }

        /// <summary>
        /// The repaired flag is set before the wave spawns. If the wave comes back empty,
        /// MinerDefended can run inside this call and still see a consistent state.
        /// </summary>
        private void RepairMiner(int i)
        {
            if (ended || minerRepaired[i])
                return;
            minerRepaired[i] = true;

            // Completing the repair objective and showing the defend objective happen before the
            // spawn, so players see the defend objective even if the wave is cleared at once.
            CompleteObjective(RepairObjectives[i]);
            ShowObjective(ProtectObjectives[i]);
            SpawnDefendWave(i);
            BuildActiveWaypoints();
            Logging.Write(LogLevel.Always, $"MTR08_Lode: auto-miner {i + 1} repaired — defend it!");
        }

        /// <summary>
        /// A defender wave spawns at the repaired miner&apos;s spawn ref; the
        /// defence completes when the wave is cleared.
        /// </summary>
        private void SpawnDefendWave(int i)
        {
            // The spawn point is dropped to ground height when a world simulation is present;
            // without one, the raw ref position is used.
            Vector3 pos = RefPosition(placement.MinerSpawns[i]);
            Vector3 ground = worldState.WorldSim?.SetHeight(pos, placement.InteriorCell, false) ?? pos;

            List<Actor> wave = EncounterWaveSpawner.Spawn(
                worldState,
                new QuestWave
                {
                    Id = $"MTR08 Miner{i + 1} Defend",
                    EncounterTypeKeyword = EnemyKeyword,
                    BossWave = false,
                    Difficulty = WaveDifficulty
                },
                ground, placement.InteriorCell, null);

            // Each enemy is kept active and its entity ID is recorded per miner. The death
            // callback captures that miner's index and the enemy's own ID, so each kill removes
            // exactly one entry.
            foreach (Actor enemy in wave)
            {
                // Keep the wave active inside the mine.
                enemy.AI?.SetAlwaysActive(true);
                uint enemyId = enemy.EntityId;
                minerEnemies[i].Add(enemyId);
                enemy.OnDeath += _ => OnEnemyDown(i, enemyId);
            }

            // A wave that spawned nothing counts as defended at once; otherwise that miner's
            // objective could never complete.
            if (wave.Count == 0)
            {
                Logging.Write(LogLevel.Debug, $"MTR08_Lode: miner {i + 1} defend wave spawned nothing; counting it defended.");
                MinerDefended(i);
            }
        }

        /// <summary>
        /// The ID is always removed, but the defence only completes while the quest is live and
        /// this miner is repaired and not yet defended. Example: a wave of 3 completes on its third
        /// death.
        /// </summary>
        private void OnEnemyDown(int i, uint id)
        {
            minerEnemies[i].Remove(id);
            if (!ended && minerRepaired[i] && !minerDefended[i] && minerEnemies[i].Count == 0)
                MinerDefended(i);
        }

        /// <summary>
        /// The guard makes a repeat call for the same miner do nothing. Example: with i = 2 this
        /// sends stage 22, and if miners 0 and 1 were already defended the quest succeeds.
        /// </summary>
        private void MinerDefended(int i)
        {
            if (minerDefended[i])
                return;
            minerDefended[i] = true;

            CompleteObjective(ProtectObjectives[i]);
            BroadcastStage((ushort)(20 + i)); // 20/21/22 — miner i defended
            BuildActiveWaypoints();
            Logging.Write(LogLevel.Always, $"MTR08_Lode: auto-miner {i + 1} defended.");

            if (minerDefended.All(d => d))
                Succeed();
        }

        /// <summary>
        /// Stage 70 goes out as a normal broadcast first; EndEvent then sends the final stage 100
        /// and closes the quest.
        /// </summary>
        private void Succeed()
        {
            if (ended)
                return;
            BroadcastStage(DoneStage);
            Logging.Write(LogLevel.Always, "MTR08_Lode: all auto-miners secured — Lode Baring complete.");
            EndEvent(CompleteStage);
        }

        /// <summary>
        /// ended is set first, so any death callbacks fired while the remaining enemies are killed
        /// below return early in OnEnemyDown and cannot run MinerDefended again.
        /// </summary>
        private void EndEvent(ushort finalStage)
        {
            if (ended)
                return;
            ended = true;
            IsRunning = false;

            // Remaining defenders die with the quest.
            foreach (HashSet<uint> wave in minerEnemies)
            {
                // Iterating a snapshot keeps the loop valid even if killing an enemy removes its
                // ID from this set through the death handler. IDs whose object is gone or is no
                // longer an Actor are skipped.
                foreach (uint enemyId in wave.ToArray())
                {
                    if (worldState.ObjectManager[enemyId] is Actor enemy)
                        enemy.SetDead("Lode Baring ended");
                }
                wave.Clear();
            }

            // The final stage uses the same flags and call as BroadcastStage, differing only in
            // one numeric argument, and is sent to each player with an active actor.
            getFlags |= QuestFlags.FastTravelMenu;
            getFlags |= QuestFlags.DisplayQuestMessages;
            foreach (uint id in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeer(id, out AccountSession session) || session.ActiveActor == null)
                    continue;
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, finalStage, getFlags,
                    0, 7, 1, 0, false, true, 0, 0, 65535, new List<Alias>(), false, 0, false,
                    new List<TextVarVal>(), null, null, null, null, 0);
            }
            // The final stage is recorded without duplicates before the quest is flagged for
            // cleanup.
            if (!completedStage.Contains(finalStage))
                completedStage.Add(finalStage);
            ReadyForCleanUp = true;
        }

        /// <summary>
        /// Picks the placement for the trigger that fired this instance, falling
        /// back to the first placement.
        /// </summary>
        private static Placement ChoosePlacement(uint triggerRefId)
        {
            // 0 and uint.MaxValue are treated as "no trigger". Example: a trigger matching the
            // second placement's StartButton picks that placement, while 0 picks the first one.
            if (triggerRefId != 0 && triggerRefId != uint.MaxValue)
            {
                Placement match = Placements.FirstOrDefault(p =>
                    p.ExteriorRoot == triggerRefId || p.StartButton == triggerRefId);
                if (match != null)
                    return match;
            }
            return Placements[0];
        }

        private void SpawnStartButton()
        {
            // If the button ref is missing, only a log line is written; the quest still starts,
            // but the button cannot be pushed except through ForcePushButton.
            REFR br = worldState.DataService.Get<REFR>(placement.StartButton);
            if (br == null)
            {
                Logging.Write(LogLevel.Always, $"MTR08_Lode: Start Button ref 0x{placement.StartButton:X8} missing.");
                return;
            }
            // The button is spawned from the ref's own form, reference and position into the
            // exterior location, with zero rotation and unit scale.
            TesObject button = worldState.ObjectManager.CreateAndSpawnObject(
                br.FormID, 0, br.Reference,
                scale: 1.0f, angle: Vector3.Zero,
                transform: br.Position.ToVector3(),
                locationId: WorldStateService.Appalachia);
            if (button != null)
                button.IsQuestItem = true;
        }

        /// <summary>
        /// Exterior blockers spawn in the exterior location and interior blockers in the
        /// placement's interior cell; all of them end up in blockerIds.
        /// </summary>
        private void TrackBlockers()
        {
            foreach (uint r in placement.ExteriorBlockers)
                TrackBlocker(r, WorldStateService.Appalachia);
            foreach (uint r in placement.InteriorBlockers)
                TrackBlocker(r, placement.InteriorCell);
        }

        private void TrackBlocker(uint refForm, uint locationId)
        {
            REFR br = worldState.DataService.Get<REFR>(refForm);
            // Missing refs are skipped silently, so a placement with an unresolved blocker simply
            // leaves that spot open.
            if (br == null)
                return;
            TesObject obj = worldState.ObjectManager.CreateAndSpawnObject(
                br.FormID, 0, br.Reference,
                scale: 1.0f, angle: Vector3.Zero,
                transform: br.Position.ToVector3(),
                locationId: locationId);
            if (obj != null)
            {
                obj.IsQuestItem = true;
                // Blockers cannot be activated; the only way to remove them is ClearRubble.
                obj.CanActivate = false;
                blockerIds.Add(obj.EntityId);
            }
        }

        /// <summary>
        /// Vector3.Zero doubles as the "missing ref" result, which PlayerNear relies on.
        /// </summary>
        private Vector3 RefPosition(uint refForm)
        {
            REFR br = worldState.DataService.Get<REFR>(refForm);
            return br == null ? Vector3.Zero : br.Position.ToVector3();
        }

        /// <summary>
        /// Only players who are in the quest count; anyone merely standing in the cell is first
        /// pulled in by the join step in Tick.
        /// </summary>
        private bool AnyPlayerInInterior()
        {
            foreach (uint id in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(id, out AccountSession session) &&
                    session.ActiveActor != null && session.ActiveActor.LocationId == placement.InteriorCell)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only quest players in the interior cell count. Example: with radius 450, a player 400
        /// units from the miner is near, and one at 460 is not.
        /// </summary>
        private bool PlayerNear(Vector3 pos, float radius)
        {
            if (pos == Vector3.Zero)
                return false;
            foreach (uint id in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(id, out AccountSession session) &&
                    session.ActiveActor != null &&
                    session.ActiveActor.LocationId == placement.InteriorCell &&
                    Vector3.Distance(session.ActiveActor.Position, pos) <= radius)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Exactly one phase supplies targets: the button while the mine is closed, the entry
        /// marker until the repair phase, and after that one target per miner (repair or defend)
        /// until that miner is defended.
        /// </summary>
        private void BuildActiveWaypoints()
        {
            addedTargets.Clear();

            if (!mineOpened)
            {
                AddWaypoint(PushButtonObjective, placement.StartButton, WorldStateService.Appalachia);
            }
            else if (!repairPhaseStarted)
            {
                AddWaypoint(EnterMineObjective, placement.Obj10Marker, placement.InteriorCell);
            }
            else
            {
                for (int i = 0; i < placement.MinerRefs.Length; i++)
                {
                    if (!minerRepaired[i])
                        AddWaypoint(RepairObjectives[i], placement.MinerRefs[i], placement.InteriorCell);
                    else if (!minerDefended[i])
                        AddWaypoint(ProtectObjectives[i], placement.MinerRefs[i], placement.InteriorCell);
                }
            }

            // The rebuilt list replaces the targets of every player in the quest who has an active
            // actor.
            foreach (uint id in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeer(id, out AccountSession session) && session.ActiveActor != null)
                    UpdateQuestTargetList(addedTargets, removedTargets, session);
            }
        }

        /// <summary>
        /// Fallback coordinates are the ref's X and Y. A missing ref gives (0, 0), but the target
        /// is still added under that ref ID.
        /// </summary>
        private void AddWaypoint(short objective, uint targetRef, uint locationId)
        {
            REFR tr = worldState.DataService.Get<REFR>(targetRef);
            Vector2 fb = tr != null
                ? new(tr.Position.ToVector3().X, tr.Position.ToVector3().Y)
                : Vector2.Zero;
            addedTargets.Add(new LargeDataQuestTargetUpdate.Target
            {
                TargetInstanceID = (ushort)instanceid,
                cFlags = (ushort)LargeDataQuestTargetUpdate.TargetflagsMask.FLAG_LOCAL,
                _Radius = 0,
                TargetRefsSize = 1,
                TargetRefs = new List<LargeDataQuestTargetUpdate.TargetRef>
                {
                    new()
                    {
                        // The same ref is used as the direct, local and world tracking target.
                        Target = targetRef,
                        LocalTrackingTarget = targetRef,
                        WorldTrackingTarget = targetRef,
                        FallbackCoords = fb,
                        QuestItem = false,
                        Flags = (byte)LargeDataQuestTargetUpdate.TargetRefFlagsMask.QuestItemLocalTrackingTarget
                    }
                },
                _QuestKey = new QuestKey
                {
                    QuestIndex = questIndex,
                    QuestInstanceID = instanceid,
                    ObjectiveIndex = (ushort)objective
                }
            });
        }

        /// <summary>
        /// Adds the objective to currentObjective without duplicates, so later joiners see it, then
        /// sends each player with an active actor a two-entry batched objective event for it.
        /// </summary>
        private void ShowObjective(short objective)
        {
            if (!currentObjective.Contains(objective))
                currentObjective.Add(objective);
            foreach (uint id in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeer(id, out AccountSession session) || session.ActiveActor == null)
                    continue;
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    session.ActiveActor, instanceid, questIndex,
                    new List<short> { 0x4, 0x1 },
                    new List<short> { objective, objective },
                    new List<short> { 0x1, 0x1 },
                    0, false, 0, null, 255, false, true);
            }
        }

        /// <summary>
        /// Moves the objective from current to completed without duplicates, then sends a
        /// single-entry completion event to each player with an active actor.
        /// </summary>
        private void CompleteObjective(short objective)
        {
            currentObjective.Remove(objective);
            if (!completedObjective.Contains(objective))
                completedObjective.Add(objective);
            foreach (uint id in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeer(id, out AccountSession session) || session.ActiveActor == null)
                    continue;
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    session.ActiveActor, instanceid, questIndex,
                    new List<short> { 0x3 },
                    new List<short> { objective },
                    new List<short> { 0x3 },
                    0, false, 0, null, 255, false, true);
            }
        }

        /// <summary>
        /// Records the stage without duplicates and sends it to each player with an active actor;
        /// the flags are OR-ed in each time, so repeat calls leave them unchanged.
        /// </summary>
        private void BroadcastStage(ushort stage)
        {
            getFlags |= QuestFlags.FastTravelMenu;
            getFlags |= QuestFlags.DisplayQuestMessages;
            if (!currentStage.Contains(stage))
                currentStage.Add(stage);
            foreach (uint id in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeer(id, out AccountSession session) || session.ActiveActor == null)
                    continue;
                worldState.QuestManager.InvokeQuest(session.ActiveActor, instanceid, questIndex, stage, getFlags,
                    0, 6, 1, 0, false, true, 0, 0, 65535, new List<Alias>(), false, 0, false,
                    new List<TextVarVal>(), null, null, null, null, 0);
            }
        }

        /// <summary>Debug/admin hook — push the start button.</summary>
        public void ForcePushButton()
        {
            // Goes through the normal path, so it does nothing once the mine is already open.
            OpenMine();
        }

        /// <summary>Debug/admin hook — repair one auto-miner.</summary>
        public bool ForceRepairMiner(int index)
        {
            // Out-of-range indexes are rejected. Otherwise the missing earlier steps run first, so
            // positions, objectives and waypoints exist before the repair; repairing an already
            // repaired miner still returns true.
            if (index < 0 || index >= placement.MinerRefs.Length)
                return false;
            if (!mineOpened)
                OpenMine();
            if (!repairPhaseStarted)
                StartRepairPhase();
            RepairMiner(index);
            return true;
        }

        /// <summary>Refs that make up one placement of the event.</summary>
        private sealed class Placement
        {
            /// <summary>
            /// Each field holds a ref form ID read through DataService, except InteriorCell, which
            /// is compared with actors' LocationId and used as the spawn location.
            /// </summary>
            public uint ExteriorRoot;
            public uint StartButton;
            public uint[] ExteriorBlockers;
            public uint[] InteriorBlockers;
            public uint InteriorCell;
            public uint Obj10Marker;
            public uint[] MinerRefs;
            public uint[] MinerSpawns;
        }
    }
}
