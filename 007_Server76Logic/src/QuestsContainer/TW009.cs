/*
 * Runs one shared public event at a fixed clearing in the Appalachia cell, driving it through a
 * Phase value that Tick advances from timers and host dialogue. Talking to the Curator starts a
 * gathering timer, then a side-choosing window in which standing inside a start box enrols the
 * player on that side. The battle follows: preset robots spawn, the first preset robot to fall
 * starts repeating waves, and robot deaths and enrolled-player deaths raise the opposing score
 * until the battle timer ends it. EndEvent kills the remaining robots, undoes every host takeover,
 * strips sides and sets the static restart time that the keep-alive timer checks before starting a
 * new instance. Stage broadcasts also push each taken-over host's dialogue and package stage
 * forward, so hosts and players stay on the same step.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using static Server76.Logic.Data.Snapshots.Messages.LargeDataTypes.LargeDataQuestTargetUpdate;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// "The Battle that Never Was": players talk to the Curator, gather, pick the Union or the
    /// Confederate side by standing in that side's start box, and fight the other side's robots.
    /// Robot kills and player deaths score for the opposing side; the higher score wins.
    /// </summary>
    public class TW009 : EventQuestBase
    {
        #region - forms -

        public const uint QuestForm = 0x0025A836;
        private const uint CuratorRef = 0x00268083;
        private const uint CuratorBase = 0x00268082;
        private const uint UnionGuideRef = 0x0034A492;
        private const uint UnionGuideBase = 0x0034A49A;
        private const uint ConfederateGuideRef = 0x0034A48B;
        private const uint ConfederateGuideBase = 0x0034A48A;
        private const uint UnionRobotBase = 0x0034A4A6;
        private const uint ConfederateRobotBase = 0x0034A4B3;
        private const uint UnionFaction = 0x002980B9;
        private const uint ConfederateFaction = 0x002980BA;
        private const uint UnionMusterMarker = 0x002980B3;
        private const uint ConfederateMusterMarker = 0x002980B4;
        private const uint LateStartUnionMarker = 0x005215D2;
        /// <summary>
        /// Outer radius of the ring that wave robots spawn on around their own side's muster point;
        /// RingPosition places each robot between 30% and 100% of it.
        /// </summary>
        private const float WaveSpawnRadius = 2050f;
        /// <summary>
        /// Vertical slack added to a start box's half-height, so a player standing or jumping
        /// slightly above or below the box still counts as inside it.
        /// </summary>
        private const float StartBoxZPadding = 250f;
        private const int CuratorAlias = 0;
        /// <summary>
        /// Alias ids handed to the dialogue takeover for the guides; the Curator uses alias 0
        /// directly in TakeOverHost.
        /// </summary>
        private const int ConfederateGuideAlias = 13;
        private const int UnionGuideAlias = 14;
        private const uint ConfederateLateStartPackage = 0x005215D4;
        private const uint UnionLateStartPackage = 0x005215D3;
        private const uint StayAtEditorLocationPackage = 0x00003641;
        private const string UnionSoldierName = "Union Soldier";
        private const string ConfederateSoldierName = "Confederate Soldier";

        // Timing.
        private const double IntroFallbackSeconds = 12.0;
        /// <summary>
        /// Gap between wave spawns once waves have started; SpawnWaves turns it into 240,000 ms on
        /// the world timestamp.
        /// </summary>
        private const double WaveIntervalSeconds = 240.0;

        // Messages.
        private const uint UnionJoinMsg = 0x0034A49B;
        private const uint ConfederateJoinMsg = 0x0034A49C;
        private const uint LeaveMsg = 0x0034A4B1;

        // Score and timer globals.
        private const uint UnionKillsGlobal = 0x003D53CF;
        private const uint ConfederateKillsGlobal = 0x003D53CE;
        private const uint JoinQuestTimerGlobal = 0x0034A48E;
        private const uint JoinSideTimerGlobal = 0x0034A48F;
        private const uint BattleTimerGlobal = 0x0034A495;
        private const uint JoinCancelTimerGlobal = 0x0043B77A;
        /// <summary>
        /// Points the opposing side gains when an enrolled player dies during the battle, against 1
        /// point for each fallen robot.
        /// </summary>
        private const int PlayerKillValue = 2;

        // Scenes.
        private const uint IntroScene = 0x00268084;
        private const uint StartAttackScene = 0x0034A493;
        private const uint FinaleScene = 0x002980B6;

        // Objectives.
        private const short TalkObjective = 100;
        private const short GatherObjective = 150;
        private const short JoinUnionObjective = 200;
        private const short JoinConfederateObjective = 201;
        private const short ScoreObjective = 250;
        private const short FollowUnionGuideObjective = 300;
        private const short FollowConfederateGuideObjective = 301;

        // Stages.
        private const ushort LateJoinStage = 50;
        private const ushort StartStage = 100;
        private const ushort TalkedStage = 200;
        private const ushort JoinSideStage = 300;
        private const ushort JoinSideExpiredStage = 400;
        private const ushort PresetsStage = 500;
        private const ushort WavesStage = 510;
        private const ushort NoPlayersStage = 600;
        private const ushort EvaluateStage = 700;
        private const ushort TieStage = 800;
        private const ushort UnionWinStage = 801;
        private const ushort ConfederateWinStage = 802;
        private const ushort NoScoreStage = 805;
        private const ushort EndStage = 1000;

        // Sides (1 = Union, 2 = Confederate).
        private const int SideUnion = 1;
        private const int SideConfederate = 2;

        public const double RestartDelaySeconds = 300.0;

        #endregion

        #region - marker data (cell coordinates) -

        /// <summary>
        /// Home positions for the hosts and the wave spawn centres; ResolveHost spawns a missing
        /// host here and TakeOverHost pulls a host back when it strays more than 250 units from its
        /// entry.
        /// </summary>
        private static readonly Vector3 CuratorPos = new(57354.05f, 192947.47f, 17242.31f);
        private static readonly Vector3 UnionGuidePos = new(60717.52f, 190597.70f, 18665.61f);
        private static readonly Vector3 ConfederateGuidePos = new(56592.44f, 194370.16f, 17096.12f);
        private static readonly Vector3 UnionMusterPos = new(61360.32f, 190438.89f, 18644.27f);
        private static readonly Vector3 ConfederateMusterPos = new(56509.4f, 195309.22f, 17088f);
        /// <summary>
        /// Spawns a placed reference from its record into Appalachia and marks it as a quest item;
        /// returns null when the record is not found or the spawn fails, so callers must handle a
        /// missing marker.
        /// </summary>
        private TesObject SpawnMarkerObject(uint markerForm)
        {
            var def = worldState.DataService.Get<REFR>(markerForm);
            if (def == null) return null;

            var spawned = worldState.ObjectManager.SpawnPlacedRef(def, WorldStateService.Appalachia);
            if (spawned != null)
                spawned.IsQuestItem = true;

            return spawned;
        }

        /// <summary>
        /// One entry per side: the trigger reference spawned in Init, its centre, half-extents on
        /// each axis and its rotation about Z in radians. StartBoxContaining uses these numbers
        /// whenever the spawned trigger has no usable bounds.
        /// </summary>
        private static readonly StartBox[] StartBoxes =
        [
            new(0x002980B2, 1, new Vector3(61730.9f, 190390.5f, 18545.25f), new Vector3(1611.77f, 934.41f, 370.92f), 1.570797f),
            new(0x002980B1, 2, new Vector3(56455.73f, 195445.61f, 17200.63f), new Vector3(1073.82f, 1078.95f, 112.91f), 0.3626248f),
        ];
        /// <summary>
        /// Side is the key under which Init stores the spawned trigger in startBoxObjects, so both
        /// entries must carry different sides.
        /// </summary>
        private sealed record StartBox(uint Ref, int Side, Vector3 Center,
            Vector3 HalfExtents, float RotationZ);

        /// <summary>
        /// Six Union and five Confederate robots spawned when the battle starts, each at a fixed
        /// spot with the AI package it should run; two Confederate pairs share a spot and a
        /// package.
        /// </summary>
        private static readonly Preset[] Presets =
        [
            new("SEProtectron", true, new Vector3(60786.92f, 188068.94f, 18917.72f), 0x0034A4A7),
            new("SGate02Protectron", true, new Vector3(60494.76f, 189805.03f, 18925.81f), 0x0034A4A8),
            new("SGate01Protectron", true, new Vector3(60575.75f, 190571.45f, 18893.13f), 0x0034A4AA),
            new("SWProtectron", true, new Vector3(60866.05f, 192007.83f, 18899.08f), 0x0034A4AC),
            new("WProtectron", true, new Vector3(62363.34f, 192108.31f, 18939.38f), 0x0034A4AD),
            new("NWProtectron", true, new Vector3(63282.91f, 191653.14f, 18939.69f), 0x0034A4AE),
            new("ConfederateGutsy01", false, new Vector3(57650.59f, 193766.7f, 17266.89f), 0x002980B8),
            new("ConfederateGutsy02", false, new Vector3(57650.59f, 193766.7f, 17266.89f), 0x002980B8),
            new("ConfederateGutsy03", false, new Vector3(61954.1f, 194669.36f, 18016f), 0x00362290),
            new("ConfederateGutsy04", false, new Vector3(61954.1f, 194669.36f, 18016f), 0x00362290),
            new("ConfederateGutsy05", false, new Vector3(57021.42f, 188885.98f, 17928.82f), 0x00362292),
        ];
        /// <summary>
        /// Union picks the Union robot base and also decides height handling: StartBattle snaps
        /// only non-Union presets to the ground.
        /// </summary>
        private sealed record Preset(string Alias, bool Union, Vector3 Pos, uint Package);

        /// <summary>
        /// Each SpawnWaves call walks all four entries; Size is clamped to 1..5 and one is added,
        /// so the sizes 3, 1, 3, 1 yield 4 + 2 + 4 + 2 = 12 robots per wave.
        /// </summary>
        private static readonly (string Alias, bool Union, int Size)[] Waves =
        [
            ("UnionHard", true, 3),
            ("UnionEasy", true, 1),
            ("ConfederateHard", false, 3),
            ("ConfederateEasy", false, 1),
        ];

        #endregion

        /// <summary>
        /// Phases only move forward, each through one transition method: OnTalkedToCurator,
        /// OpenSideSelection, CloseSideSelection (or StartBattle) and EndEvent.
        /// </summary>
        enum Phase
        {
            WaitingForCurator,  // before anyone talked to the Curator
            Gathering,          // the player heard the Curator and is heading to the muster
            ChoosingSides,      // go to your start box
            Battle,             // fighting
            Ended
        }

        /// <summary>
        /// Target lists handed to JoinAsHudQuest and UpdateQuestTargetList on each join;
        /// BuildWaypoint refills addedTargets every time.
        /// </summary>
        readonly List<RemovedTarget> removedTargets = new();

        private readonly List<Target> addedTargets = new();

        /// <summary>
        /// Hosts found or spawned by ResolveHost; it is passed to TrackActorList in Init and
        /// scanned by HasLiveHost and SyncHosts.
        /// </summary>
        readonly List<Actor> hostNpcs = new(); // authored hosts taken over for this event (restored on end)
        /// <summary>
        /// Membership here is what counts as a live robot for scoring and damage filters;
        /// OnRobotDown scores only ids it can still remove.
        /// </summary>
        readonly HashSet<uint> unionAlive = new(); // entity ids of this event's spawned union robots
        readonly HashSet<uint> confederateAlive = new();
        /// <summary>
        /// A removal from this set on a robot's death is what starts the waves, so only preset
        /// robots trigger them.
        /// </summary>
        readonly HashSet<uint> presetRobots = new(); // the preset-spawned robots
        readonly Dictionary<uint, int> playerSide = new(); // 1 = Union, 2 = Confederate
        /// <summary>
        /// Keyed by entity id; a present key means the host is already taken over and TakeOverHost
        /// skips it.
        /// </summary>
        readonly Dictionary<uint, Action> hostRestore = new(); // entity id → undo one host takeover
        /// <summary>
        /// Holds only the damage filter EnrollSide itself installed, so LeaveSide can tell its own
        /// filter from one set elsewhere.
        /// </summary>
        readonly Dictionary<uint, Func<Actor, bool>> playerShields = new();
        /// <summary>
        /// Start-box trigger objects spawned in Init, keyed by side; a side is absent when its
        /// trigger failed to spawn.
        /// </summary>
        readonly Dictionary<int, TesObject> startBoxObjects = new();
        Phase phase;
        /// <summary>
        /// Deadline on the world timestamp in milliseconds for the current phase; each phase step
        /// resets it.
        /// </summary>
        uint phaseEndsAtMs;
        uint nextWaveAtMs;
        /// <summary>
        /// End of the late-join window within the battle; after it, boxes and guides no longer
        /// enrol players.
        /// </summary>
        uint lateJoinAtMs;
        bool wavesStarted;
        bool lateJoinClosed;
        int unionScore;
        int confederateScore;
        Actor curator; // the Curator host
        /// <summary>
        /// Kept in a field so Dispose can hand the same delegate back when unsubscribing.
        /// </summary>
        Action<Actor, Actor> playerDeathHandler;
        /// <summary>
        /// Entity ids of the spawned markers that ResolveAliasEntity returns for aliases 8 and 36;
        /// 0 when the spawn failed.
        /// </summary>
        uint confederateStartEntity;
        uint lateStartUnionEntity;
        /// <summary>
        /// Only one player at a time can be waiting on the intro; others who activate the Curator
        /// meanwhile are ignored.
        /// </summary>
        Actor introTalker; // the player waiting for the Curator's intro to finish
        uint introAdvanceAtMs;
        /// <summary>
        /// Static, so it paces restarts across instances: EndEvent sets it five minutes ahead and
        /// EnsureStarted waits for it.
        /// </summary>
        private static uint NextStartAtMs; // restart pacing; 0 = start at once
        private static uint keepAliveTimer;

        /// <summary>
        /// Sets identity and radii, then stops with nothing running if the root marker cannot be
        /// spawned; IsRunning is only set at the end.
        /// </summary>
        public override void Init()
        {
            questIndex = Quests.BattleThatNeverWas;
            questFormID = QuestForm;
            base.Init();
            qpRoot = UnionMusterMarker;
            EntryRadius = 8000f;
            ExitRadius = 10000f;
            ApplyDefaultEventQuestRadii();
            // Without the root marker nothing else is spawned, the player-death handler is not
            // subscribed and the quest is not registered as active.
            if (SpawnQuestRootMarker() == null)
            {
                Logging.Write(LogLevel.Event, "TW009: root marker 0x{0:X8} not resolved; event not started.", qpRoot);
                return;
            }

            // A failed marker spawn leaves 0 here, and ResolveAliasEntity then falls back to the
            // marker's form id.
            confederateStartEntity = SpawnMarkerObject(ConfederateMusterMarker)?.EntityId ?? 0;
            lateStartUnionEntity = SpawnMarkerObject(LateStartUnionMarker)?.EntityId ?? 0;
            // A box whose trigger cannot spawn is left out of startBoxObjects; StartBoxContaining
            // then uses the rotated-box test alone for that side.
            foreach (var (@ref, side, _, _, _) in StartBoxes)
            {
                var trigger = SpawnMarkerObject(@ref);
                if (trigger != null)
                {
                    trigger.EnsureBoundsAndTriggerRegistered();
                    startBoxObjects[side] = trigger;
                }
            }
            TrackActorList(hostNpcs);

            // Publishing the event must come before the next line, which reads the instance id
            // from the event quest manager entry it creates.
            worldState.EventQuestManager.PublicEvent(questFormID, questIndex, qpRoot, true, (ushort)TalkObjective,
                new List<ushort> { (ushort)TalkObjective }, false, false,
                new List<Server76.Logic.Data.Snapshots.Components.BaseComponentTypes.NetworkQuestComponent.Widget>(), 18000, true);
            instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;

            worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);
            startStage = StartStage;
            currentStage.Add(StartStage);
            currentObjective.Add(TalkObjective);
            // Writes the zero scores into the kill globals so the counters start from 0.
            SetScoreGlobals();
            playerDeathHandler = OnPlayerDeath;
            worldState.EventService.SubscribePlayerDeath(playerDeathHandler);
            IsRunning = true;
            Logging.Write(LogLevel.Event,
                "TW009: The Battle that Never Was is standing by at Prickett's Fort (instance 0x{0:X8}) — talk to the Curator to begin.", instanceid);
        }

        /// <summary>
        /// The base join runs first; the rest is skipped for a missing actor or an instance that is
        /// retiring or awaiting cleanup.
        /// </summary>
        public override void ActorJoinQuest(AccountSession session)
        {
            base.ActorJoinQuest(session);
            if (session?.ActiveActor == null || ReadyForCleanUp || Retired) return;

            // Hosts are resolved before the waypoint is built, so the waypoint can point at the
            // Curator's live entity id instead of the reference form.
            EnsureHosts();

            BuildWaypoint();
            JoinAsHudQuest(session, addedTargets, removedTargets);
            UpdateQuestTargetList(addedTargets, removedTargets, session);

            var player = session.ActiveActor;
            // Only a player still holding a side during the side window gets the follow-guide
            // objective again; enrolment itself is not repeated.
            if (playerSide.TryGetValue(player.EntityId, out var steerSide)
                && phase == Phase.ChoosingSides)
            {
                // Re-join during the choose-a-side window: re-show this walker's side objective.
                ShowObjectiveTo(player, steerSide == SideUnion ? FollowUnionGuideObjective : FollowConfederateGuideObjective);
            }
            // A player joining mid-battle receives the current score text at once instead of
            // waiting for the next score change.
            if (phase == Phase.Battle)
                PushScore(player);
        }

        /// <summary>
        /// Side, faction and damage shield are stripped, with the leave message, before the base
        /// class handles the exit.
        /// </summary>
        public override void ActorExitQuest(AccountSession session)
        {
            if (session?.ActiveActor != null) LeaveSide(session.ActiveActor, showMessage: true);
            base.ActorExitQuest(session);
        }

        /// <summary>
        /// Drops only the id-keyed entries; unlike LeaveSide it needs no actor, so it works when
        /// the player object is already gone.
        /// </summary>
        public override void PurgePlayer(uint entityId)
        {
            base.PurgePlayer(entityId);
            playerSide.Remove(entityId);
            playerShields.Remove(entityId);
        }

        /// <summary>
        /// Ignores activations by actors outside this event's player set.
        /// </summary>
        public override void HandleActivation(TesObject tesObject, Actor interactingActor = null)
        {
            base.HandleActivation(tesObject, interactingActor);
            if (tesObject == null || interactingActor == null || !players.Contains(interactingActor.EntityId))
                return;

            // Pre-battle: activating the Curator starts the intro for this player.
            if (phase == Phase.WaitingForCurator && IsHost(tesObject, CuratorRef, CuratorBase))
            {
                // Players still inside the Buried with Honor introduction are not recorded, so
                // their talk cannot start the event; the intro fallback deadline is 12,000 ms
                // after the first eligible activation.
                if (introTalker == null && !NeedsBuriedWithHonorIntroduction(interactingActor))
                {
                    introTalker = interactingActor;
                    introAdvanceAtMs = worldState.Timestamp + (uint)(IntroFallbackSeconds * 1000);
                }
                // Returns even when no talker was recorded, so a Curator activation never reaches
                // the guide check below.
                return;
            }

            // Battle: activating a side guide enrolls a late joiner on that side.
            if (phase == Phase.Battle && !lateJoinClosed && !playerSide.ContainsKey(interactingActor.EntityId))
            {
                if (IsHost(tesObject, UnionGuideRef, UnionGuideBase))
                    EnrollSide(interactingActor, SideUnion);
                else if (IsHost(tesObject, ConfederateGuideRef, ConfederateGuideBase))
                    EnrollSide(interactingActor, SideConfederate);
            }
        }

        /// <summary>Host match by the authored reference or by the NPC base form.</summary>
        private static bool IsHost(TesObject obj, uint achr, uint baseForm)
            => obj.EntityId == achr
               || obj.originalFormID == achr
               || obj.ReferenceFormID == baseForm
               || obj is Actor a && a.baseNPCType.GetFormID() == baseForm;

        /// <summary>
        /// Per-tick driver: every phase transition except battle end by debug command, and the
        /// late-join closure, happen here from timestamps.
        /// </summary>
        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);
            if (phase == Phase.Ended || ReadyForCleanUp) return;

            // Hosts are re-checked only while players are present, so an empty event does not
            // respawn missing hosts.
            if (players.Count > 0) EnsureHosts();
            var now = worldState.Timestamp;

            switch (phase)
            {
                case Phase.WaitingForCurator:
                    // The intro completes when the Curator's dialogue stage reaches TalkedStage or
                    // the fallback deadline passes, whichever comes first; passing true skips the
                    // introduction re-check and the intro scene in OnTalkedToCurator.
                    if (introTalker != null
                        && ((curator?.DialogueQuest?.QuestFormID == QuestForm
                             && curator.DialogueQuest.Stage >= TalkedStage)
                            || now >= introAdvanceAtMs))
                        OnTalkedToCurator(introTalker, true);
                    break;
                case Phase.Gathering:
                    if (now >= phaseEndsAtMs)
                        OpenSideSelection();
                    break;
                case Phase.ChoosingSides:
                    // During the window players may move between boxes and change or drop their
                    // side.
                    UpdateStartBoxMembership(allowSwitching: true);
                    if (now >= phaseEndsAtMs)
                        CloseSideSelection();
                    break;
                case Phase.Battle:
                    // During the late-join window box membership is still scanned, but with
                    // switching off only players without a side get enrolled.
                    if (!lateJoinClosed)
                    {
                        UpdateStartBoxMembership(allowSwitching: false);
                        if (now >= lateJoinAtMs)
                        {
                            lateJoinClosed = true;
                            BroadcastStage(LateJoinStage);
                        }
                    }
                    // Waves stay off until the first preset robot falls; after that a new wave
                    // follows every 240 seconds.
                    if (wavesStarted && now >= nextWaveAtMs)
                        SpawnWaves();
                    if (now >= phaseEndsAtMs)
                        EvaluateVictory();
                    break;
            }
        }

        #region - phase steps -

        /// <summary>
        /// Moves the event from waiting to gathering; the debug Advance path calls it with
        /// viaDialogue false, which re-checks the introduction and plays the intro scene.
        /// </summary>
        void OnTalkedToCurator(Actor player, bool viaDialogue = false)
        {
            // A null player passes the introduction check, since NeedsBuriedWithHonorIntroduction
            // returns false for null.
            if (phase != Phase.WaitingForCurator
                || (!viaDialogue && NeedsBuriedWithHonorIntroduction(player))) return;
            Logging.Write(LogLevel.Event, "TW009: {0} talked to the Curator — the reenactment is gathering.", player?.EntityId.ToHex());
            phase = Phase.Gathering;
            introTalker = null;
            // The gathering length comes from the join-quest global, or 120 s (120,000 ms) when
            // the global is missing or not positive.
            phaseEndsAtMs = worldState.Timestamp + GlobalMs(JoinQuestTimerGlobal, 120f);
            BroadcastStage(TalkedStage);
            CompleteObjective(TalkObjective);
            ShowObjective(GatherObjective);
            if (!viaDialogue) PlaySceneDialogue(IntroScene, 4);
        }

        /// <summary>
        /// Opens the side window with both join objectives shown; the deadline uses the join-side
        /// global with a 120 s fallback.
        /// </summary>
        void OpenSideSelection()
        {
            phase = Phase.ChoosingSides;
            phaseEndsAtMs = worldState.Timestamp + GlobalMs(JoinSideTimerGlobal, 120f);
            BroadcastStage(JoinSideStage);
            CompleteObjective(GatherObjective);
            ShowObjective(JoinUnionObjective);
            ShowObjective(JoinConfederateObjective);
            Logging.Write(LogLevel.Event, "TW009: choose a side — the start boxes are open for {0:0}s.",
                (phaseEndsAtMs - worldState.Timestamp) / 1000.0);
        }

        /// <summary>
        /// Closes the side window; the battle starts only if at least one enrolled player is still
        /// in the event.
        /// </summary>
        void CloseSideSelection()
        {
            BroadcastStage(JoinSideExpiredStage);
            CompleteObjective(JoinUnionObjective);
            CompleteObjective(JoinConfederateObjective);
            // Each enrolled player's follow-guide objective is completed individually, since only
            // that player was shown it.
            foreach (var player in EventPlayers())
                if (playerSide.TryGetValue(player.EntityId, out var side))
                    CompleteObjectiveFor(player, side == SideUnion ? FollowUnionGuideObjective : FollowConfederateGuideObjective);

            // An enrolled id counts only while it is still in players; with none left the event
            // ends as a failure at NoPlayersStage.
            if (!playerSide.Keys.Any(id => players.Contains(id)))
            {
                Logging.Write(LogLevel.Event, "TW009: nobody picked a side — the reenactment is called off.");
                EndEvent(NoPlayersStage, success: false);
                return;
            }
            StartBattle();
        }

        /// <summary>
        /// Starts the battle clock (battle global, fallback 300 s) and the late-join deadline
        /// (join-cancel global, fallback 120 s), both measured from the same timestamp.
        /// </summary>
        void StartBattle()
        {
            phase = Phase.Battle;
            var now = worldState.Timestamp;
            phaseEndsAtMs = now + GlobalMs(BattleTimerGlobal, 300f);
            lateJoinAtMs = now + GlobalMs(JoinCancelTimerGlobal, 120f);
            BroadcastStage(PresetsStage);

            // Union presets keep their stored height; Confederate presets are snapped to the
            // ground.
            foreach (var anchor in Presets)
            {
                var robot = SpawnRobot(anchor.Union, anchor.Pos, snapToGround: !anchor.Union);

                if (robot == null) continue;
                presetRobots.Add(robot.EntityId);
                // When the package cannot be applied or the robot has no AI, a Confederate preset
                // is instead sent toward the Union muster marker; a Union preset is left standing.
                if (!(robot.AI?.PackageHandler(robot, anchor.Package) ?? false)
                    && !anchor.Union)
                    robot.AI?.SetMoveToTarget(UnionMusterMarker);
            }

            ShowObjective(ScoreObjective);
            BroadcastScore();
            // The logged robot counts are the live sets after spawning, so failed spawns are not
            // counted.
            PlaySceneDialogue(StartAttackScene, 4);
            Logging.Write(LogLevel.Event, "TW009: battle on — {0} Union vs {1} Confederate robots, {2} player(s) enrolled, {3:0}s on the clock.",
                unionAlive.Count, confederateAlive.Count, playerSide.Count, (phaseEndsAtMs - now) / 1000.0);
        }

        /// <summary>
        /// Runs once per instance: wavesStarted blocks any later call, and it does nothing outside
        /// the battle.
        /// </summary>
        void StartWaves()
        {
            if (wavesStarted || phase != Phase.Battle) return;
            wavesStarted = true;
            BroadcastStage(WavesStage);
            SpawnWaves();
        }

        /// <summary>
        /// The next-wave deadline is moved before spawning, so a wave that spawns nothing still
        /// waits the full interval.
        /// </summary>
        void SpawnWaves()
        {
            nextWaveAtMs = worldState.Timestamp + (uint)(WaveIntervalSeconds * 1000);
            foreach (var (alias, union, size) in Waves)
            {
                var origin = union ? UnionMusterPos : ConfederateMusterPos;
                // A size of 3 gives 4 robots and a size of 1 gives 2.
                var count = Math.Clamp(size, 1, 5) + 1; // always brings one extra
                for (var i = 0; i < count; i++)
                {
                    // The ring point keeps the muster height, so snapping to the ground is needed
                    // here; each robot then heads for the other side's muster marker.
                    var robot = SpawnRobot(union, RingPosition(origin, WaveSpawnRadius), snapToGround: true);
                    robot?.AI?.SetMoveToTarget(union ? ConfederateMusterMarker : UnionMusterMarker);
                }
                Logging.Write(LogLevel.Event, "TW009: wave '{0}' — {1} robot(s).", alias, count);
            }
        }

        /// <summary>
        /// Chooses the result stage from the scores, then always ends the event as a success.
        /// </summary>
        void EvaluateVictory()
        {
            BroadcastStage(EvaluateStage);
            // Both 0 gives NoScoreStage 805; Union 5 vs Confederate 2 gives UnionWinStage 801; 2
            // vs 5 gives 802; 3 vs 3 gives TieStage 800.
            var result = unionScore == 0 && confederateScore == 0
                ? NoScoreStage
                : unionScore > confederateScore ? UnionWinStage
                : confederateScore > unionScore ? ConfederateWinStage
                : TieStage;
            Logging.Write(LogLevel.Event, "TW009: battle over — Union {0}, Confederate {1} → stage {2}.", unionScore, confederateScore, result);
            BroadcastStage(result);
            CompleteObjective(ScoreObjective);
            PlaySceneDialogue(FinaleScene, 4);
            EndEvent(EndStage, success: true);
        }

        /// <summary>
        /// Single shutdown path for both results; a second call returns at once because the phase
        /// is already Ended.
        /// </summary>
        void EndEvent(ushort finalStage, bool success)
        {
            if (phase == Phase.Ended) return;
            // Phase is set to Ended first, so EnsureHosts, Tick and LeaveSide's messages stop
            // reacting during the teardown below.
            phase = Phase.Ended;
            IsRunning = false;

            // Kill the event's robots.
            foreach (var id in unionAlive.Concat(confederateAlive).ToArray())
                if (worldState.ObjectManager[id] is Actor bot)
                    bot.SetDead("TW009 ended", false, false);
            // The kill loop above walks a copied array, so callbacks fired by a robot's death
            // cannot break the enumeration; the sets are then emptied whatever those callbacks
            // did.
            unionAlive.Clear();
            confederateAlive.Clear();
            presetRobots.Clear();

            // Hand the taken-over hosts back to their normal life.
            foreach (var restore in hostRestore.Values.ToArray()) restore();
            hostRestore.Clear();
            hostNpcs.Clear();

            // Every walker leaves his side.
            foreach (var player in EventPlayers())
                LeaveSide(player, showMessage: false);

            // The same stage flags BroadcastStage uses are applied before the final stage goes to
            // each player.
            getFlags |= QuestFlags.SetStage | QuestFlags.Unk12;
            foreach (var player in EventPlayers())
            {
                worldState.QuestManager.InvokeQuest(player, instanceid, questIndex, finalStage, getFlags, 0, 7u, 1u, 0u, false, true, 0, 0, 65535,
                    new List<Alias>(), false, 0u, false, new List<TextVarVal>(), null, null, null, null, 0u);
            }

            // The final stage is recorded once, even when EndEvent is reached again through a new
            // instance path.
            if (!completedStage.Contains(finalStage))
                completedStage.Add(finalStage);
            // Sets the static restart time that EnsureStarted compares with the world timestamp.
            NextStartAtMs = worldState.Timestamp + 300_000; // restart after five minutes

            FinishEvent(success);
        }

        /// <summary>
        /// The death handler is unsubscribed before the base dispose, and cleared so a second
        /// Dispose does not unsubscribe again.
        /// </summary>
        public override void Dispose()
        {
            if (playerDeathHandler != null)
            {
                worldState?.EventService.UnsubscribePlayerDeath(playerDeathHandler);
                playerDeathHandler = null;
            }
            base.Dispose();
        }

        #endregion

        #region - sides, shields, scoring -

        /// <summary>Standing in a start box picks that side.</summary>
        void UpdateStartBoxMembership(bool allowSwitching)
        {
            // allowSwitching is true during the side window and false during the late-join window
            // of the battle.
            foreach (var player in EventPlayers())
            {
                var stood = StartBoxContaining(player.Position);
                playerSide.TryGetValue(player.EntityId, out var currentSide);
                if (stood == currentSide) continue;
                // With switching off, players who already have a side keep it wherever they stand;
                // only sideless players are handled.
                if (currentSide != 0 && !allowSwitching) continue; // after the window: keep your colors

                // Stepping out of every box clears the side only while switching is allowed;
                // during the battle a sideless player outside the boxes is left alone.
                if (stood == 0)
                {
                    if (allowSwitching) LeaveSide(player, showMessage: true);
                }
                else
                {
                    // Changing boxes first leaves the old side, so the old faction and shield go
                    // before the new ones are added.
                    if (currentSide != 0) LeaveSide(player, showMessage: true); // switching sides
                    EnrollSide(player, stood);
                }
            }
        }

        /// <summary>
        /// The side whose start box holds the position, or 0. The trigger's own bounds are tried
        /// first; otherwise the box is tested rotated by its Z rotation in both directions.
        /// </summary>
        int StartBoxContaining(Vector3 position)
        {
            // Returns the first matching side, so a point inside both boxes would count for the
            // box listed first.
            foreach (var box in StartBoxes)
            {
                // A spawned trigger with non-zero bounds is asked first; on a miss the rotated-box
                // test below still runs.
                if (startBoxObjects.TryGetValue(box.Side, out var trigger)
                    && trigger.Bounds != Vector3.Zero
                    && trigger.GetTriggerBox().Contains(position))
                    return box.Side;
                // The position is moved into the box's frame; points more than half-height plus
                // 250 units above or below the centre are ruled out at once.
                var local = position - box.Center;
                if (MathF.Abs(local.Z) > box.HalfExtents.Z + StartBoxZPadding) continue;
                // The offset is tested under both rotation signs, so either sign convention for
                // RotationZ matches.
                foreach (var rotation in new[] { box.RotationZ, -box.RotationZ })
                {
                    var cos = MathF.Cos(rotation);
                    var sin = MathF.Sin(rotation);
                    // Example for the Union box, rotation about π/2: cos≈0, sin≈1, so x = local.Y
                    // and y = -local.X; an offset of (900, 0, 0) gives |y| = 900, within the
                    // 934.41 half-extent, so the point is inside.
                    var x = local.X * cos + local.Y * sin;
                    var y = -local.X * sin + local.Y * cos;
                    if (MathF.Abs(x) <= box.HalfExtents.X && MathF.Abs(y) <= box.HalfExtents.Y)
                        return box.Side;
                }
            }
            // 0 means no side, matching the default playerSide yields for an unenrolled player.
            return 0;
        }

        /// <summary>
        /// Records the side, adds that side's faction once, installs a damage filter against the
        /// side's own robots and tells the player.
        /// </summary>
        void EnrollSide(Actor player, int side)
        {
            playerSide[player.EntityId] = side;
            var faction = side == SideUnion ? UnionFaction : ConfederateFaction;
            // The faction list is rebuilt rather than edited in place; a player already carrying
            // the faction is left unchanged.
            if (player.Factions?.Any(f => f.FormID == faction) != true)
                player.Factions = (player.Factions ?? new()).Append(new Faction { FormID = faction, Rank = 0 }).ToList();

            // The player's own side's robots don't hurt him.
            Func<Actor, bool> shield = attacker => IsSideRobot(attacker, side);
            // The filter is installed only when the player has none, and only then recorded, so a
            // filter set elsewhere is never replaced or later removed.
            if (player.IgnoreDamageFrom == null)
            {
                player.IgnoreDamageFrom = shield;
                playerShields[player.EntityId] = shield;
            }

            if (player.Session != null)
                worldState.ShowHUDMessage(player.Session, side == SideUnion ? UnionJoinMsg : ConfederateJoinMsg);
            // The follow-guide objective appears only during the side window; late joiners do not
            // get it.
            if (phase == Phase.ChoosingSides)
                ShowObjectiveTo(player, side == SideUnion ? FollowUnionGuideObjective : FollowConfederateGuideObjective);

            Logging.Write(LogLevel.Event, "TW009: player {0} enrolled on the {1} side.", player.EntityId.ToHex(),
                side == SideUnion ? "Union" : "Confederate");
        }

        /// <summary>
        /// Undoes EnrollSide; a player without a side returns at once, so repeated calls are
        /// harmless.
        /// </summary>
        void LeaveSide(Actor player, bool showMessage)
        {
            // Both side factions are removed, whichever one the player held.
            if (!playerSide.Remove(player.EntityId, out var side)) return;
            if (player.Factions != null)
                player.Factions = player.Factions.Where(f => f.FormID != UnionFaction && f.FormID != ConfederateFaction).ToList();
            // The filter is cleared only if it is still the exact delegate EnrollSide installed.
            if (playerShields.Remove(player.EntityId, out var shield) && ReferenceEquals(player.IgnoreDamageFrom, shield))
                player.IgnoreDamageFrom = null;
            if (phase == Phase.ChoosingSides)
                HideObjectiveFor(player, side == SideUnion ? FollowUnionGuideObjective : FollowConfederateGuideObjective);
            // EndEvent calls with showMessage false, and the Ended check also keeps messages quiet
            // during teardown.
            if (showMessage && phase != Phase.Ended && player.Session != null)
                worldState.ShowHUDMessage(player.Session, LeaveMsg);
        }

        /// <summary>True for this event's robot on the given side.</summary>
        bool IsSideRobot(Actor actor, int side)
            => actor != null && (side == SideUnion ? unionAlive : confederateAlive).Contains(actor.EntityId);

        /// <summary>A player on that side OR one of its robots.</summary>
        bool IsSameSide(Actor actor, int side)
            => IsSideRobot(actor, side) || (actor != null && playerSide.TryGetValue(actor.EntityId, out var s) && s == side);

        /// <summary>
        /// Called from each robot's death hook; a robot that is already out of the set, through a
        /// repeated death or a cleared set, scores nothing.
        /// </summary>
        void OnRobotDown(uint id, bool union)
        {
            var side = union ? unionAlive : confederateAlive;
            // Example: a Union robot falling gives Confederate +1, then globals and HUD text are
            // refreshed.
            if (!side.Remove(id)) return;

            // A fallen robot scores for the other side.
            if (union) confederateScore++;
            else unionScore++;
            SetScoreGlobals();
            BroadcastScore();

            // Only the first preset death starts waves; later ones fail StartWaves' own guard.
            if (presetRobots.Remove(id)) StartWaves();
            Logging.Write(LogLevel.Event, "TW009: score Union {0} — Confederate {1}.", unionScore, confederateScore);
        }

        /// <summary>
        /// Counts only during the battle and only for players who hold a side; the killer is not
        /// used.
        /// </summary>
        void OnPlayerDeath(Actor victim, Actor killer)
        {
            if (phase != Phase.Battle || victim == null)
                return;
            // A player who dies as a side's member scores for the opposite side.
            if (!playerSide.TryGetValue(victim.EntityId, out var side))
                return;

            // Example: an enrolled Union player dies, so the Confederate score rises by 2.
            if (side == SideUnion) confederateScore += PlayerKillValue;
            else unionScore += PlayerKillValue;

            SetScoreGlobals();
            BroadcastScore();
        }

        /// <summary>
        /// Mirrors the scores into the two kill globals through SetGlobal.
        /// </summary>
        void SetScoreGlobals()
        {
            SetGlobal(UnionKillsGlobal, unionScore);
            SetGlobal(ConfederateKillsGlobal, confederateScore);
        }

        void BroadcastScore()
        {
            foreach (var player in EventPlayers())
                PushScore(player);
        }

        /// <summary>
        /// Sends the score as quest text variables; a player without a session is skipped.
        /// </summary>
        void PushScore(Actor player)
        {
            if (player?.Session == null) return;
            var values = new List<TextVarVal>();
            AddTextValue(values, "UnionKills", unionScore);
            AddTextValue(values, "ConfederateKills", confederateScore);
            // The stage sent is the one most recently broadcast, or StartStage before any
            // broadcast.
            var stage = currentStage.Count > 0 ? currentStage[^1] : StartStage;
            worldState.QuestManager.SetHUDQuestText(instanceid, questIndex, player.Session, 0xFFFF, 32626, 0, 0,
                null, values, null, stage, null);
        }

        /// <summary>
        /// The variable id is the name's position in the quest's text variable list, matched
        /// ignoring case; if the list or the name is missing, nothing is added.
        /// </summary>
        void AddTextValue(List<TextVarVal> values, string name, float value)
        {
            var index = getQuest?.QTVR_Variables?.FindIndex(variable => string.Equals(variable, name, StringComparison.OrdinalIgnoreCase)) ?? -1;
            if (index >= 0) values.Add(new TextVarVal { Id = (uint)index, Value = value });
        }

        #endregion

        #region - support-only participant state -

        /// <summary>
        /// True while the player still has to finish the Buried with Honor introduction
        /// (or is talking to the Curator inside it).
        /// </summary>
        static bool NeedsBuriedWithHonorIntroduction(Actor player)
        {
            // No quest instance means the introduction is needed unless the player's completed
            // list holds it; the list is read under its own lock.
            var instance = player?.GetQuestInstance(Quests.BuriedwithHonor);
            if (instance == null)
            {
                if (player == null) return false;
                lock (player.completedQuestIndexes)
                    return !player.completedQuestIndexes.Contains((uint)Quests.BuriedwithHonor);
            }
            // With an instance, the introduction counts as unfinished below stage 200, and also
            // while the player is in dialogue with the Curator's reference.
            return instance.CurrentStage < 200 || player.InDialogueWithActor == CuratorRef;
        }

        #endregion

        #region - hosts and robots -

        /// <summary>
        /// Re-resolves the Curator whenever it is null, dead or no longer in the object manager,
        /// and each guide whenever HasLiveHost finds no live record.
        /// </summary>
        void EnsureHosts()
        {
            if (phase == Phase.Ended) return;
            // Only the Curator has its own field; the guides are found again through hostNpcs each
            // tick.
            if (curator == null || curator.IsDead || worldState.ObjectManager[curator.EntityId] == null)
            {
                curator = ResolveHost(CuratorRef, CuratorBase, CuratorPos);
                if (curator != null)
                    curator.UpdateComponent<ActorCoreSnapshotComponent>(item => item.Name = "Curator");
            }
            // ResolveHost's result is not kept here; it adds the guide to hostNpcs, which
            // HasLiveHost reads next time.
            if (!HasLiveHost(UnionGuideRef, UnionGuideBase))
                ResolveHost(UnionGuideRef, UnionGuideBase, UnionGuidePos);
            if (!HasLiveHost(ConfederateGuideRef, ConfederateGuideBase))
                ResolveHost(ConfederateGuideRef, ConfederateGuideBase, ConfederateGuidePos);
        }

        /// <summary>A side guide counts as present only while some host record carrying
        /// his reference or base is alive.</summary>
        bool HasLiveHost(uint reference, uint baseForm)
            => hostNpcs.Any(h => !h.IsDead && worldState.ObjectManager[h.EntityId] != null
                                 && (h.EntityId == reference || h.originalFormID == reference
                                     || h.ReferenceFormID == baseForm));

        /// <summary>
        /// Applies to the three host bases only; any other base form is left untouched, as is an
        /// actor without AI.
        /// </summary>
        internal static void ConfigureHostActor(Actor host, uint baseForm)
        {
            if (host?.AI == null) return;
            // Hosts become essential, friendly and non-aggressive, are pinned in place and drop
            // any combat target or walk in progress.
            switch (baseForm)
            {
                case CuratorBase:
                case UnionGuideBase:
                case ConfederateGuideBase:
                    {
                        host.Essential = true;
                        host.AI.FriendlyToPlayers = true;
                        host.AI.SetAggression(false);
                        host.AI.SetAggressionLevel(0);
                        host.AI.SetCanRoam(false);
                        host.AI.SetFixedPosition(true);
                        host.AI.Combat?.RemoveTarget();
                        host.AI.Walker?.StopWalking();
                        break;
                    }
            }
        }

        /// <summary>
        /// Prefers the placed actor found by its reference form; spawns from the base only when
        /// that actor is missing or dead, passing the reference so the spawn carries it.
        /// </summary>
        Actor ResolveHost(uint achr, uint baseForm, Vector3 pos)
        {
            var host = worldState.ObjectManager.GetByOriginalFormId(achr, WorldStateService.Appalachia) as Actor;
            if (host == null || host.IsDead)
            {
                // Only if the placed host is really gone do we spawn one.
                host = SpawnActor(baseForm, pos, false, achr);
                // A failed spawn returns null without adding anything to hostNpcs.
                if (host == null) return null;
            }

            // Held near the clearing; not roaming.
            ConfigureHostActor(host, baseForm);

            // The same actor is added once; TakeOverHost below skips hosts it already holds.
            if (!hostNpcs.Contains(host))
                hostNpcs.Add(host);
            TakeOverHost(host, achr, pos);
            return host;
        }

        /// <summary>
        /// Takes over a host's dialogue and packages for this event; the previous state is
        /// restored when the event ends.
        /// </summary>
        void TakeOverHost(Actor host, uint achr, Vector3 home)
        {
            // One takeover per entity id; a respawned host with a new id gets its own takeover and
            // restore action.
            if (host == null || hostRestore.ContainsKey(host.EntityId)) return;
            // The Curator gets alias 0 and no late-start package; the guides get their alias and
            // their side's late-start package.
            var alias = achr == CuratorRef ? 0
                : achr == UnionGuideRef ? UnionGuideAlias
                : ConfederateGuideAlias;
            // The dialogue filter lets only players who are past the Buried with Honor
            // introduction talk to the Curator; the guides answer everyone.
            var lateStartPackage = achr == UnionGuideRef ? UnionLateStartPackage
                : achr == ConfederateGuideRef ? ConfederateLateStartPackage
                : 0u;

            // Dialogue: snapshot first, dress, restore on end.
            var restoreDialogue = worldState.DialogueManager.TakeOverActorDialogue(host,
                new NpcDialogueQuestState
                {
                    QuestFormID = QuestForm,
                    InstanceId = instanceid,
                    FilledAliasId = alias,
                    Stage = CurrentStage
                },
                player => achr != CuratorRef || !NeedsBuriedWithHonorIntroduction(player));

            // Quest packages: snapshot, replace, undo on end.
            var savedAliasPackages = host.QuestAliasPackages;
            // The package fields are captured before being replaced, and the restore closure
            // writes them back.
            var savedSpawnPackages = host.SpawnPackages;
            var savedResolver = host.PackageAliasResolver;
            var savedOwningQuest = host.OwningQuestFormId;
            var savedOwningStage = host.OwningQuestStage;
            host.OwningQuestFormId = QuestForm;
            host.OwningQuestStage = CurrentStage;
            // Guides run their late-start package first and then the stay-in-place package; the
            // Curator only stays in place.
            host.QuestAliasPackages = lateStartPackage == 0 ? [] : [lateStartPackage];
            host.SpawnPackages = lateStartPackage == 0
                ? [StayAtEditorLocationPackage]
                : [lateStartPackage, StayAtEditorLocationPackage];
            host.PackageAliasResolver = ResolveAliasEntity;
            // A host more than 250 units from its home is teleported back before its packages are
            // re-evaluated.
            if (Vector3.Distance(host.Position, home) > 250f)
                host.SetPosition(home, host.Rotation, WorldStateService.Appalachia, false, true, 1f, false, 3351136u,
                    Server76.Common.Common.MotionSequence.Teleport, false);
            host.AI?.ReevaluatePackages(host.SpawnPackages);

            // The closure owns the saved state; EndEvent runs every closure once and then clears
            // the map.
            hostRestore[host.EntityId] = () =>
            {
                restoreDialogue();
                host.QuestAliasPackages = savedAliasPackages;
                host.SpawnPackages = savedSpawnPackages;
                host.PackageAliasResolver = savedResolver;
                host.OwningQuestFormId = savedOwningQuest;
                host.OwningQuestStage = savedOwningStage;
                if (!host.IsDead) host.AI?.ReevaluatePackages(host.SpawnPackages);
            };
        }

        /// <summary>PackageAliasResolver: this event's aliases.</summary>
        uint ResolveAliasEntity(uint alias) => alias switch
        {
            0 => curator?.EntityId ?? CuratorRef,
            7 => qpRoot,
            8 => confederateStartEntity != 0 ? confederateStartEntity : ConfederateMusterMarker,
            36 => lateStartUnionEntity != 0 ? lateStartUnionEntity : LateStartUnionMarker,
            _ => 0
        };

        /// <summary>
        /// The last stage added by BroadcastStage, which is the most recent broadcast rather than
        /// the highest; after LateJoinStage 50 it reads 50.
        /// </summary>
        ushort CurrentStage => currentStage.Count > 0 ? currentStage[^1] : StartStage;

        /// <summary>
        /// Moves every taken-over host's dialogue and owning stage up to the new stage and
        /// re-evaluates its packages.
        /// </summary>
        void SyncHosts(ushort stage)
        {
            // Walks a copy, and only over hosts that are still taken over.
            foreach (var host in hostNpcs.ToArray())
            {
                // Stages here only rise: a lower broadcast such as LateJoinStage 50 leaves hosts
                // already at 500 untouched.
                if (host == null || !hostRestore.ContainsKey(host.EntityId)) continue;
                if (host.DialogueQuest?.QuestFormID == QuestForm && stage > host.DialogueQuest.Stage)
                    host.DialogueQuest.Stage = stage;
                if (stage > host.OwningQuestStage)
                {
                    host.OwningQuestStage = stage;
                    // From stage 500 on, hosts carrying a late-start package are unpinned so that
                    // package can move them; the Curator has none and stays fixed.
                    if (stage >= PresetsStage && host.QuestAliasPackages?.Count > 0)
                        host.AI?.SetFixedPosition(false);
                    if (!host.IsDead) host.AI?.ReevaluatePackages(host.SpawnPackages);
                }
            }
        }

        /// <summary>
        /// Spawns a robot for one side: it gets that side's faction and name and ignores damage
        /// from its own side.
        /// </summary>
        Actor SpawnRobot(bool union, Vector3 pos, bool snapToGround)
        {
            // The robot's faction list keeps other factions, drops both side factions and adds its
            // own.
            var soldier = SpawnActor(union ? UnionRobotBase : ConfederateRobotBase, pos, snapToGround);
            if (soldier == null) return null;
            var side = union ? SideUnion : SideConfederate;
            var faction = union ? UnionFaction : ConfederateFaction;
            soldier.Factions = (soldier.Factions ?? new())
                .Where(f => f.FormID != UnionFaction && f.FormID != ConfederateFaction)
                .Append(new Faction { FormID = faction, Rank = 0 })
                .ToList();
            soldier.UpdateComponent<ActorCoreSnapshotComponent>(item => item.Name = union ? UnionSoldierName : ConfederateSoldierName);
            // The filter checks the live sets and the side map at damage time, so robots spawned
            // later and players enrolled later are covered too.
            soldier.IgnoreDamageFrom = attacker => IsSameSide(attacker, side);
            soldier.AI?.Combat?.RemoveTarget();
            soldier.AI?.SetAlwaysActive(true);
            // The id is captured once, so the death hook still reports the right robot however the
            // actor changes.
            var id = soldier.EntityId;
            (union ? unionAlive : confederateAlive).Add(id);
            // The robot joins the live set before the hook is attached, so any death it reports
            // can be scored.
            soldier.OnDeath += _ => OnRobotDown(id, union);
            return soldier;
        }

        /// <summary>A point ringed around an origin (uniform angle, uniform radius 30-100% of `radius`).</summary>
        static Vector3 RingPosition(Vector3 center, float radius)
        {
            // The integer draw scaled by 0.01 spans about 0 to 6.28 radians, roughly one full
            // turn.
            var angle = MersenneRandom.Random(0, 628) * 0.01;
            // With radius 2050 the distance is 615 plus a draw up to 1435, so about 615 to 2050
            // units from the centre.
            var distance = radius * 0.3f + MersenneRandom.Random(0, (int)(radius * 0.7f));
            // Only X and Y are offset; height stays at the centre's and callers snap it to the
            // ground.
            return new Vector3(center.X + (float)(Math.Cos(angle) * distance),
                               center.Y + (float)(Math.Sin(angle) * distance),
                               center.Z);
        }

        /// <summary>Spawns an actor from its NPC base form.</summary>
        private Actor SpawnActor(uint baseFormId, Vector3 pos, bool snapToGround, uint achr = 0)
        {
            var cell = WorldStateService.Appalachia;
            // Without a world simulation the height snap is skipped and the given position is
            // used.
            var at = snapToGround ? worldState.WorldSim?.SetHeight(pos, cell) ?? pos : pos;

            var cellId = cell;
            var baseData = worldState.DataService.GetNPCBaseData(baseFormId);
            if (baseData == null)
            {
                Logging.Write(LogLevel.Error, "TW009: NPC base 0x{0:X8} not found; skipped.", baseFormId);
                return null;
            }

            // The NPC and race enums are looked up by names built from hex form ids; a failed
            // parse leaves the enum's default value.
            Enum.TryParse<FormIndexLists.NPCs>($"NPC_{baseData.FormID.ToHex()}", out var npcEnum);
            // When the template id has no matching entry, the NPC's own enum is used as its
            // template.
            if (!Enum.TryParse<FormIndexLists.NPCs>($"NPC_{baseData.DefaultTemplateID.ToHex()}", out var templateNpcEnum))
                templateNpcEnum = npcEnum;
            Enum.TryParse<FormIndexLists.RaceList>($"RACE_{baseData.RaceID.ToHex()}", out var raceEnum);

            // Name falls back to the short name when the full name is empty, and health falls back
            // to 500 when the base health is not positive.
            var npcDef = new NPCDefinition
            {
                achrID = achr,
                npcID = baseData.FormID,
                npc = npcEnum,
                templateNPC = templateNpcEnum,
                race = raceEnum,
                Name = string.IsNullOrEmpty(baseData.FullName) ? baseData.ShortName : baseData.FullName,
                position = at,
                rotation = Vector3.Zero,
                spawnlocationCell = cell,
                realCellID = cellId,
                dialog = [],
                health = baseData.BaseHealth > 0 ? baseData.BaseHealth : 500f,
                resourceId = baseData.FormID
            };

            return worldState.NPCDataHelper.BuildNPC(npcDef, false, false);
        }

        #endregion

        IEnumerable<Actor> EventPlayers()
        {
            // Iterates a copy of the player ids and skips those without a live actor; it is lazy,
            // so the copy is taken when enumeration starts.
            foreach (var id in players.ToArray())
            {
                if (worldState.ActorManager.TryGetPeerActor(id, out var actor) && actor != null)
                    yield return actor;
            }
        }

        /// <summary>Quest target pointing at the Curator for the talk objective.</summary>
        private void BuildWaypoint()
        {
            // The list is cleared first, so repeated joins do not pile up duplicate targets.
            addedTargets.Clear();
            // Uses the Curator's live entity when resolved, otherwise the reference form, with the
            // Curator's XY position as fallback coordinates.
            var targetRef = curator?.EntityId ?? CuratorRef;
            addedTargets.Add(new Target
            {
                TargetInstanceID = (ushort)instanceid,
                cFlags = 128,
                _Radius = 0,
                TargetRefsSize = 1,
                TargetRefs =
                [
                    new TargetRef
                    {
                        Target = targetRef,
                        LocalTrackingTarget = targetRef,
                        WorldTrackingTarget = targetRef,
                        FallbackCoords = new Vector2(CuratorPos.X, CuratorPos.Y),
                        QuestItem = false,
                        Flags = 16
                    }
                ],
                _QuestKey = new QuestKey
                {
                    QuestIndex = questIndex,
                    QuestInstanceID = instanceid,
                    ObjectiveIndex = (ushort)TalkObjective
                }
            });
        }

        /// <summary>
        /// Records the objective as current, so peers built later can rebuild it, then sends it to
        /// every event player.
        /// </summary>
        void ShowObjective(short objective)
        {
            if (!currentObjective.Contains(objective)) currentObjective.Add(objective);
            foreach (var player in EventPlayers())
                ShowObjectiveTo(player, objective);
        }

        void ShowObjectiveTo(Actor player, short objective)
        {
            // One batch carries a Removed state and then a Displayed state for the same objective.
            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(player, instanceid, questIndex,
                new List<short> { (int)QuestObjectiveState.Removed, (int)QuestObjectiveState.Displayed },
                new List<short> { objective, objective },
                new List<short> { 1, 1 }, 0);
        }

        /// <summary>
        /// Moves the objective from current to completed, without duplicates, and sends the
        /// completion to every event player.
        /// </summary>
        void CompleteObjective(short objective)
        {
            currentObjective.Remove(objective);
            if (!completedObjective.Contains(objective)) completedObjective.Add(objective);
            foreach (var player in EventPlayers())
                CompleteObjectiveFor(player, objective);
        }

        void CompleteObjectiveFor(Actor player, short objective)
        {
            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(player, instanceid, questIndex,
                new List<short> { (int)QuestObjectiveState.Completed },
                new List<short> { objective },
                new List<short> { 3 }, 0);
        }

        /// <summary>
        /// Puts the objective back to text-only display; LeaveSide uses it when a player drops a
        /// side during the window.
        /// </summary>
        void HideObjectiveFor(Actor player, short objective)
        {
            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(player, instanceid, questIndex,
                new List<short> { (int)QuestObjectiveState.DisplayedText },
                new List<short> { objective },
                new List<short> { 2 }, 0);
        }

        /// <summary>
        /// Sets the stage flags, moves the stage to the end of currentStage, raises each player's
        /// stage and then brings hosts up to it.
        /// </summary>
        void BroadcastStage(ushort stage)
        {
            getFlags |= QuestFlags.SetStage;
            getFlags |= QuestFlags.Unk12;
            // Remove then Add keeps each stage once and leaves the latest broadcast last, which
            // CurrentStage and PushScore read.
            currentStage.Remove(stage);
            currentStage.Add(stage); // so peers reconstruct us at this stage
            foreach (var player in EventPlayers())
            {
                var instance = player.GetQuestInstance(questIndex);
                // A player's instance stage is only ever raised, so a lower stage such as 50
                // leaves it alone while still being sent.
                if (instance != null && stage > instance.CurrentStage)
                    instance.CurrentStage = stage;
                worldState.QuestManager.InvokeQuest(player, instanceid, questIndex, stage, getFlags, 0, 6u, 1u, 0u, false, true, 0, 0, 65535,
                    new List<Alias>(), false, 0u, false, new List<TextVarVal>(), null, null, null, null, 0u);
            }
            // Hosts sync after players, using the same only-raise rule.
            SyncHosts(stage);
        }

        /// <summary>
        /// Converts a timer global to milliseconds: a missing or non-positive value uses the
        /// fallback, so 120 s becomes 120,000 ms.
        /// </summary>
        uint GlobalMs(uint globalForm, float fallbackSeconds)
        {
            var glob = worldState.DataService.Get<GLOB>(globalForm);
            var seconds = (glob?.Fltv ?? 0) > 0 ? glob.Fltv : fallbackSeconds;
            return (uint)(seconds * 1000);
        }

        /// <summary>
        /// The global's form id is mapped to its index in the global values table, then written
        /// with the value.
        /// </summary>
        void SetGlobal(uint globForm, float value)
            => worldState.GlobalValues.SetValue((FormIndexLists.Globals)worldState.DataService.GetGLOBIndex(globForm), value);

        #region - debug controls -

        /// <summary>
        /// Debug hop: steps the event to its next phase; in the side window an unenrolled
        /// issuing walker joins the Union side first.
        /// </summary>
        public string Advance(Actor player)
        {
            // Each call moves at most one phase; WaitingForCurator can stay put when the issuing
            // player still needs the introduction.
            switch (phase)
            {
                case Phase.WaitingForCurator:
                    OnTalkedToCurator(player);
                    break;
                case Phase.Gathering:
                    OpenSideSelection();
                    break;
                case Phase.ChoosingSides:
                    // Enrols the issuing player on the Union side if needed, so the closing check
                    // finds someone enrolled and the battle starts instead of ending at
                    // NoPlayersStage.
                    if (player != null && !playerSide.ContainsKey(player.EntityId) && players.Contains(player.EntityId))
                        EnrollSide(player, SideUnion);
                    CloseSideSelection();
                    break;
                case Phase.Battle:
                    EvaluateVictory();
                    break;
                default:
                    return "TW009 has already ended.";
            }
            return $"TW009 now in phase {phase} (Union {unionScore} — Confederate {confederateScore}).";
        }

        public void ForceFinish()
        {
            // From WaitingForCurator four successful steps reach Ended; the cap of five stops the
            // loop when a step cannot move, for example when the Curator step refuses the player.
            for (var i = 0; i < 5 && phase != Phase.Ended; i++)
                Advance(EventPlayers().FirstOrDefault());
        }

        public override string DebugCommand(string action, Actor player)
        {
            // A null action reaches the default case and returns null.
            switch (action?.ToLowerInvariant())
            {
                case "advance":
                case "next":
                    return Advance(player);
                case "finish":
                    ForceFinish();
                    return "TW009 resolved.";
                case "status":
                    return $"TW009 phase {phase}, sides {playerSide.Count}, Union {unionScore} ({unionAlive.Count} robots) — Confederate {confederateScore} ({confederateAlive.Count} robots).";
                default:
                    return null;
            }
        }

        /// <summary>Keep-alive: starts the event now and re-checks every 30 seconds.</summary>
        public static void KeepRunning(WorldStateService world)
        {
            // Clears the restart delay so the next check can start the event at once.
            NextStartAtMs = 0;
            EnsureStarted(world);

            // The previous timer is deleted first, so calling this again leaves only one timer
            // running.
            if (keepAliveTimer != 0)
                world.TimerService.Delete(keepAliveTimer);
            keepAliveTimer = world.TimerService.CreateTimer(30.0, _ => EnsureStarted(world), true, true, true, 0);
        }

        /// <summary>
        /// Starts the event only when no instance is active and the restart time has passed.
        /// </summary>
        static void EnsureStarted(WorldStateService world)
        {
            try
            {
                if (world.QuestManager.ActiveEventQuests.ContainsKey(Quests.BattleThatNeverWas)
                    || world.Timestamp < NextStartAtMs) return;
                world.StoryManager.StartEventQuestForced(QuestForm);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failed start does not stop the repeating
                // timer.
                Logging.Write(LogLevel.Error, "TW009: keep-alive start failed :: {0}", ex);
            }
        }

        #endregion
    }
}
