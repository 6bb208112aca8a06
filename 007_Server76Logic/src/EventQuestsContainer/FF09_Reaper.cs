/*
 * Runs a timed public event quest in which three spawned supervisors must be killed before a
 * mainframe terminal can complete the quest. StartEvent registers the event, spawns one supervisor
 * per marker and subscribes to deaths. Death callbacks only queue supervisor indices. Tick drains
 * that queue into the shared FertileSoilState and counts down the timer. Synchronize then replays
 * every new stage in the state's history to the story teller, pays the stage 500 reward once, and
 * ends the quest when the state reports it finished. Dispose unhooks every subscription and
 * deletes the spawned supervisors.
 */
using System.Collections.Concurrent;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.EventQuestsContainer;

public sealed class FF09_Reaper : EventQuestBase {
    /// <summary>
    /// IsMainframe matches MainframeRef either directly or through an object's originalFormID. Once
    /// the state is ready, ResolveTerminalBase swaps a request for MainframeBase to QuestTerminal.
    /// </summary>
    internal const uint MainframeRef = 0x4D8BE;
    internal const uint MainframeBase = 0x4B93F;
    internal const uint QuestTerminal = 0x379692;

    /// <summary>
    /// Its History is an ordered list of stages. Synchronize consumes it from the position held in
    /// synchronized.
    /// </summary>
    private readonly FertileSoilState state = new();
    private readonly List<Actor> supervisors = new();
    /// <summary>
    /// Holds supervisor indices reported by death callbacks until Tick applies them to state.
    /// </summary>
    private readonly ConcurrentQueue<int> pendingDeaths = new();
    private readonly Dictionary<Actor, Action<Actor>> deathHandlers = new();
    private StoryTellerPublicEvent? story;
    /// <summary>
    /// Counts how many History entries have already been pushed to the story teller.
    /// </summary>
    private int synchronized;
    private bool finishing;
    private bool subscribed;
    private bool rewardsPaid;
    private float remaining;
    /// <summary>
    /// Markers, Names and Codes are parallel arrays indexed by supervisor number 0 to 2. Supervisor
    /// i uses alias 24 + i * 2, so the aliases are 24, 26 and 28.
    /// </summary>
    private static readonly uint[] Markers = [0xBFB6, 0xC082, 0x432FC1];
    private static readonly uint[] Names = [0xC079, 0xC07A, 0xC07E];
    private static readonly uint[] Codes = [0x17B469, 0x2BF9F8, 0x2BF9F9];

    public override bool AvailableForPublicEvent {
        get;
        set;
    } = true;

    public bool MainframeReady => state.Ready;
    internal bool Authorizes(ushort stage) => state.History.Contains(stage);

    /// <summary>
    /// If startup throws, the story quest is failed and the event retired when a world state
    /// exists, then the exception is rethrown.
    /// </summary>
    public override void Init() {
        try {
            StartEvent();
        } catch {
            story?.FailQuest();
            if (worldState is not null) RetireEvent();
            throw;
        }
    }

    private void StartEvent() {
        questIndex = FormIDRemapper.FormIndexLists.Quests.Quest49;
        questFormID = 0xFFED;
        startStage = 100;
        base.Init();
        dialogToPlay.Add(0x3E1948);
        getQuest = worldState!.ESM.GetRawTyped<QUST>(questFormID, "QUST") ?? getQuest;
        qpRoot = 0x13D00;
        EntryRadius = 3000;
        ExitRadius = 16000;
        // remaining is kept in seconds. RemainingMs converts it for story teller calls.
        remaining = (float)AuthoredQuestTimerSeconds(1800);
        // The root reference is enabled before the check below, which throws if it still cannot be
        // found.
        worldState.CellManager.SetWorldReferenceEnabled(qpRoot, true);
        if (worldState.ObjectManager[qpRoot] is null)
            throw new InvalidOperationException("Fertile Soil event center could not be loaded.");
        worldState.EventQuestManager.PublicEvent(
            questFormID,
            questIndex,
            qpRoot,
            true,
            100,
            [100],
            false,
            false,
            [],
            (uint)EntryRadius,
            true);
        instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
        worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);
        story = worldState.StoryTellers.StartPublicEvent(questIndex, questFormID, instanceid, 100, RemainingMs);
        foreach (var alias in getQuest.RefAliases.Where(a => a.ForcedReference is > 0))
            story.FillAlias(alias.Id, alias.ForcedReference!.Value);
        // A missing marker or a failed spawn throws, which Init catches.
        for (int i = 0; i < Markers.Length; ++i) {
            var marker = worldState.DataService.Get<REFR>(Markers[i]) ??
                throw new InvalidOperationException("Fertile Soil supervisor marker missing.");
            var supervisor = EncounterWaveSpawner.SpawnExplicit(
                    worldState, [0x293A01], marker.Position.ToVector3(), WorldStateService.Appalachia).FirstOrDefault() ??
                throw new InvalidOperationException("Fertile Soil supervisor could not spawn.");
            // The name is read from the raw record first, with the data service as fallback. If
            // neither gives text, the default name stays.
            string? name = worldState.ESM.GetRawTyped<MESG>(Names[i], "MESG")?.Name;
            if (string.IsNullOrWhiteSpace(name))
                name = worldState.DataService.Get<MESG>(Names[i])?.Name;
            if (!string.IsNullOrWhiteSpace(name))
                supervisor.SetDisplayNameOverride(name);
            supervisor.AI?.SetAggression(true);
            supervisor.QuestIndex = questIndex;
            supervisor.AI?.SetAlwaysActive(true);
            TrackSupervisor(supervisor);
            story.FillAlias((uint)(24 + i * 2), supervisor.EntityId, refDisplayMessageFormId: Names[i]);
        }
        // The global subscription and each per-actor handler feed the same queue.
        // CollectSupervisorDeaths keeps an index only when state.Defeat returns true.
        worldState.EventService.SubscribeActorDeath(OnActorDeath);
        subscribed = true;
        IsRunning = true;
        // Pushes any stages already in History before the first tick.
        Synchronize();
        base.Tick(0f);
    }

    /// <summary>
    /// A remaining value of 12.5 seconds gives 12500 ms. A negative value is clamped to 0.
    /// </summary>
    private uint RemainingMs => (uint)Math.Max(0f, remaining * 1000f);

    internal void TrackSupervisor(Actor supervisor) {
        supervisors.Add(supervisor);
        // The local function captures this supervisor as the victim. It is stored so that Dispose
        // can remove the same delegate.
        void Handler(Actor killer) => OnActorDeath(supervisor, killer);
        deathHandlers.Add(supervisor, Handler);
        supervisor.OnDeath += Handler;
    }

    private void OnActorDeath(Actor victim, Actor killer) {
        // Once finishing is set, deaths are ignored. Matching is by reference, so only tracked
        // supervisors are queued.
        if (finishing || victim is null) return;
        int index = supervisors.FindIndex(a => ReferenceEquals(a, victim));
        if (index >= 0) pendingDeaths.Enqueue(index);
    }

    internal void HandleSupervisorAliasDeath(uint aliasId, uint targetEntityId) {
        // The index is queued only if it is in range, the alias still points at that entity, and
        // the actor is dead.
        int index = FertileSoilState.SupervisorIndex(aliasId);
        if (!finishing && index >= 0 && index < supervisors.Count &&
            supervisors[index].EntityId == targetEntityId && supervisors[index].IsDead)
            pendingDeaths.Enqueue(index);
    }

    /// <summary>
    /// Queued deaths are applied before Synchronize. If Synchronize finished the quest, the method
    /// returns before the base tick, code grants and timer run.
    /// </summary>
    public override void Tick(float deltaTime) {
        if (!IsRunning || finishing) return;
        var newlyDefeated = CollectSupervisorDeaths();
        if (synchronized < state.History.Count) Synchronize();
        if (finishing) return;
        base.Tick(deltaTime);
        foreach (int index in newlyDefeated)
            foreach (var participant in story!.ActiveParticipants)
                GiveSupervisorCode(participant.OwnerActor, index);
        remaining = Math.Max(0f, remaining - deltaTime);
        // An exact comparison works because the Math.Max above clamps the timer to 0f.
        if (remaining == 0f) {
            state.Fail();
            Synchronize();
        }
    }

    internal List<int> CollectSupervisorDeaths() {
        var newlyDefeated = new List<int>();
        while (pendingDeaths.TryDequeue(out int index))
            if (state.Defeat(index)) newlyDefeated.Add(index);
        // This sweep also catches supervisors that died without any callback reaching the queue.
        for (int i = 0; i < supervisors.Count; ++i)
            if (supervisors[i].IsDead && state.Defeat(i)) newlyDefeated.Add(i);
        return newlyDefeated;
    }

    private void GiveSupervisorCode(Actor actor, int index) {
        // Failures are logged rather than thrown, so one failed grant does not stop the loop in
        // Tick.
        try {
            worldState!.Inventories.AddItem(actor, Codes[index], 1, -2, false,
                Data.Snapshots.Structs.ItemTransferReason.PlayerScript, false, false, null, false, true, false);
        } catch (Exception ex) {
            Logging.Write(LogLevel.Error, "Fertile Soil: unable to give supervisor code {0:X8} to {1:X8}: {2}",
                Codes[index], actor.EntityId, ex);
        }
    }

    public override void ActorJoinQuest(Server76.Logic.NetworkHandling.AccountSession? session) {
        // Ignores the join if the event is inactive or finishing, if the session has no actor, or
        // if the actor already joined.
        if (!IsRunning || finishing || session?.ActiveActor is null ||
            joinedPlayers.Contains(session.ActiveActor.EntityId)) return;
        base.ActorJoinQuest(session);
        var participant = story!.Join(session);
        if (participant is null) return;
        // Replays every stage reached so far, so a late joiner sees the same progress.
        foreach (ushort legacyStage in state.History) participant.MarkVirtualStage(legacyStage);
        Refresh(participant);
    }

    public override void ActorExitQuest(Server76.Logic.NetworkHandling.AccountSession? session) {
        story?.Leave(session?.ActiveActor);
        base.ActorExitQuest(session);
    }

    public override void PurgePlayer(uint entityId) {
        // The participant is looked up before base.PurgePlayer runs.
        var participant = story?.ParticipantFor(entityId);
        story?.Leave(participant?.OwnerActor);
        base.PurgePlayer(entityId);
    }

    private void Refresh(StoryTeller.StoryTeller participant) {
        // Text variable 0 carries the number of defeated supervisors.
        participant.SetTextVariables([new Data.Snapshots.Models.TextVarVal {
            Id = 0,
            Value = state.Defeated
        }]);
        // Objective 300 stays displayed and is also marked completed once the state is ready.
        // Objective 400 is shown only then.
        participant.SetObjective(300, QuestObjectiveState.Displayed |
            (state.Ready ? QuestObjectiveState.Completed : QuestObjectiveState.None));
        if (state.Ready) {
            participant.SetObjective(400, QuestObjectiveState.Displayed);
            participant.RefreshObjectiveTargets(400);
        } else {
            // Dead supervisors' aliases are removed so that objective 300 only points at the
            // survivors.
            for (int i = 0; i < supervisors.Count; ++i)
                if (supervisors[i].IsDead) participant.RemoveTargetsForAlias((uint)(24 + i * 2));
            participant.RefreshObjectiveTargets(300);
        }
        participant.RefreshHud(state.Stage, RemainingMs);
    }

    private void Synchronize() {
        while (synchronized < state.History.Count) {
            ushort stage = state.History[synchronized];
            // rewardsPaid keeps the stage 500 payout to one time, even if stage 500 is reached
            // again.
            if (stage == 500 && !rewardsPaid) {
                rewardsPaid = true;
                foreach (var participant in story!.ActiveParticipants) {
                    var reward = GrantAuthoredReward(participant.OwnerActor, 500);
                    story.SendRewards(participant.OwnerActor, reward.items, reward.currency, reward.xp);
                }
            }
            Logging.Write(LogLevel.Verbose,
                "Fertile Soil instance {0:X8}: stage {1}, supervisors defeated {2}/3, participants {3}",
                instanceid, stage, state.Defeated, story!.ActiveParticipants.Count());
            story.SetStage(stage, RemainingMs);
            ++synchronized;
            // Only stage 400 triggers a broadcast, after the story stage is set.
            if (stage == 400) BroadcastEbsForStage(stage);
        }
        // A finished state completes the quest on stage 500 and fails it on any other stage. It
        // then retires the event and skips the participant refresh.
        if (state.Finished) {
            finishing = true;
            if (state.Stage == 500) story!.CompleteQuest();
            else story!.FailQuest();
            RetireEvent();
            return;
        }
        foreach (var participant in story!.ActiveParticipants) Refresh(participant);
    }

    private bool IsMainframe(uint reference)
        => reference == MainframeRef ||
           worldState!.ObjectManager.TryGet(reference) is { originalFormID: MainframeRef };

    public override uint ResolveTerminalBase(Actor actor, uint reference, uint requested)
        => actor is not null && players.Contains(actor.EntityId) && state.Ready && IsMainframe(reference) &&
           requested == MainframeBase ? QuestTerminal : requested;

    internal static bool IsCompletionCommand(StoryTellerTerminalSelection? selection, uint instance)
        => selection is { TerminalBaseId: QuestTerminal, MenuItemId: 3 } &&
           (selection.QuestInstanceId == 0 || selection.QuestInstanceId == instance);

    public override void HandleTerminalSelection(StoryTellerTerminalSelection selection) {
        if (finishing || !IsCompletionCommand(selection, instanceid) ||
            !players.Contains(selection.ActorEntityId) || !IsMainframe(selection.TerminalRefId)) return;
        // Synchronize runs only when state.Complete returns true.
        if (state.Complete()) Synchronize();
    }

    public override void Dispose() {
        // finishing is set first so that death callbacks arriving during teardown are ignored.
        finishing = true;
        IsRunning = false;
        if (subscribed) worldState!.EventService.UnsubscribeActorDeath(OnActorDeath);
        subscribed = false;
        foreach (var pair in deathHandlers) pair.Key.OnDeath -= pair.Value;
        deathHandlers.Clear();
        pendingDeaths.Clear();
        // Supervisors that are already deleted are skipped.
        foreach (var supervisor in supervisors.Where(a => !a.Deleted)) supervisor.Delete();
        supervisors.Clear();
        playersExitingEvent.Clear();
        players.Clear();
        joinedPlayers.Clear();
        worldState?.StoryTellers.RemovePublicEvent(questIndex);
        base.Dispose();
    }
}
