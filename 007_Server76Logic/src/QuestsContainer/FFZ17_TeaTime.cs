/*
 * Runs a timed public event at a fixed site. Init publishes the event and starts a 900-second
 * failure timer. Joining players get the current objectives and map targets, and activating the
 * boiler opens three pipe objectives and spawns the first of three waves. Each Tick drains living
 * pipes in proportion to the live wave enemies near them and pushes rounded integrity meters; each
 * enemy death shrinks waveEnemies, and an empty set starts the next wave or, after the last,
 * succeeds. The finished flag is set once by SucceedEvent or FailEvent and blocks every later
 * path, so the first end reached wins.
 */
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

// ============================================================================
//  FFZ17_TeaTime — “Tea Time”
//  An EventQuest with waved defence around the Giant Teapot. Players start the
//  boiler, then defend its three water pipes through three waves of attackers.
//  The event succeeds when every wave is cleared. It fails when all pipes are
//  destroyed or when the timer runs out.
// ============================================================================
public class FFZ17_TeaTime : EventQuestBase
{
    // ---------------------------------------------------------------- data ---
    private const uint TeaTimeFormId = 0x0004A357u; // QUST FFZ17_TeaTime

    /// <summary>
    /// Placed marker used as this quest's QP root; Init assigns it to qpRoot after base.Init() has
    /// run.
    /// </summary>
    private const uint QpRootRef = 0x003BF414u;
    private const uint SpawnCenterRef = 0x00311391u;  // wave centre
    private const uint BoilerRef = 0x0031138Eu;       // boiler activator
    private const uint WaveKeyword = 0x003C24F6u;     // keyword selecting the WAVE record
    /// <summary>
    /// Both radii are in world units; EnterRadius is also cast to uint for PublicEvent and for the
    /// player's activity radius.
    /// </summary>
    private const float EnterRadius = 4500f;
    private const float ExitRadiusConst = 7000f;

    // Objective started with the event: use the boiler.
    private const short BoilerObjective = 200;

    /// <summary>
    /// Stage sent when the event is published and again to each joining player.
    /// </summary>
    private const ushort ActiveStage = 0x012C;     // 300
    private const ushort SuccessStage = 0x0384;    // 900 — tea's ready
    private const ushort CompleteStage = 0x03E8;   // 1000
    private const ushort FailStage = 0x05DC;       // 1500 — pipes destroyed / time

    /// <summary>
    /// Seconds before the timer callback fails the event, unless finished is already set by then.
    /// </summary>
    private const uint EventDurationSeconds = 900;
    private const ushort SuccessEbsStage = 0x0276; // 630
    private const ushort FailEbsStage = 0x026C;    // 620
    private const ushort TimerEbsStage = 0x0258;   // 600

    /// <summary>
    /// One entry per wave, indexed by phase; three waves spawn 6, then 8, then 10 creatures.
    /// </summary>
    private static readonly int[] WaveSizes = { 6, 8, 10 };
    /// <summary>
    /// Broadcast by StartPhase at the same index as WaveSizes.
    /// </summary>
    private static readonly ushort[] WaveEbsStages = { 0x012C, 0x0190, 0x01F4 }; // 300, 400, 500

    // Pipe integrity: starts here, drained by nearby attackers.
    private const float PipeIntegrity = 100f;
    /// <summary>
    /// Measured from Pipe.Pos to the enemy's position, so one enemy standing between pipes can
    /// damage more than one at once.
    /// </summary>
    private const float PipeDamageRange = 450f;     // attackers within this range damage a pipe
    /// <summary>
    /// Worked example: three attackers over a 0.5 s tick remove 3 × 2.5 × 0.5 = 3.75 points; kept
    /// up, a full pipe is lost in about 13 s, or 40 s with one attacker.
    /// </summary>
    private const float PipeDamagePerEnemyPerSecond = 2.5f;

    // Names this file gives to InvokeQuest's stageitem and currentRadiantID (0, their defaults there)
    // and to its eventtype (008's TESQuestInstanceEventType codes).
    private enum BaseScriptFlags : byte { Inactive = 0 }
    /// <summary>
    /// Cast to uint and passed as InvokeQuest's eventtype: ActiveStateChanged then InstanceStarted
    /// on join, InstanceUpdated on success and failure.
    /// </summary>
    private enum QuestStageState : uint
    {
        Inactive = TESQuestInstanceEventType.ActiveStateChanged,
        Running = TESQuestInstanceEventType.InstanceStarted,
        NotRun = TESQuestInstanceEventType.InstanceUpdated,
    }
    private enum questCommand : uint { Set = 0 }

    /// <summary>
    /// Centre of the wave spawn ring; the root marker's position unless the placed centre ref could
    /// be spawned.
    /// </summary>
    private Vector3 spawnPos;
    /// <summary>
    /// Set once by SucceedEvent or FailEvent; every entry point checks it, so nothing changes after
    /// the event ends.
    /// </summary>
    private bool finished;
    /// <summary>
    /// Set by StartDefence; Tick does no damage until it is true, and it stops a second boiler
    /// activation.
    /// </summary>
    private bool defenceStarted;
    /// <summary>
    /// Index of the current wave; -1 until StartPhase(0) runs.
    /// </summary>
    private int phase = -1;
    /// <summary>
    /// Sums Tick deltas until 0.5 s and is then reset to zero, so meter pushes happen at most twice
    /// a second.
    /// </summary>
    private float meterAccumulator;
    /// <summary>
    /// Three pipes, each with its own objective number, placed ref and fixed world position used
    /// for the range check.
    /// </summary>
    private readonly List<Pipe> pipes = new()
    {
        new Pipe { Objective = 500, Ref = 0x00311398, Pos = new Vector3(-136046f, -30104f, 9277f) },
        new Pipe { Objective = 600, Ref = 0x00311396, Pos = new Vector3(-132959f, -29879f, 9712f) },
        new Pipe { Objective = 700, Ref = 0x00311397, Pos = new Vector3(-130696f, -32482f, 9428f) },
    };
    /// <summary>
    /// Left empty here and passed as the alias list to every InvokeQuest call.
    /// </summary>
    private readonly List<Alias> aliases = [];
    private readonly List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = [];
    /// <summary>
    /// Grows over the event: the boiler target in Init, then one per pipe in StartDefence; the
    /// whole list is resent each time.
    /// </summary>
    private readonly List<LargeDataQuestTargetUpdate.Target> addedTargets = [];
    /// <summary>
    /// Entity IDs of the current wave's living creatures; a wave counts as cleared when this set is
    /// empty.
    /// </summary>
    private readonly HashSet<uint> waveEnemies = [];

    private sealed class Pipe
    {
        public short Objective;
        public uint Ref;
        public Vector3 Pos;
        /// <summary>
        /// Starts full at PipeIntegrity and is only lowered by Tick.
        /// </summary>
        public float Integrity = PipeIntegrity;
        public bool Alive = true;
        /// <summary>
        /// -1 never equals a clamped meter value, so the first meter check always sends the pipe's
        /// value.
        /// </summary>
        public int LastShownMeter = -1;
    }

    // -------------------------------------------------------------- ctors ----
    public FFZ17_TeaTime() { }

    /// <summary>
    /// Takes the world state service directly; the parameterless constructor leaves worldState for
    /// Init to resolve.
    /// </summary>
    public FFZ17_TeaTime(WorldStateService service) : base(service) { }

    // --------------------------------------------------------------- init ----
    public override void Init()
    {
        // Only looks up the service when no constructor supplied one.
        worldState ??= ServiceHost.GetService<WorldStateService>();

        // Quest index and form ID are assigned before base.Init(); qpRoot and both radii are
        // assigned after it, so any values base.Init sets for those are replaced.
        questIndex = FormIndexLists.Quests.FFZ17_TeaTime;
        questFormID = TeaTimeFormId;

        base.Init();
        qpRoot = QpRootRef;
        EntryRadius = EnterRadius;
        ExitRadius = ExitRadiusConst;

        // Without the root marker the method returns before publishing, so no instance, timer or
        // objectives exist.
        if (SpawnQuestRootMarker() is not { } root)
        {
            Logging.Write(LogLevel.Error, $"FFZ17_TeaTime: QP root 0x{qpRoot:X8} not found; event not started.");
            return;
        }
        // Default wave centre, kept if the lookup below fails.
        spawnPos = root.Position;

        // The wave CENTRE should be the Marker ref — fall back to the QP root.
        if (worldState.DataService.Get<REFR>(SpawnCenterRef) is { } refr &&
            worldState.ObjectManager.SpawnPlacedRef(refr, WorldStateService.Appalachia)
             is { } probe)
            spawnPos = probe.Position;

        // Publishes the event at ActiveStage with no widgets and an activity radius of 4500.
        worldState.EventQuestManager.PublicEvent(
            questFormID, questIndex, root.EntityId, true,
            ActiveStage, [ActiveStage], false,
            false, widgets: [], (uint)EnterRadius, true);

        // Read after PublicEvent, which is what creates the instance entry for this quest index.
        instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
        worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

        // The boiler objective and its map target are only stored here; players receive them when
        // they join.
        currentObjective.Add(BoilerObjective);
        addedTargets.Add(BuildTarget(BoilerRef, BoilerObjective));
        IsRunning = true;

        // The finished check keeps a succeeded or already failed event from being failed again
        // when the timer fires.
        worldState.TimerService.CreateTimer(
            EventDurationSeconds, _ => { if (!finished) FailEvent(TimerEbsStage); },
            false, false);

        Logging.Write(LogLevel.Highlight,
            $"FFZ17_TeaTime: Tea Time started at the Giant Teapot (instance 0x{instanceid:X8}); waiting for the boiler to be started.");
    }

    /// <summary>
    /// Brings a joining player up to date with whatever objectives are open at that moment.
    /// </summary>
    public override void ActorJoinQuest(AccountSession session)
    {
        base.ActorJoinQuest(session);

        // base.ActorJoinQuest always runs first; after the event ends a joiner receives nothing
        // more from this class.
        if (session?.ActiveActor is not { } player || finished)
            return;

        // OR-assignment, so repeated joins leave the flags unchanged.
        getFlags |= QuestFlags.WarnQuest;
        getFlags |= QuestFlags.RunOnce;

        // Each objective goes out as an Added and a Displayed event, so it appears twice in
        // Objectives to pair with the two event types.
        foreach (var objective in currentObjective)
            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                player, instanceid, questIndex,
                EventType: [(short)Server76.Common.Common.QuestObjectiveInstanceEvent.Added,
                                           (short)Server76.Common.Common.QuestObjectiveInstanceEvent.Displayed],
                Objectives: [objective, objective],
                ObjectiveStates: [(short)QuestObjectiveState.Displayed,
                                  (short)QuestObjectiveState.Displayed]);

        // The same stage is sent twice, first with ActiveStateChanged and then with
        // InstanceStarted.
        worldState.QuestManager.InvokeQuest(player, instanceid, questIndex,
            ActiveStage, getFlags, (byte)BaseScriptFlags.Inactive,
            (uint)QuestStageState.Inactive, (uint)questCommand.Set,
            0u, false, true,
            0, 0, ushort.MaxValue,
            aliases: aliases, timerEnabled: false, time: 0u, incrementTimer: false, textvals: [], rewards: null, currency: null, globalvals: null, callback: null, totalXPRewarded: 0u);
        worldState.QuestManager.InvokeQuest(player, instanceid, questIndex,
            ActiveStage, getFlags, (byte)BaseScriptFlags.Inactive,
            (uint)QuestStageState.Running, (uint)questCommand.Set,
            0u, false, true,
            0, 0, ushort.MaxValue,
            aliases: aliases, timerEnabled: false, time: 0u, incrementTimer: false, textvals: [], rewards: null, currency: null, globalvals: null, callback: null, totalXPRewarded: 0u);

        // Sends every queued target, including ones whose objectives are already completed.
        if (addedTargets.Count > 0)
            UpdateQuestTargetList(addedTargets, removedTargets, session);

        // Points the player's closest quest root at this instance, with the entry radius as its
        // activity radius.
        player.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
        {
            item.ClosestQPRootID = qpRoot;
            item.ClosestQPRootQuestID = questFormID;
            item.ClosestQPRootQuestInstanceID = instanceid;
            item.ClosestQPServerTimeMS = worldState.Timestamp;
            item.ClosestQPRootActivityRadius = (uint)EntryRadius;
            item.IsInClosestQPBounds = true;
        });
    }

    // -------------------------------------------------------- activation -----
    public override void HandleActivation(TesObject tesObject, Actor? interactingActor = null)
    {
        // The base handler runs for every activation; only the boiler, while the defence has not
        // started, goes further.
        base.HandleActivation(tesObject, interactingActor);

        if (finished || defenceStarted || tesObject is null)
            return;

        // Either the entity ID or the placed reference form ID may match the boiler ref.
        if (tesObject.EntityId != BoilerRef && tesObject.ReferenceFormID != BoilerRef)
            return;

        // Disables the boiler so it cannot be used again.
        tesObject.CanActivate = false;
        StartDefence(interactingActor);
    }

    /// <summary>
    /// Activator may be null, which the log shows as "auto".
    /// </summary>
    private void StartDefence(Actor? activator)
    {
        if (defenceStarted || finished)
            return;

        // Set before anything else so a call during the steps below cannot start the defence
        // twice.
        defenceStarted = true;
        // Moves the boiler objective from current to completed for everyone before the pipe
        // objectives open.
        CompleteObjectiveForAll(BoilerObjective);

        // Open the pipes: add their objectives and map-marker targets.
        foreach (var pipe in pipes)
        {
            currentObjective.Add(pipe.Objective);
            addedTargets.Add(BuildTarget(pipe.Ref, pipe.Objective));
        }
        // Iterates a copy of the player list; players with no resolvable peer or active actor are
        // skipped.
        foreach (var peerId in players.ToArray())
        {
            if (!worldState.ActorManager.TryGetPeer(peerId, out var peer) || peer?.ActiveActor is not { } player)
                continue;
            foreach (var pipe in pipes)
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    player, instanceid, questIndex,
                    EventType: [(short)Server76.Common.Common.QuestObjectiveInstanceEvent.Added,
                                               (short)Server76.Common.Common.QuestObjectiveInstanceEvent.Displayed],
                    Objectives: [pipe.Objective, pipe.Objective],
                    ObjectiveStates: [(short)QuestObjectiveState.Displayed,
                                      (short)QuestObjectiveState.Displayed]);
            // Resends the full target list, which still holds the boiler target next to the three
            // pipe targets.
            UpdateQuestTargetList(addedTargets, removedTargets, peer);
        }

        Logging.Write(LogLevel.Highlight, $"FFZ17_TeaTime: boiler started by {activator?.EntityId.ToHex() ?? "auto"} — defending the pipes.");
        // The first wave spawns immediately, and its enemies head straight for the pipes.
        StartPhase(0);
    }

    // ------------------------------------------------------------- tick ------
    public override void Tick(float deltaTime)
    {
        // Base tick always runs; pipe damage and meters wait until the boiler is started.
        base.Tick(deltaTime);
        if (finished || !defenceStarted)
            return;

        // Damage from nearby attackers.
        foreach (var pipe in pipes)
        {
            // Destroyed pipes take no more damage and send no more meter updates.
            if (!pipe.Alive) continue;
            var attackers = 0;
            foreach (var id in waveEnemies)
            {
                // Enemies no longer found by the actor manager, or dead, do not count as
                // attackers.
                if (worldState.ActorManager.TryGetActor(id, out var e) && e is { IsDead: false } &&
                    Vector3.Distance(e.Position, pipe.Pos) <= PipeDamageRange)
                    attackers++;
            }
            if (attackers <= 0) continue;
            // Damage scales with both the attacker count and the frame time, so it stays per
            // second at any tick rate.
            pipe.Integrity -= attackers * PipeDamagePerEnemyPerSecond * deltaTime;
            // A pipe is destroyed in the same tick its integrity reaches zero or below.
            if (pipe.Integrity <= 0f)
                DestroyPipe(pipe);
        }

        // Every ~0.5s push per-pipe integrity to each player, but only when the
        // shown (rounded) value has changed for that pipe.
        meterAccumulator += deltaTime;
        // Leftover time beyond 0.5 s is dropped by the reset rather than carried over.
        if (meterAccumulator < 0.5f) return;
        meterAccumulator = 0f;
        foreach (var pipe in pipes)
        {
            if (!pipe.Alive) continue;
            // Clamped to 0–100 and truncated, e.g. 99.6 shows as 99; only a change in that whole
            // number causes a send.
            var shown = (int)Math.Clamp(pipe.Integrity, 0f, PipeIntegrity);
            if (shown == pipe.LastShownMeter) continue;
            pipe.LastShownMeter = shown;
            foreach (var peerId in players.ToArray())
            {
                if (!worldState.ActorManager.TryGetPeer(peerId, out var peer) || peer?.ActiveActor is not { } player)
                    continue;
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    player, instanceid, questIndex,
                    EventType: [(short)Server76.Common.Common.QuestObjectiveInstanceEvent.Added,
                                               (short)Server76.Common.Common.QuestObjectiveInstanceEvent.Displayed],
                    Objectives: [pipe.Objective, pipe.Objective],
                    ObjectiveStates: [(short)QuestObjectiveState.Displayed,
                                      (short)QuestObjectiveState.Displayed],
                    progressMeter: (byte)shown);
            }
        }
    }

    /// <summary>
    /// Marks a pipe as lost, reports its objective as failed to every player, and fails the event
    /// once no pipe is left.
    /// </summary>
    private void DestroyPipe(Pipe pipe)
    {
        // Cleared first so later Tick passes and SucceedEvent skip this pipe.
        pipe.Alive = false;
        pipe.Integrity = 0f;
        foreach (var peerId in players.ToArray())
        {
            if (!worldState.ActorManager.TryGetPeer(peerId, out var peer) || peer?.ActiveActor is not { } player)
                continue;
            // Sends a progress meter of byte.MaxValue with the Failed state.
            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                player, instanceid, questIndex,
                EventType: [(short)Server76.Common.Common.QuestObjectiveInstanceEvent.Updated],
                Objectives: [pipe.Objective],
                ObjectiveStates: [(short)QuestObjectiveState.Failed],
                announcestate: 0, timer: false, time: 0, callback: null,
                progressMeter: byte.MaxValue, incrementingTimer: false, emitQuestEvent: true);
        }
        // Removed from the current objectives so later joiners are not shown it.
        currentObjective.Remove(pipe.Objective);
        Logging.Write(LogLevel.Highlight, $"FFZ17_TeaTime: water pipe (obj {pipe.Objective}) destroyed.");

        // Fails with stage 620 once all three pipes are gone, which also stops further waves
        // through finished.
        if (pipes.All(p => !p.Alive))
            FailEvent(FailEbsStage);
    }

    // --------------------------------------------------------------- waves ---
    private void StartPhase(int index)
    {
        // Out-of-range indexes are ignored, so only phases 0, 1 and 2 ever spawn.
        if (finished || index >= WaveSizes.Length) return;
        // Set before spawning so OnWaveEnemyDied knows which wave is running.
        phase = index;
        SpawnWave(WaveSizes[index]);

        if (index < WaveEbsStages.Length)
            BroadcastEbsForStage(WaveEbsStages[index]);

        // Logs the number of creatures actually spawned, which is lower than the wave size when
        // spawns fail.
        Logging.Write(LogLevel.Highlight, $"FFZ17_TeaTime: wave {index + 1} — {waveEnemies.Count} enemies.");
    }

    /// <summary>
    /// Runs from each wave creature's OnDeath handler with the ID captured at spawn time.
    /// </summary>
    private void OnWaveEnemyDied(uint entity)
    {
        // HashSet removal, so an ID that is not present changes nothing.
        waveEnemies.Remove(entity);
        if (finished || waveEnemies.Count > 0) return;

        // Phase 0 leads to 1 and 1 leads to 2; clearing phase 2 ends the event in success.
        if (phase + 1 < WaveSizes.Length)
            StartPhase(phase + 1);
        else
            SucceedEvent();
    }

    /// <summary>
    /// Places count creatures on a jittered ring around spawnPos and sends each toward a living
    /// pipe.
    /// </summary>
    private void SpawnWave(int count)
    {
        // Creatures come from the first WAVE record tagged with the wave keyword.
        var defs = worldState.DangerRoom
            ?.WavesForKeyword(WaveKeyword)
            ?.FirstOrDefault()
            ?.Waveencounterdefinitions;
        // With no creature definitions the wave spawns nothing and the method only logs.
        if (defs is not { Count: > 0 })
        {
            Logging.Write(LogLevel.Error, $"FFZ17_TeaTime: no WAVE creatures for keyword 0x{WaveKeyword:X8}.");
            return;
        }

        // Taken once per wave, so a pipe lost mid-wave still has enemies assigned to it.
        var alivePipes = pipes.Where(p => p.Alive).ToList();
        for (var i = 0; i < count; i++)
        {
            // Even spacing plus a small jitter; with count 6 the base angles are 60° apart, each
            // shifted by up to about 0.6 radians.
            var angle = i * (2 * Math.PI / count) + MersenneRandom.Random(0, 60) * 0.01;
            // Distance from the centre of 500 plus a random 0–700 units; height stays at
            // spawnPos.Z.
            var distance = 500f + MersenneRandom.Random(0, 700);
            var pos = new Vector3(spawnPos.X + (float)(Math.Cos(angle) * distance),
                                  spawnPos.Y + (float)(Math.Sin(angle) * distance),
                                  spawnPos.Z);
            // Definitions are cycled with i % defs.Count; a failed spawn is skipped and shrinks
            // the wave.
            if (SpawnCreature(defs[i % defs.Count].Spawnreference, pos) is not { } actor)
                continue;

            waveEnemies.Add(actor.EntityId);
            // Copied to a local so the death handler keeps this actor's own ID.
            var id = actor.EntityId;
            // Each creature reports its death back, which is how waves advance.
            actor.OnDeath += _ => OnWaveEnemyDied(id);

            // Drive them at the pipes, spread over the ones still standing.
            if (alivePipes.Count > 0)
            {
                // Round-robin over the living pipes: eight enemies on three pipes go to pipes
                // 0,1,2,0,1,2,0,1; an exception here only skips the move order.
                try { actor.AI?.SetMoveToTarget(alivePipes[i % alivePipes.Count].Ref); }
                catch { /* the move target is best-effort */ }
            }
        }
    }

    // -------------------------------------------------------------- end ------
    private void SucceedEvent()
    {
        // finished is set before any message, so re-entry and the timer callback become no-ops.
        if (finished) return;
        finished = true;
        BroadcastEbsForStage(SuccessEbsStage);

        // Only surviving pipes are completed; destroyed ones stay failed.
        foreach (var pipe in pipes.Where(p => p.Alive))
            CompleteObjectiveForAll(pipe.Objective);

        foreach (var peerId in players.ToArray())
        {
            if (!worldState.ActorManager.TryGetPeer(peerId, out var peer) || peer?.ActiveActor is not { } player)
                continue;
            // SuccessStage (900) is sent, then CompleteStage (1000), both with InstanceUpdated.
            worldState.QuestManager.InvokeQuest(player, instanceid, questIndex,
                stage: SuccessStage, flags: getFlags,
                stageitem: (byte)BaseScriptFlags.Inactive,
                eventtype: (uint)QuestStageState.NotRun, currentRadiantID: (uint)questCommand.Set,
                arvalue1: 0u, arvalue2: false, arvalue3: true,
                lvlogstage: 0,
                lvstageitem: 0,
                objectiveindex: ushort.MaxValue,
                aliases: aliases, timerEnabled: false, time: 0u, incrementTimer: false, textvals: [], rewards: null, currency: null, globalvals: null, callback: null, totalXPRewarded: 0u);
            worldState.QuestManager.InvokeQuest(player, instanceid, questIndex,
                stage: CompleteStage, flags: getFlags,
                stageitem: (byte)BaseScriptFlags.Inactive,
                eventtype: (uint)QuestStageState.NotRun, currentRadiantID: (uint)questCommand.Set,
                arvalue1: 0u, arvalue2: false, arvalue3: true,
                lvlogstage: 0,
                lvstageitem: 0,
                objectiveindex: ushort.MaxValue,
                aliases: aliases, timerEnabled: false, time: 0u, incrementTimer: false, textvals: [], rewards: null, currency: null, globalvals: null, callback: null, totalXPRewarded: 0u);
        }

        Logging.Write(LogLevel.Highlight,
            $"FFZ17_TeaTime: waves survived with {pipes.Count(p => p.Alive)}/{pipes.Count} pipes intact — tea's ready, event complete.");
        // FinishEvent(true) runs before IsRunning is cleared.
        FinishEvent(true);
        IsRunning = false;
    }

    /// <summary>
    /// The timer passes TimerEbsStage (600); losing every pipe passes FailEbsStage (620).
    /// </summary>
    private void FailEvent(ushort ebsStage = FailEbsStage)
    {
        if (finished) return;
        // Set first so a second failure, or a success later on, does nothing.
        finished = true;
        BroadcastEbsForStage(ebsStage);

        foreach (var peerId in players.ToArray())
        {
            if (!worldState.ActorManager.TryGetPeer(peerId, out var peer) || peer?.ActiveActor is not { } player)
                continue;
            // Only FailStage is sent; surviving pipe objectives are not completed on this path.
            worldState.QuestManager.InvokeQuest(player, instanceid, questIndex,
                stage: FailStage, flags: getFlags,
                stageitem: (byte)BaseScriptFlags.Inactive,
                eventtype: (uint)QuestStageState.NotRun, currentRadiantID: (uint)questCommand.Set,
                arvalue1: 0u, arvalue2: false, arvalue3: true,
                lvlogstage: 0,
                lvstageitem: 0,
                objectiveindex: ushort.MaxValue,
                aliases: aliases, timerEnabled: false, time: 0u, incrementTimer: false, textvals: [], rewards: null, currency: null, globalvals: null, callback: null, totalXPRewarded: 0u);
        }

        Logging.Write(LogLevel.Highlight, "FFZ17_TeaTime: the water pipes were destroyed — event failed.");
        FinishEvent(false);
        IsRunning = false;
    }

    /// <summary>
    /// Left empty; this class broadcasts its stages itself at wave start, success and failure.
    /// </summary>
    public override void EmergencyBroadcastSystem()
    {
        // Event-driven.
    }

    // ------------------------------------------------------- helpers ---------
    private void CompleteObjectiveForAll(short objective)
    {
        // Moves the objective from current to completed lists, then tells every resolvable player
        // it is Completed.
        currentObjective.Remove(objective);
        completedObjective.Add(objective);

        foreach (var peerId in players.ToArray())
        {
            if (!worldState.ActorManager.TryGetPeer(peerId, out var peer) || peer?.ActiveActor is not { } player)
                continue;
            worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                player, instanceid, questIndex,
                EventType: [(short)Server76.Common.Common.QuestObjectiveInstanceEvent.Updated],
                Objectives: [objective],
                ObjectiveStates: [(short)QuestObjectiveState.Completed]);
        }
    }

    /// <summary>
    /// Builds an NPC of the given base form at pos in Appalachia; returns null when no NPC data is
    /// found.
    /// </summary>
    private Actor? SpawnCreature(uint baseFormId, Vector3 pos)
    {
        var cell = WorldStateService.Appalachia;
        // Plain NPC data is tried first, then the form is processed as a levelled list.
        var npcData = worldState.DataService.GetNPCBaseData(baseFormId)
            ?? worldState.NPCDataHelper.ProcessLevelledNPC(worldState.ESM?.GetRawLvln(baseFormId), cell);
        if (npcData is null)
            return null;

        // A failed parse leaves the enum at its default value; the template falls back to the NPC
        // itself.
        Enum.TryParse($"RACE_{npcData.RaceID.ToHex()}", out RaceList race);
        Enum.TryParse($"NPC_{npcData.FormID.ToHex()}", out NPCs npc);
        if (!Enum.TryParse($"NPC_{npcData.DefaultTemplateID.ToHex()}", out NPCs templateNpc))
            templateNpc = npc;

        // Name falls back to the short name when the full name is empty, and health to 500 when
        // the base health is zero or less.
        var definition = new NPCDefinition
        {
            achrID = 0,
            npcID = npcData.FormID,
            npc = npc,
            templateNPC = templateNpc,
            race = race,
            Name = string.IsNullOrEmpty(npcData.FullName) ? npcData.ShortName : npcData.FullName,
            position = pos,
            rotation = Vector3.Zero,
            spawnlocationCell = cell,
            realCellID = cell,
            dialog = [],
            health = npcData.BaseHealth > 0 ? npcData.BaseHealth : 500f,
            resourceId = npcData.FormID,
        };

        return worldState.NPCDataHelper.BuildNPC(definition, false, false);
    }

    /// <summary>
    /// Builds a one-ref map target for the given placed ref, keyed to this quest instance and
    /// objective.
    /// </summary>
    private LargeDataQuestTargetUpdate.Target BuildTarget(uint refFormId, short objective) => new()
    {
        TargetInstanceID = (ushort)instanceid,
        cFlags = 0x0080,
        _Radius = 0,
        TargetRefsSize = 1,
        TargetRefs =
        [
            new LargeDataQuestTargetUpdate.TargetRef
            {
                // The same ref fills the target, local tracking and world tracking fields;
                // TargetInstanceID keeps only the low 16 bits of instanceid, while the quest key
                // holds all of it.
                Target = refFormId,
                LocalTrackingTarget = refFormId,
                WorldTrackingTarget = refFormId,
                FallbackCoords = Vector2.Zero,
                QuestItem = true,
                Flags = 0x10,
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
