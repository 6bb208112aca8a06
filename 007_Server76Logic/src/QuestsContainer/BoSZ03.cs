/*
 * Runs a timed public event in which a quest root marker and an artillery terminal are placed,
 * then groups of hostile actors are spawned one after another around a fixed point. Init registers
 * the event and starts the first wave and two timers. Each death removes its actor from a shared
 * set, and an empty set starts the next wave. The artillery call, reachable by terminal selection
 * or activation, kills whatever is alive after a delay. Success after the last wave and failure on
 * the duration timer both go through EndEvent, and the ended flag makes every later callback a
 * no-op.
 */
using System.Collections.Generic;
using System.Numerics;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.StoryTeller;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// "Distant Thunder" (BoSZ03). This is a time-boxed public event in which a
/// Scorched assault hits Allegheny Asylum and players repel three waves of
/// Scorched. The waves are spawned through <see cref="EncounterWaveSpawner"/>
/// with the Scorched encounter keyword.
///
/// Calling the artillery from the placed quest terminal, either by terminal
/// selection or by activation, kills every living Scorched after a short
/// delay. Clearing all waves completes the event. If the assault is not
/// repelled before the event timer runs out, the event fails.
/// </summary>
public class BoSZ03 : EventQuestBase
{
    private const uint BoSZ03FormId = 0x31307F; // QUST "Distant Thunder"
    private const uint StartMarkerRef = 0x11995D;
    private const uint ArtilleryTerminalRef = 0x3B5884;
    private const uint ArtilleryTerminalBase = 0x313080;
    private const uint WaveKeyword = 0x451113; // Scorched encounter type
    private const uint EbsTopic = 0x3BAC47;

    /// <summary>
    /// The exit radius is larger than the entry radius, so the two are handed separately to the
    /// base class.
    /// </summary>
    private const float EnterRadius = 5000f;
    private const float ExitRadiusConst = 7000f;
    /// <summary>
    /// The late-join stage fires at 1200 s, which is 600 s before the 1800 s failure timer.
    /// </summary>
    private const uint LateJoinSeconds = 1200u;
    private const uint EventDurationSeconds = 1800u;

    /// <summary>
    /// Both objectives are opened together in Init; each is then completed or failed on its own
    /// path.
    /// </summary>
    private const short DefeatObjective = 125;
    private const short ArtilleryObjective = 250;

    private const ushort LateJoinStage = 50;
    private const ushort MostKilledStage = 210;
    private const ushort ArtilleryLaunchedStage = 300;
    private const ushort ArtilleryDoneStage = 350;
    private const ushort EliminatedStage = 400;
    private const ushort CompleteStage = 500;
    private const ushort FailStage = 8900;

    /// <summary>
    /// Centre of every wave; StartNextWave adjusts its height to the terrain before spawning.
    /// </summary>
    private static readonly Vector3 CenterPos = new Vector3(107119f, -131777.84f, 10920f);

    /// <summary>Spawned artillery terminal entity, 0 if it could not be placed.</summary>
    private uint terminalEntity;

    /// <summary>Three waves at difficulty 3, 4 and 4.</summary>
    private readonly System.Collections.Generic.List<WaveDef> waveSchedule = new()
    {
        new WaveDef { Difficulty = 3 },
        new WaveDef { Difficulty = 4 },
        new WaveDef { Difficulty = 4 },
    };

    /// <summary>
    /// Index into waveSchedule of the wave now in play; once it reaches the count, the event is
    /// complete.
    /// </summary>
    private int waveIndex;
    /// <summary>
    /// Entity ids of spawned actors not yet dead; its becoming empty is what advances to the next
    /// wave.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<uint> liveScorched = new();
    private bool artilleryCalled;
    /// <summary>
    /// Latched once for the whole event and never reset between waves, so the near-cleared stage is
    /// sent at most once.
    /// </summary>
    private bool mostKilledAnnounced;
    /// <summary>
    /// Set only by EndEvent; timers, death handlers and the artillery strike all check it, so
    /// nothing acts after the outcome is decided.
    /// </summary>
    private bool ended;

    /// <summary>
    /// Both lists are handed to JoinAsHudQuest for every player who joins.
    /// </summary>
    private readonly System.Collections.Generic.List<LargeDataQuestTargetUpdate.RemovedTarget> removedTargets = new();
    private readonly System.Collections.Generic.List<LargeDataQuestTargetUpdate.Target> addedTargets = new();

    public override void Init()
    {
        // Quest index and form id are set before base.Init, which then runs with them already in
        // place.
        questIndex = FormIndexLists.Quests.BoSZ03;
        questFormID = BoSZ03FormId;
        base.Init();

        qpRoot = StartMarkerRef;
        EntryRadius = EnterRadius;
        ExitRadius = ExitRadiusConst;

        var startMarker = SpawnQuestRootMarker();
        // Without the root marker the method returns before registering the event, so IsRunning
        // stays false and no wave or timer starts.
        if (startMarker == null)
        {
            Logging.Write(LogLevel.Warning,
                "BoSZ03: start marker 0x{0:X8} not found; Distant Thunder not started.",
                qpRoot);
            return;
        }

        var terminalRef = worldState.DataService.Get<REFR>(ArtilleryTerminalRef);
        if (terminalRef != null)
        {
            // The terminal is optional: if it cannot be spawned, terminalEntity stays 0 and no HUD
            // target is added.
            var terminal = worldState.ObjectManager.SpawnPlacedRef(terminalRef, 2480661u);
            if (terminal != null)
            {
                terminal.IsQuestItem = true;
                terminalEntity = terminal.EntityId;
            }
        }

        worldState.EventQuestManager.PublicEvent(
            questFormID,
            questIndex,
            startMarker.EntityId,
            true,
            startStage,
            new System.Collections.Generic.List<ushort> { startStage },
            false,
            false,
            new System.Collections.Generic.List<Server76.Logic.Data.Snapshots.Components.BaseComponentTypes.NetworkQuestComponent.Widget>(),
            5000u,
            true);
        // The instance id is only readable after PublicEvent has registered the event under
        // questIndex.
        instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
        worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

        currentObjective.Add(DefeatObjective);
        currentObjective.Add(ArtilleryObjective);
        currentStage.Add(startStage);

        // Only a terminal that was actually spawned gets an objective marker.
        if (terminalEntity != 0)
            addedTargets.Add(BuildTarget(ArtilleryTerminalRef, ArtilleryObjective));

        IsRunning = true;
        // IsRunning is set before the first wave so that deaths during spawning are processed
        // against a running event.
        StartNextWave();

        // Timer callbacks are not cancelled on end; the ended check turns a late callback into a
        // no-op.
        worldState.TimerService.CreateTimer(LateJoinSeconds, _ =>
        {
            if (!ended) BroadcastStage(LateJoinStage);
        }, false, false, false, 0);

        worldState.TimerService.CreateTimer(EventDurationSeconds, _ =>
        {
            if (!ended) FailEvent();
        }, false, false, false, 0);

        Logging.Write(LogLevel.One, "BoSZ03: Distant Thunder started at Allegheny Asylum (instance 0x{0:X8}).", instanceid);
    }

    public override void ActorJoinQuest(AccountSession session)
    {
        base.ActorJoinQuest(session);
        // Late joiners receive the current target lists, which include the terminal marker when it
        // exists.
        JoinAsHudQuest(session, addedTargets, removedTargets);
    }

    /// <summary>Calls the artillery when the selection comes from the
    /// artillery terminal.</summary>
    public override void HandleTerminalSelection(StoryTellerTerminalSelection selection)
    {
        if (selection == null) return;
        // A selection counts if any one of the three ids matches: the spawned entity, the placed
        // reference, or the terminal base form.
        if (selection.TerminalRefId != terminalEntity
            && selection.TerminalRefId != ArtilleryTerminalRef
            && selection.TerminalBaseId != ArtilleryTerminalBase)
        {
            return;
        }

        CallArtillery();
    }

    /// <summary>Calls the artillery when the artillery terminal is activated.</summary>
    public override void HandleActivation(TesObject tesObject, Actor interactingActor = null)
    {
        base.HandleActivation(tesObject, interactingActor);
        if (tesObject == null) return;

        // Activation matches either the spawned entity or a ReferenceFormID equal to the terminal
        // base form.
        if (tesObject.EntityId == terminalEntity || tesObject.ReferenceFormID == ArtilleryTerminalBase)
            CallArtillery();
    }

    /// <summary>Artillery call: after a short delay it kills every living Scorched.</summary>
    private void CallArtillery()
    {
        // The artillery can be called only once per event; repeated selections or activations
        // return here.
        if (artilleryCalled || ended) return;
        artilleryCalled = true;

        CompleteObjective(ArtilleryObjective);
        BroadcastStage(ArtilleryLaunchedStage);
        BroadcastEbs(EbsTopic);

        Logging.Write(LogLevel.One, "BoSZ03: artillery barrage called — the blast marker lights up.");

        // Strike lands ~4s later; every living Scorched is caught.
        worldState.TimerService.CreateTimer(4f, _ =>
        {
            if (ended) return;

            // The set is copied to an array first, so removals made by OnScorchedDown while the
            // loop runs cannot disturb the enumeration. The strike kills only the actors alive in
            // the current wave; if their deaths empty the set, the following wave starts.
            foreach (uint entity in System.Linq.Enumerable.ToArray(liveScorched))
                if (worldState.ObjectManager[entity] is Actor a)
                    a.SetDead("BoSZ03 artillery strike", false, false, false, false);

            BroadcastStage(ArtilleryDoneStage);
        }, false, false, false, 0);
    }

    private void StartNextWave()
    {
        if (ended) return;
        // After the last wave, completion runs here rather than in OnScorchedDown, so both normal
        // progress and skipped waves end the same way.
        if (waveIndex >= waveSchedule.Count)
        {
            EliminateAndComplete();
            return;
        }

        var def = waveSchedule[waveIndex];
        uint worldspace = WorldStateService.Appalachia;
        // When WorldSim is null, the unadjusted CenterPos is used.
        Vector3 center = worldState.WorldSim?.SetHeight(CenterPos, worldspace, false) ?? CenterPos;
        var wave = new QuestWave
        {
            Id = $"BoSZ03 Wave {waveIndex + 1}",
            EncounterTypeKeyword = WaveKeyword, // ScorchedEncounterType
            BossWave = false,
            Difficulty = def.Difficulty,
        };

        var spawned = EncounterWaveSpawner.Spawn(worldState, wave, center, worldspace, null, true, 0);
        // A wave that spawns nothing is skipped by recursing to the next one. If every wave is
        // empty, the recursion reaches EliminateAndComplete and the event succeeds with no
        // fighting.
        if (spawned.Count == 0)
        {
            Logging.Write(LogLevel.Warning,
                "BoSZ03: wave {0} spawned no Scorched (keyword 0x{1:X8}).",
                waveIndex + 1, WaveKeyword);
            waveIndex++;
            StartNextWave();
            return;
        }

        foreach (var actor in spawned)
        {
            // Spawned actors are kept always active, so their AI keeps running.
            actor.AI?.SetAlwaysActive(true);
            uint entity = actor.EntityId;
            liveScorched.Add(entity);
            // The handler captures the per-iteration copy of entity, so each death reports its own
            // actor.
            actor.OnDeath += _ => OnScorchedDown(entity);
        }

        Logging.Write(LogLevel.One, "BoSZ03: wave {0} — {1} Scorched inbound.", waveIndex + 1, spawned.Count);
    }

    private void OnScorchedDown(uint entity)
    {
        // Removal happens before the ended check, so deaths caused by EndEvent still leave the set
        // consistent.
        liveScorched.Remove(entity);
        if (ended) return;

        // The count must be 1 or 2. For example, in a wave of five, the third death leaves 2 and
        // sends the stage. A wave of one goes straight to 0, so it never triggers it.
        if (!mostKilledAnnounced && liveScorched.Count <= 2 && liveScorched.Count > 0)
        {
            mostKilledAnnounced = true;
            BroadcastStage(MostKilledStage);
        }

        if (liveScorched.Count == 0)
        {
            waveIndex++;
            StartNextWave();
        }
    }

    private void EliminateAndComplete()
    {
        if (ended) return;
        BroadcastStage(EliminatedStage);
        CompleteObjective(DefeatObjective);
        Logging.Write(LogLevel.One, "BoSZ03: all Scorched eliminated — Distant Thunder complete.");
        EndEvent(CompleteStage, 7);
    }

    private void FailEvent()
    {
        if (ended) return;
        Logging.Write(LogLevel.One, "BoSZ03: the assault was not repelled in time — event failed.");
        FailObjective(DefeatObjective);
        EndEvent(FailStage, 7);
    }

    /// <summary>
    /// Both outcomes pass completion event type 7, while ordinary stage broadcasts in
    /// BroadcastStage pass 6.
    /// </summary>
    private void EndEvent(ushort outcomeStage, byte completionEventType)
    {
        if (ended) return;
        ended = true;
        IsRunning = false;

        // Any actors still alive, for example when the timer fails the event mid-wave, are killed
        // before players receive the outcome.
        foreach (uint entity in System.Linq.Enumerable.ToArray(liveScorched))
            if (worldState.ObjectManager[entity] is Actor a)
                a.SetDead("BoSZ03 ended", false, false, false, false);
        liveScorched.Clear();

        getFlags |= QuestFlags.StopAfterStage;
        getFlags |= QuestFlags.BypassDialogue;

        // Only players with a live session and an active actor are sent the outcome stage; the
        // rest are skipped silently.
        foreach (uint criminal in players.ToArray())
        {
            if (worldState.ActorManager.TryGetPeer(criminal, out var session) && session.ActiveActor != null)
            {
                worldState.QuestManager.InvokeQuest(
                    session.ActiveActor, instanceid, questIndex, outcomeStage, getFlags,
                    0, completionEventType, 1, 0, false, true, 0, 0, ushort.MaxValue,
                    new System.Collections.Generic.List<Server76.Logic.Data.Snapshots.Models.Alias>(),
                    false, 0, false,
                    new System.Collections.Generic.List<Server76.Logic.Data.Snapshots.Models.TextVarVal>());
            }
        }

        // The outcome stage is recorded once, and FinishEvent reports success only for
        // CompleteStage.
        if (!completedStage.Contains(outcomeStage))
            completedStage.Add(outcomeStage);

        FinishEvent(outcomeStage == CompleteStage);
    }

    /// <summary>
    /// Moves the objective from current to completed without duplicates, then sends each connected
    /// player a batched objective event with value 3.
    /// </summary>
    private void CompleteObjective(short objective)
    {
        currentObjective.Remove(objective);
        if (!completedObjective.Contains(objective))
            completedObjective.Add(objective);

        foreach (uint criminal in players.ToArray())
        {
            if (worldState.ActorManager.TryGetPeer(criminal, out var session) && session.ActiveActor != null)
            {
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    session.ActiveActor, instanceid, questIndex,
                    new System.Collections.Generic.List<short> { 3 },
                    new System.Collections.Generic.List<short> { objective },
                    new System.Collections.Generic.List<short> { 3 },
                    0, false, 0, null, byte.MaxValue, false, true);
            }
        }
    }

    /// <summary>
    /// Unlike CompleteObjective, the failed objective is not added to completedObjective, and the
    /// value sent is 2.
    /// </summary>
    private void FailObjective(short objective)
    {
        currentObjective.Remove(objective);

        foreach (uint criminal in players.ToArray())
        {
            if (worldState.ActorManager.TryGetPeer(criminal, out var session) && session.ActiveActor != null)
            {
                worldState.QuestManager.GetBGSQuestObjectiveInstanceEventBatchedEventMsg(
                    session.ActiveActor, instanceid, questIndex,
                    new System.Collections.Generic.List<short> { 2 },
                    new System.Collections.Generic.List<short> { objective },
                    new System.Collections.Generic.List<short> { 2 },
                    0, false, 0, null, byte.MaxValue, false, true);
            }
        }
    }

    /// <summary>
    /// The two flags are ORed into the shared getFlags field, so they stay set for every later
    /// InvokeQuest call as well.
    /// </summary>
    private void BroadcastStage(ushort stage)
    {
        getFlags |= QuestFlags.StopAfterStage;
        getFlags |= QuestFlags.BypassDialogue;

        foreach (uint criminal in players.ToArray())
        {
            if (worldState.ActorManager.TryGetPeer(criminal, out var session) && session.ActiveActor != null)
            {
                worldState.QuestManager.InvokeQuest(
                    session.ActiveActor, instanceid, questIndex, stage, getFlags,
                    0, 6, 1, 0, false, true, 0, 0, ushort.MaxValue,
                    new System.Collections.Generic.List<Server76.Logic.Data.Snapshots.Models.Alias>(),
                    false, 0, false,
                    new System.Collections.Generic.List<Server76.Logic.Data.Snapshots.Models.TextVarVal>());
            }
        }
    }

    /// <summary>
    /// Builds a single-reference HUD target for the given objective. The same form id is used as
    /// the direct, local and world tracking target.
    /// </summary>
    private LargeDataQuestTargetUpdate.Target BuildTarget(uint refFormId, short objective)
    {
        // TargetInstanceID holds instanceid truncated to 16 bits, while the QuestKey below keeps
        // the full value.
        return new LargeDataQuestTargetUpdate.Target
        {
            TargetInstanceID = (ushort)instanceid,
            cFlags = 0x80,
            _Radius = 0,
            TargetRefsSize = 1,
            TargetRefs = new System.Collections.Generic.List<LargeDataQuestTargetUpdate.TargetRef>
            {
                new()
                {
                    Target = refFormId,
                    LocalTrackingTarget = refFormId,
                    WorldTrackingTarget = refFormId,
                    FallbackCoords = System.Numerics.Vector2.Zero,
                    QuestItem = true,
                    Flags = 0x10,
                },
            },
            _QuestKey = new Server76.Logic.Data.Snapshots.Models.QuestKey
            {
                QuestIndex = questIndex,
                QuestInstanceID = instanceid,
                ObjectiveIndex = (ushort)objective,
            },
        };
    }

    /// <summary>
    /// Holds only the difficulty passed to each QuestWave; the wave count comes from the length of
    /// waveSchedule.
    /// </summary>
    private sealed class WaveDef
    {
        public int Difficulty;
    }
}
