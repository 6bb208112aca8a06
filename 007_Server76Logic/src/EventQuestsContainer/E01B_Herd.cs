using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using QuestObjectiveInstanceEvent = Server76.Common.Common.QuestObjectiveInstanceEvent;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer;

/// <summary>
/// Free-range herding public event (QUESTSE01B): participants herd brahmin on the chosen
/// farm while encounter waves run per stage, ending in the Sheepsquatch boss whose defeat
/// completes the quest (stage 9000). Missing the prep or quest deadline, or losing the
/// whole herd, fails it.
/// </summary>
public class E01B_Herd : EventQuestBase, IHerdHost
{
    private const uint QuestForm = 0x0049_8662u;
    // Fallback timer GLOB when the QUST's QTLM_TimerLengthMax_GLOB does not resolve.
    private const uint QuestTimerGlobal = 0x0041_6658u;
    private const double PrepSeconds = 600d;
    // Granted/revoked per participant for the event's lifetime.
    private const uint HerdingPerk = 0x0049_8661u;

    private static readonly uint[] BrahminPackages = [0x0047_87CCu, 0x0049_8660u, 0x0041_61D6u];

    private static readonly (ushort Stage, string Wave)[] StageWaves =
    [
        (300, "Wave 1: Wolves"),
        (400, "Wave 2: Bloodbugs"),
        (500, "Wave 3: Yao Guai"),
        (600, "Boss: Sheepsquatch"),
        (600, "Boss Adds: Bloatflies & Stingwings"),
    ];

    private QUST? quest;
    private StoryTeller.StoryTellerPublicEvent? story;
    private QUESTSE01B_HerdQuestScript? questScript;
    private QuestsE01B_HerdHerdScript? herdScript;

    private readonly List<ushort> history = [];         // stages, order, never removed
    private readonly HashSet<uint> perkHolders = [];    // participants holding the Herding perk
    /// <summary>
    /// Count of history entries already sent to the story teller; it only ever grows up to
    /// history.Count.
    /// </summary>
    private int synchronized;
    private DateTime prepDeadline, questDeadline;
    private bool finishing;
    private bool subscribed;

    public override void Init()
    {
        questIndex = FormIndexLists.Quests.QST_QuestSE01B_HerdQuestScript;
        questFormID = QuestForm;
        base.Init();
        quest = worldState.ESM?.GetRawTyped<QUST>(QuestForm, "QUST")
            ?? worldState.DataService.Get<QUST>(QuestForm);
        questScript = new QUESTSE01B_HerdQuestScript(quest?.Virtualmachineadapter, worldState);
        herdScript = new QuestsE01B_HerdHerdScript(null, worldState); // used CanHerd/Herd only

        if (!questScript.PickFarm())
        {
            // No farm with the FreeRange markers: the wrangling cannot run, so the
            // event is a no-op.
            Logging.Write(LogLevel.Normal,
                "E01B_Herd: no farm with the Free Range markers — not starting");
            // finishing makes Tick, joins, activations and deaths no-ops until the event retires.
            // The early return leaves subscribed false, so Dispose skips the unsubscribe.
            finishing = true;
            worldState.TimerService.CreateTimer(1, _ => RetireEvent(), false, true);
            return;
        }

        ApplyDefaultEventQuestRadii();

        // The chosen farm's first marker is the compass target; enable it so the
        // marker is on the client map.
        qpRoot = questScript.Marker(0);
        worldState.CellManager.SetWorldReferenceEnabled(qpRoot, true);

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

        story = worldState.StoryTellers.StartPublicEvent(questIndex, questFormID, instanceid,
            100/*QuestStartEffectStage*/, 0, false);

        // Brahmin packages: QUST alias 6, falling back to the defaults.
        var packages = (quest?.RefAliases?.FirstOrDefault(a => a.Id == 6u)?.Packages)
            is { Count: > 0 } p ? p : [.. BrahminPackages];
        questScript.SetUp(this, packages, questFormID);

        worldState.EventService.SubscribeActorDeath(OnActorDeath);
        subscribed = true;
        IsRunning = true;
        prepDeadline = DateTime.UtcNow.AddSeconds(PrepSeconds);
        // The quest's own timer GLOB is tried first, then the fixed fallback.
        var timer = worldState.DataService.Get<GLOB>(quest?.QTLM_TimerLengthMax_GLOB ?? QuestTimerGlobal)
            ?? worldState.DataService.Get<GLOB>(QuestTimerGlobal);
        var timerSeconds = timer?.Fltv ?? 1800f;
        // A zero or negative timer value falls back to 1800 s.
        questDeadline = DateTime.UtcNow.AddSeconds(timerSeconds > 0 ? timerSeconds : 1800);

        Enter(100);
        base.Tick(0);
    }

    /// <summary>True for stages already entered and for the watchdog stage 10000.</summary>
    internal bool Authorizes(ushort stage) => history.Contains(stage) || stage == 10000;

    /// <summary>Records a stage, pushes every not yet synchronized stage to the story
    /// teller (paying rewards on 9000 and starting the stage's waves), and finishes the
    /// event on the terminal stages.</summary>
    private void Enter(ushort stage)
    {
        // Duplicates are dropped here, so each stage is recorded and pushed at most once. Once
        // finishing is set, no further stage is accepted.
        if (finishing || history.Contains(stage)) return;

        history.Add(stage);

        // Callbacks reached from OnStage can call Enter again. The nested call appends to history
        // and drains the queue itself. Incrementing synchronized before OnStage keeps every stage
        // processed once and in entry order.
        while (synchronized < history.Count)
        {
            var catchUp = history[synchronized++];
            // Rewards go out before stage 9000 is pushed and before Finish completes the quest.
            if (catchUp == 9000) PayRewards();
            story!.SetStage(catchUp, RemainingMs(), true);
            OnStage(catchUp);
        }
        // Terminal stages: 9000 is success, 9990 is the missed prep deadline, 9991 is the missed
        // quest deadline and 9992 is a lost herd. Finish tells success from failure by whether
        // 9000 is in history.
        if (stage is 9000 or >= 9990 and <= 9992)
            Finish();
    }

    private void OnStage(ushort stage)
    {
        foreach (var (s, wave) in StageWaves)
        {
            if (s != stage) continue;
            // Stage 600 starts two waves. Only the "Boss: " wave ends the event through 9000 when
            // cleared; the adds get no callback.
            StartWave(wave, wave.StartsWith("Boss: ", StringComparison.Ordinal)
                ? () => Enter(9000) : null);
        }
        if (stage == 600)
            questScript!.Settle();
    }

    /// <summary>
    /// Clamped at zero once the deadline has passed. For example, a 1800 s timer with 600 s elapsed
    /// gives 1,200,000 ms.
    /// </summary>
    private uint RemainingMs() =>
        (uint)Math.Max(0, (questDeadline - DateTime.UtcNow).TotalMilliseconds);

    /// <summary>Starts an encounter wave on the first participant's story teller.</summary>
    private void StartWave(string waveId, Action? cleared)
        => story!.ActiveParticipants.FirstOrDefault()?
            .StartEncounterWave(waveId, 0, null, cleared);

    public override void ActorJoinQuest(AccountSession? session)
    {
        if (!IsRunning || finishing || session?.ActiveActor is null ||
            joinedPlayers.Contains(session.ActiveActor.EntityId)) return;
        base.ActorJoinQuest(session);
        // Taken before Join so that the joiner's own teller is never its source. It is null when
        // nobody else is in the event.
        var who = story!.ActiveParticipants.FirstOrDefault(t =>
            t.OwningPlayer != session.ActiveActor.EntityId);
        var participant = story.Join(session);
        if (participant is not null)
            CatchUp(participant, who);
        // Herding perk for the event's lifetime
        worldState.PerkHandler.ApplyPerk(session.ActiveActor,
            HerdingPerk, true, false);
        perkHolders.Add(session.ActiveActor.EntityId);
    }

    /// <summary>Brings a joiner up to the current state: marks every entered stage,
    /// replays the stage fragments when nobody else holds the objectives yet, copies the
    /// objective states of an existing participant, and refreshes the HUD.</summary>
    private void CatchUp(StoryTeller.StoryTeller teller, StoryTeller.StoryTeller? source)
    {
        foreach (var s in history) teller.MarkVirtualStage(s);
        // Fragments are replayed only for a first participant with all objectives dormant. Anyone
        // joining later copies the objective states instead.
        if (source is null &&
            quest.Objectives.All(o => teller.ObjectiveState(
                (short)o.Index) == QuestObjectiveState.Dormant))
            foreach (var s in history.ToList()) teller.ReplayStageFragment(s);

        var converged = new List<(short, QuestObjectiveState, QuestObjectiveInstanceEvent)>();
        foreach (var objective in quest.Objectives)
        {
            var state = source?.ObjectiveState((short)objective.Index) ?? QuestObjectiveState.Dormant;
            // Dormant objectives are not sent. Any state with the Completed flag maps to True, and
            // every other non-dormant state maps to False.
            if (state == QuestObjectiveState.Dormant) continue;
            converged.Add((
                (short)objective.Index,
                state,
                state.HasFlag(QuestObjectiveState.Completed)
                    ? QuestObjectiveInstanceEvent.True
                    : QuestObjectiveInstanceEvent.False));
        }
        if (converged.Count > 0)
            teller.SetObjectives(converged);

        teller.RefreshHud(story!.CurrentStage, RemainingMs());
    }

    public override void ActorExitQuest(AccountSession? session)
    {
        RevokePerk(session?.ActiveActor);
        story?.Leave(session?.ActiveActor);
        base.ActorExitQuest(session);
    }

    public override void PurgePlayer(uint entityId)
    {
        // The participant is looked up by entity id because no session is available here.
        var who = story?.ActiveParticipants.FirstOrDefault(t => t.OwningPlayer == entityId);
        RevokePerk(who?.OwnerActor);
        story?.Leave(who?.OwnerActor);
        base.PurgePlayer(entityId);
    }

    private void RevokePerk(Actor? actor)
    {
        // Removing from perkHolders makes revocation happen once. Actors who never got the perk
        // are skipped.
        if (actor is null || !perkHolders.Remove(actor.EntityId)) return;
        worldState.PerkHandler.RemovePerk(actor, HerdingPerk, true, false);
    }

    public override void HandleActivation(TesObject tesObject, Actor? interactingActor = null)
    {
        if (finishing || interactingActor is null || !Participant(interactingActor)) return;
        // Activating the farmhand restocks it and never herds.
        if (ReferenceEquals(tesObject, questScript!.Farmhand))
        {
            questScript.StockFarmhand();
            return;
        }
        if (tesObject is not Actor actor) return;
        var b = questScript.BrahminFor(actor);
        if (b is null || !herdScript!.CanHerd(interactingActor, b.Actor)) return;
        herdScript.Herd(questScript!, interactingActor, b.Actor,
            questScript.Herded(this, b));
    }

    private bool Participant(Actor? actor)
        => actor is not null && story!.ActiveParticipants.Any(p => p.OwnerActor == actor);

    private void OnActorDeath(Actor victim, Actor? _)
    {
        if (finishing || victim is null) return;
        var b = questScript!.BrahminFor(victim);
        if (b is null) return;
        // Each brahmin death enters its own stage. The all-dead check follows and fails the event
        // through 9992.
        Enter(b.DyingStage);
        // All brahmin dead: the event fails on stage 9992
        if (questScript!.Herd.All(x => x.Dead)) Enter(9992);
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);
        if (finishing || !IsRunning) return;
        // Stage 205 must be reached before the prep deadline; the quest deadline
        // bounds the whole event
        var now = DateTime.UtcNow;
        // The prep failure is checked before the quest deadline and wins if both have passed.
        // After stage 205 the prep deadline no longer applies.
        if (!history.Contains(205) && now >= prepDeadline)
            Enter(9990);
        else if (now >= questDeadline)
            Enter(9991);
        else
        {
            // Stage 200: a player carries the rustled-brahmin holder item
            if (!history.Contains(200))
                foreach (var player in Players)
                    if ((player.Inventory?.GetItemCount(0x0045_582Bu) ?? 0) > 0)
                    { Enter(200); break; }
            questScript!.StockFarmhand();
            questScript.Tick(this);
        }
    }

    /// <summary>Reward bundle on 9000, granted through the story teller's reward path.</summary>
    private void PayRewards()
    {
        foreach (var participant in story!.ActiveParticipants)
        {
            var (items, currencies, experience) = GrantAuthoredReward(participant.OwnerActor, 9000);
            story.SendRewards(participant.OwnerActor, items, currencies,
                experience);
        }
    }

    // Completes or fails the quest for the remaining participants, then retires the
    // event after a short delay.
    private void Finish()
    {
        finishing = true;
        // Complete or fail is sent only when someone remains. The event still retires after 10 s
        // either way.
        if (story!.ActiveParticipants.Any())
        {
            if (history.Contains(9000)) story.CompleteQuest();
            else story.FailQuest();
        }
        worldState.TimerService.CreateTimer(10, _ => RetireEvent(), false, true);
    }

    public override void Dispose()
    {
        IsRunning = false;
        finishing = true;

        if (subscribed)
        {
            worldState.EventService.UnsubscribeActorDeath(OnActorDeath);
            subscribed = false;
        }

        // Participants who left earlier already lost the perk through ActorExitQuest or
        // PurgePlayer.
        foreach (var participant in story?.ActiveParticipants.ToList() ?? [])
            RevokePerk(participant.OwnerActor);

        questScript?.Cleanup();

        playersExitingEvent.Clear();
        players.Clear();
        joinedPlayers.Clear();

        worldState.StoryTellers.RemovePublicEvent(questIndex);

        base.Dispose();
    }

    // IHerdHost -------------------------------------------------------------

    bool IHerdHost.IsStageDone(ushort stage) => history.Contains(stage);

    void IHerdHost.SetStage(ushort stage) => Enter(stage);

    void IHerdHost.FillAlias(uint aliasId, uint entityId)
        => story!.FillAlias(aliasId, entityId, 0, 0);

    void IHerdHost.SetObjectiveProgress(short objective, byte progress)
        => story!.ObjectiveBatch([1], [objective],
            [1], 0, false, 0, progress, false);

    /// <summary>
    /// Participants without an owner actor are left out.
    /// </summary>
    public IReadOnlyList<Actor> Players =>
        [.. story!.ActiveParticipants.Select(p => p.OwnerActor).Where(a => a is not null)];

    uint IHerdHost.EventLocation => questScript!.FarmLocation;
}
