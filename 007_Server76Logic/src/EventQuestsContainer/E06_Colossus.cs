/*
 * Runs a timed public event as a phase machine over a shared mine instance. Launch reads timer
 * lengths from GLOB records, registers the public event at an exterior marker and starts a story
 * teller. Tick is driven by elapsed time. It pulls nearby players into the instance, binds mine
 * aliases once the cell loads, and moves the phase from Lobby through DropDown, Investigate, Fight
 * and Escape to Done using positions, health and timers. Every stage goes through Enter, which
 * records it once and forwards it to the story teller in order. Stages 9000, 9990 and 9991 end the
 * event through Finish, and Dispose deletes spawned actors and releases the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer;

/// <summary>
/// "A Colossal Problem": players enter a shared instance of the Monongah Mine, wait for the
/// entrance rubble to clear, drop down the shaft, fight the Wendigo Colossus and escape
/// through the tunnel before the mine collapses.
/// </summary>
public class E06_Colossus : EventQuestBase
{
    public override bool AvailableForPublicEvent { get; set; } = true;

    /// <summary>
    /// Form IDs of base records. Positions are read from these original references even inside the
    /// instance, and BindMineAlias maps them to instanced objects.
    /// </summary>
    const uint ColossusFormId = 0x00583D14, MineCell = 0x00589E9E, ColossusBase = 0x0059E02F,
        ExteriorMarker = 0x00591977, ExteriorEntrance = 0x0059F745, EntranceRoot = 0x005A0D17,
        ShaftRoom = 0x0058AF3C, ShaftBottom = 0x0058AF3B, DropTrigger = 0x0058AF3A;
    const uint EventCenter = 0x0059F746, ColossusSpawn = 0x005A2CA4, AmbushFurniture = 0x005B4EF3;
    const uint AmbushTrigger = 0x005C8744, AddsCenter = 0x005A75F0, TunnelTrigger = 0x0058AF41;
    internal const uint LobbyRubble = 0x005AD580;
    const float TriggerReach = 450;

    /// <summary>
    /// Phases are compared by order in Tick, so the declaration order matters. Code only ever moves
    /// the phase forward.
    /// </summary>
    enum Phase { Lobby, DropDown, Investigate, Fight, Escape, Done }

    StoryTellerPublicEvent? story;
    QuestPlan? plan;
    readonly ColossusRubbleCountdown rubble = new();
    Actor? colossus;
    /// <summary>
    /// Id of the shared mine cell instance; 0 means none exists yet. This is separate from the
    /// quest instance id read from the event quest manager.
    /// </summary>
    uint instanceId;
    Phase phase = Phase.Lobby;
    /// <summary>
    /// Stages in the order they were entered, each at most once. synchronizedHistory counts how
    /// many have already been sent to the story teller.
    /// </summary>
    readonly List<ushort> history = [];
    /// <summary>
    /// All values are in seconds of accumulated runtime. phaseEndsAt of -1 means no phase deadline
    /// has been set, and bossEndsAt is an overall cap measured from launch.
    /// </summary>
    float runtime, phaseEndsAt = -1, bossEndsAt;
    float detonationSeconds, dropdownSeconds, bossSeconds, escapeSeconds;
    int synchronizedHistory;
    bool finishing, rewardsPaid;
    readonly HashSet<uint> escaped = [];
    readonly List<Actor> adds = [];
    bool mineAliasesBound;

    public E06_Colossus() : base() { }

    public E06_Colossus(WorldStateService service) : base(service) { }

    /// <summary>
    /// Both entry points resolve the world state lazily and then launch. Launch returns early while
    /// IsRunning, so repeated calls do nothing.
    /// </summary>
    public void RunQuest(AccountSession session) { if (worldState == null) worldState = ServiceHost.GetService<WorldStateService>(true)!; Launch(); }
    public override void Init() { if (worldState == null) worldState = ServiceHost.GetService<WorldStateService>(true)!; Launch(); }

    void Launch()
    {
        if (IsRunning) return;
        questIndex = FormIndexLists.Quests.QUEST_CHAL_PUB_A_COLOSSAL_PROBLEM_0; // 1312
        questFormID = ColossusFormId;
        if (getQuest == null) base.Init();
        // A typed record from the ESM replaces the base-loaded quest only when it is found;
        // otherwise the earlier value is kept.
        getQuest = worldState.ESM.GetRawTyped<QUST>(questFormID, "QUST") ?? getQuest;
        plan = StoryTellerManager.PlanFor(questIndex, getQuest, worldState.DataService);

        startStage = 100;
        ApplyDefaultEventQuestRadii();
        // Each duration falls back when the GLOB is missing or not positive; for example, a
        // missing detonation global gives 20 seconds.
        detonationSeconds = Global(0x0059F720, 20);
        dropdownSeconds = Global(0x00583D1E, 300);
        bossSeconds = Global(0x00583D1F, 1800);
        escapeSeconds = Global(0x00583D1D, 120);

        worldState.CellManager.SetWorldReferenceEnabled(ExteriorMarker, true);
        // The marker is enabled first so it can be looked up. Without it there is no root for the
        // public event, so launch aborts.
        var bait = worldState.ObjectManager[ExteriorMarker] ?? throw new InvalidOperationException("A Colossal Problem: no mine exterior marker.");
        bait.IsQuestItem = true;
        this.qpRoot = bait.EntityId;
        worldState.EventQuestManager.PublicEvent(questFormID, questIndex, qpRoot, true, startStage,
            [startStage], false, false, [],
            (uint)EntryRadius, true);
        if (worldState.QuestManager.PublicEventQuestsRootMarkers.TryGetValue(questIndex, out var root)) root.rootMarkerExitRadius = (uint)ExitRadius;
        instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;

        worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);
        // Because runtime starts at 0, a value of 1800 here caps the whole event at 1800 seconds
        // after launch.
        bossEndsAt = Global(0x005D2BBE, 1800);
        // The story teller has to exist before FillAlias and Enter run below, since both
        // dereference it.
        story = worldState.StoryTellers.StartPublicEvent(questIndex, questFormID, instanceid, startStage, RemainingMs());
        FillAlias("XMarker_MineExterior", bait.EntityId);
        IsRunning = true;
        Enter(100);
        base.Tick(0);
        Logging.Write(LogLevel.Normal | LogLevel.File, "E06_Colossus: A Colossal Problem started (instance 0x{0:X8}).", instanceid);
    }

    /// <summary>
    /// Only a positive Fltv is used. A value of 0 for the drop-down global yields the 300 fallback.
    /// </summary>
    float Global(uint form, float fallback)
        => worldState.DataService.Get<GLOB>(form) is { Fltv: > 0 } g ? g.Fltv : fallback;

    /// <summary>
    /// Returns Vector3.Zero when the reference has no REFR data. DroppedDown treats Zero as a
    /// missing marker.
    /// </summary>
    static Vector3 Pos(WorldStateService world, uint reference)
        => world.DataService.Get<REFR>(reference) is { } r ? r.Position.ToVector3() : Vector3.Zero;

    /// <summary>
    /// Names the quest record does not define are skipped without error.
    /// </summary>
    void FillAlias(string name, uint entity)
    {
        var alias = getQuest.RefAliases.FirstOrDefault(a => a.Name == name);
        if (alias != null) story!.FillAlias(alias.Id, entity);
    }

    /// <summary>
    /// A stage is accepted only if it has already been entered and the event is not finishing,
    /// while 10000 is accepted regardless.
    /// </summary>
    internal bool Authorizes(ushort stage) => (!finishing && history.Contains(stage)) || stage == 10000;

    /// <summary>
    /// Stage 175 is entered at the same moment the phase becomes DropDown, so late joining
    /// effectively closes as soon as the rubble clears.
    /// </summary>
    bool LateJoinOpen => phase is Phase.Lobby or Phase.DropDown && !history.Contains(175);

    /// <summary>
    /// Returning true tells the caller the event handled the fast travel, and EnterMine runs as the
    /// arrival callback.
    /// </summary>
    public override bool HandleEventFastTravel(AccountSession session)
    {
        if (!IsRunning || finishing || !LateJoinOpen || session?.ActiveActor == null) return false;
        worldState.FastTravelManager.EnterInstancedCellByFastTravel(session, MineCell,
            EnterMine);
        return true;
    }

    /// <summary>
    /// The first traveller creates the instance and later ones join it. If a join fails, a fresh
    /// instance is created and its id replaces the stored one.
    /// </summary>
    void EnterMine(AccountSession session)
    {
        if (instanceId == 0 || !worldState.CellManager.JoinInstancedCell(session, instanceId))
        {
            instanceId = worldState.CellManager.CreateSharedInstance(session, MineCell);
            Logging.Write(LogLevel.Quest, "E06_Colossus: shared mine instance 0x{0:X8} created", instanceId);
        }
    }

    /// <summary>
    /// Mine membership is decided only by the actor's location matching the shared instance id.
    /// </summary>
    bool InMine(Actor? actor) => actor != null && instanceId != 0 && actor.LocationId == instanceId;
    IEnumerable<Actor> MinePlayers() => worldState.ActorManager.GetPeers().Select(p => p.ActiveActor).Where(a => a != null && InMine(a));

    /// <summary>
    /// A late joiner has every past stage marked virtually. Objective states are then copied from
    /// another participant when one exists; otherwise, if nothing is shown yet, the stage fragments
    /// are replayed so the objectives appear.
    /// </summary>
    public override void ActorJoinQuest(AccountSession session)
    {
        var actor = session?.ActiveActor;
        if (!IsRunning || finishing || actor == null || joinedPlayers.Contains(actor.EntityId)) return;
        base.ActorJoinQuest(session);
        var existing = story!.ActiveParticipants.FirstOrDefault(t => t.OwningPlayer != actor.EntityId);
        var teller = story.Join(session);
        if (teller == null) return;
        foreach (var stage in history) teller.MarkVirtualStage(stage);
        if (existing != null)
        {
            var states = new List<(short, QuestObjectiveState, QuestObjectiveInstanceEvent)>();
            foreach (var objective in getQuest.Objectives)
            {
                var state = existing.ObjectiveState((short)objective.Index);
                if (state != QuestObjectiveState.None)
                    states.Add(((short)objective.Index, state, state.HasFlag(QuestObjectiveState.Completed) ? QuestObjectiveInstanceEvent.Completed : QuestObjectiveInstanceEvent.Displayed));
            }
            if (states.Count > 0) teller.SetObjectives(states);
        }
        else if (!getQuest.Objectives.Any(o => teller.ObjectiveState((short)o.Index) != QuestObjectiveState.None))
        {
            // The loop iterates a copy, so it is unaffected if history grows during a replay.
            foreach (var stage in history.ToList()) teller.ReplayStageFragment(stage);
        }
        Refresh(teller);
    }

    public override void ActorExitQuest(AccountSession session)
    {
        if (InMine(session?.ActiveActor) && !finishing) return; // travel between mine stages is not a quit
        story?.Leave(session?.ActiveActor);
        base.ActorExitQuest(session);
    }

    public override void PurgePlayer(uint entityId)
    {
        // The departing player's teller is located by owner id so its actor can be removed from
        // the story.
        var left = story?.ActiveParticipants.FirstOrDefault(t => t.OwningPlayer == entityId);
        story?.Leave(left?.OwnerActor);
        base.PurgePlayer(entityId);
    }

    /// <summary>
    /// Each tick does the following in order: enrol unjoined mine players, pull exterior players
    /// in, bind aliases once, advance the phase, apply the overall cap, then refresh the HUD once
    /// per second.
    /// </summary>
    public override void Tick(float deltaTime)
    {
        if (!IsRunning || finishing) return;
        base.Tick(deltaTime);
        runtime += deltaTime;

        // A copy is enumerated because ActorJoinQuest adds to joinedPlayers.
        foreach (var actor in MinePlayers().Where(a => !joinedPlayers.Contains(a.EntityId)).ToList())
            ActorJoinQuest(actor.Session!);

        if (LateJoinOpen)
        {
            var entrance = Pos(worldState, ExteriorEntrance);
            // While joining is open, any tracked player standing in Appalachia within TriggerReach
            // of the entrance is teleported to the entrance root inside the mine cell and placed
            // in the shared instance.
            foreach (var actor in players.Select(id => worldState.ActorManager.GetActor(id))
                .Where(a => a?.Session != null && a.LocationId == WorldStateService.Appalachia
                    && Vector3.Distance(a.Position, entrance) <= TriggerReach).ToList())
            {
                worldState.TeleportCell(actor!, Pos(worldState, EntranceRoot), MineCell);
                EnterMine(actor!.Session!);
            }
        }

        var inMine = MinePlayers().ToList();
        var loaded = instanceId != 0 && worldState.CellManager.IsInteriorCellLoaded(instanceId);
        // Binding needs the instanced cell's object map, so it waits until the interior is loaded
        // and then runs once.
        if (loaded && !mineAliasesBound)
        {
            BindMineAlias("Event_Root", EntranceRoot);
            BindMineAlias("XMarker_MineshaftRoom", ShaftRoom);
            BindMineAlias("XMarker_MineshaftBottom", ShaftBottom);
            BindMineAlias("Trigger_MineshaftBottom", DropTrigger);
            BindMineAlias("Trigger_Tunnel", TunnelTrigger);
            BindMineAlias("XMarker_EventCenter", EventCenter);
            BindMineAlias("Spawn_Colossus", ColossusSpawn);
            BindMineAlias("Colossus_AmbushFurniture", AmbushFurniture);
            BindMineAlias("Trigger_Ambush", AmbushTrigger);
            mineAliasesBound = true;
        }

        switch (phase)
        {
            case Phase.Lobby:
                // The countdown receives the runtime, its length, whether anyone is inside,
                // whether the cell is loaded, and a callback that disables the rubble. A true
                // result moves the event on.
                if (rubble.Tick(runtime, detonationSeconds, inMine.Count > 0, loaded, () =>
                    worldState.CellManager.TrySetInstancedReferenceEnabled(instanceId, LobbyRubble, false)))
                { phase = Phase.DropDown; phaseEndsAt = runtime + dropdownSeconds; Enter(175); }
                break;
            case Phase.DropDown:
                // A player counts as dropped when within 450 of the drop trigger, or when lower
                // than 200 above it and within 1500 horizontally of the shaft bottom. For example,
                // with the trigger at Z -1000, a player at Z -900 passes the height test.
                if (inMine.Any(a => Near(a, DropTrigger) || (a.Position.Z < Pos(worldState, DropTrigger).Z + 200
                        && Vector2.Distance(new Vector2(a.Position.X, a.Position.Y),
                        new Vector2(Pos(worldState, ShaftBottom).X, Pos(worldState, ShaftBottom).Y)) < 1500)))
                    DroppedDown();
                else if (runtime >= phaseEndsAt) Enter(9991);
                break;
            case Phase.Investigate:
                // The ambush uses a wider 700 radius than the default reach.
                if (inMine.Any(a => Near(a, AmbushTrigger, 700))) Ambush();
                break;
            case Phase.Fight:
                CheckHealthStages();
                if (runtime >= phaseEndsAt) Enter(9990);
                break;
            case Phase.Escape:
                foreach (var actor in inMine.Where(a => !a.IsDead && Near(a, TunnelTrigger, 700)))
                    if (escaped.Add(actor.EntityId)) Enter(850);
                // All is true on an empty sequence, so the collapse happens at once when no living
                // players remain in the mine.
                if (runtime >= phaseEndsAt || inMine.Where(a => !a.IsDead).All(a => escaped.Contains(a.EntityId))) Collapse(inMine);
                break;
        }
        // The overall cap ends any phase before Escape with 9990, which counts as a failure in
        // Finish.
        if (runtime >= bossEndsAt && phase < Phase.Escape) Enter(9990);
        // This fires when the whole-second part changes; for example, going from 2.98 to 3.01
        // triggers one refresh.
        if ((int)runtime != (int)(runtime - deltaTime))
            foreach (var teller in story!.ActiveParticipants) Refresh(teller);
    }

    /// <summary>
    /// The instanced object whose original form matches the reference is found. Persistent
    /// references keep their original id, while others use the instance's own key. A key of 0 means
    /// no match.
    /// </summary>
    void BindMineAlias(string name, uint original)
    {
        if (!worldState.CellManager.instancedCells.TryGetValue(instanceId, out var cell)) return;
        var mapped = cell.ObjectMap.FirstOrDefault(entry => entry.Value.OriginalFormID == original);
        if (mapped.Key != 0) FillAlias(name, mapped.Value.Persistent ? original : mapped.Key);
    }

    bool Near(Actor actor, uint reference, float reach = 450) => Vector3.Distance(actor.Position, Pos(worldState, reference)) <= reach;

    /// <summary>
    /// During Lobby the rubble countdown drives the timer once it has started. Otherwise the
    /// nearest deadline applies; for example, in Fight with phaseEndsAt 2000 and bossEndsAt 1800,
    /// the timer shows 1800 minus runtime. Negative values clamp to 0.
    /// </summary>
    uint RemainingMs()
    {
        if (phase == Phase.Lobby && rubble.Started)
            return rubble.RemainingMs(runtime);
        float deadline = phase == Phase.Lobby && phaseEndsAt < 0 ? bossEndsAt
            : phase == Phase.Fight ? Math.Min(phaseEndsAt, bossEndsAt) : phaseEndsAt >= 0 ? phaseEndsAt : bossEndsAt;
        return (uint)(Math.Max(0, deadline - runtime) * 1000f);
    }

    void DroppedDown()
    {
        phase = Phase.Investigate;
        // The boss spawns at the ambush furniture unless that position is Zero, in which case it
        // uses the spawn marker.
        colossus = SpawnCreature(ColossusBase, Pos(worldState, AmbushFurniture) is var p && p != Vector3.Zero ? p : Pos(worldState, ColossusSpawn), instanceId, boss: true);
        if (colossus != null)
        {
            colossus.QuestIndex = questIndex;
            // The boss is kept asleep and in place until Ambush wakes it.
            colossus.AI?.SetSleeping(true);
            colossus.AI?.SetCanRoam(false);
            // Death routes to ColossusKilled, which ignores calls once escaping or finishing.
            colossus.OnDeath += _ => ColossusKilled();
            FillAlias("Wendigo_Colossus", colossus.EntityId);
        }
        else Logging.Write(LogLevel.Error, "E06_Colossus: the Wendigo Colossus failed to spawn in 0x{0:X8}", instanceId);
        Enter(200);
    }

    void Ambush()
    {
        phase = Phase.Fight;
        phaseEndsAt = runtime + bossSeconds;
        Enter(202);
        if (colossus != null && !colossus.IsDead)
        {
            colossus.AI?.SetSleeping(false);
            colossus.AI?.SetCanRoam(true);
            colossus.AI?.SetAggression(true);
            // The nearest living mine player is chosen by squared distance, which avoids a square
            // root and gives the same order.
            var target = MinePlayers().Where(a => !a.IsDead).OrderBy(a => Vector3.DistanceSquared(a.Position, colossus.Position)).FirstOrDefault();
            if (target != null) colossus.AI?.SetCombatTarget(target);
        }
        Enter(205);
    }

    /// <summary>
    /// The fraction is computed as (BaseHealth + Health[2]) / BaseHealth, clamped to 0 to 1; for
    /// example, 20000 and -5000 give 0.75. It returns 1 when the data is missing or the base is not
    /// positive.
    /// </summary>
    float HealthFraction(Actor actor)
    {
        var core = actor?.GetComponent<Server76.Logic.Data.Snapshots.Components.ActorCoreSnapshotComponent>();
        if (core == null || core.BaseHealth <= 0) return 1;
        return Math.Clamp((core.BaseHealth + core.Health[2]) / core.BaseHealth, 0, 1);
    }

    /// <summary>
    /// Each threshold stage is entered only once. A single large hit to 0.4 enters both 300 and 350
    /// in the same tick, spawning waves 0 and 1. A wave index beyond the configured list spawns no
    /// adds.
    /// </summary>
    void CheckHealthStages()
    {
        if (colossus == null || colossus.IsDead) return;
        float health = HealthFraction(colossus);
        foreach (var (threshold, enterStage, wave) in new[] { (.75f, (ushort)300, 0), (.5f, (ushort)350, 1), (.25f, (ushort)400, 2) })
            if (health <= threshold && !history.Contains(enterStage))
            {
                Enter(enterStage);
                if (wave < plan!.ConfiguredEncounterWaves.Count)
                    foreach (var add in EncounterWaveSpawner.Spawn(worldState, plan.ConfiguredEncounterWaves[wave], Pos(worldState, AddsCenter), instanceId, null, true))
                    { adds.Add(add); add.AI?.SetAlwaysActive(true); add.AI?.SetAggression(true); }
            }
    }

    void ColossusKilled()
    {
        // Stages 700 and 800 are entered in that order when the escape timer starts.
        if (finishing || phase >= Phase.Escape) return;
        phase = Phase.Escape;
        phaseEndsAt = runtime + escapeSeconds;
        Enter(700);
        Enter(800);
    }

    /// <summary>
    /// Buried players are killed before 9000 is entered, so PayRewards, which skips dead owners,
    /// excludes them. Survivors are moved to the exterior marker afterwards.
    /// </summary>
    void Collapse(List<Actor> inMine)
    {
        phase = Phase.Done;
        foreach (var actor in inMine.Where(a => !a.IsDead && !escaped.Contains(a.EntityId)))
            actor.SetDead("Buried in the Monongah Mine collapse");
        Enter(900);
        Enter(9000);
        var outside = Pos(worldState, ExteriorMarker);
        foreach (var actor in inMine.Where(a => !a.IsDead))
            worldState.TeleportCell(actor, outside, WorldStateService.Appalachia);
    }

    /// <summary>
    /// Objective 20 tracks the boss, with health scaled to a byte; for example, 0.5 rounds to 128.
    /// The phase objective shown is 4 for a started lobby countdown, 10, 20 or 40, and -1 shows
    /// none.
    /// </summary>
    void Refresh(StoryTeller.StoryTeller teller)
    {
        if (colossus != null && !colossus.IsDead)
        {
            teller.SetObjectiveTargetReferences(20, [colossus.EntityId]);
            if (teller.ObjectiveState(20) == QuestObjectiveState.Displayed)
                teller.SetObjectiveBatch([1], [20], [1], 0, false, 0, (byte)Math.Clamp(MathF.Round(HealthFraction(colossus) * 255f), 0, 255));
        }
        short display = phase switch { Phase.Lobby when rubble.Started => 4, Phase.DropDown => 10, Phase.Fight => 20, Phase.Escape => 40, _ => -1 };
        if (display >= 0 && teller.ObjectiveState(display) == QuestObjectiveState.Displayed)
            teller.SetObjectiveBatch([1], [display], [1], 0, true, RemainingMs(),
                display == 20 && colossus != null ? (byte)Math.Clamp(MathF.Round(HealthFraction(colossus) * 255f), 0, 255) : (byte)255);
        teller.RefreshHud(story!.CurrentStage, RemainingMs());
    }

    /// <summary>
    /// Duplicate stages and stages entered after finishing are dropped. Pending stages are flushed
    /// in order, and rewards are paid just before stage 9000 reaches the story teller. A terminal
    /// stage then finishes the event.
    /// </summary>
    void Enter(ushort stage)
    {
        if (history.Contains(stage) || finishing) return;
        history.Add(stage);
        if (stage is 9000 or 9990 or 9991) phase = Phase.Done;

        while (synchronizedHistory < history.Count)
        {
            var pending = history[synchronizedHistory++];
            if (pending == 9000) PayRewards();
            story!.SetStage(pending, RemainingMs());
        }
        if (phase == Phase.Done && stage is 9000 or 9990 or 9991) Finish();
    }

    /// <summary>
    /// Rewards are paid at most once, and only to living participants. An authored reward stage is
    /// used when it is non-zero; otherwise 9000 is used.
    /// </summary>
    void PayRewards()
    {
        if (rewardsPaid) return;
        rewardsPaid = true;
        foreach (var teller in story!.ActiveParticipants.Where(t => t.OwnerActor is { IsDead: false }))
        {
            var actor = teller.OwnerActor!;
            var (items, caps, amount) = GrantAuthoredReward(actor, AuthoredRewardStage() is var reward and not 0 ? reward : (ushort)9000);
            story.SendRewards(teller.OwnerActor!, items, caps, amount);
        }
    }

    /// <summary>
    /// The quest is completed when 9000 was entered and failed otherwise, but only if anyone is
    /// still participating. On failure, mine players are moved outside. After finishing is set,
    /// Enter and Tick do nothing.
    /// </summary>
    void Finish()
    {
        if (finishing) return;
        if (story!.ActiveParticipants.Any())
        {
            if (history.Contains(9000)) story.CompleteQuest(); else story.FailQuest();
        }
        if (!history.Contains(9000))
        {
            var outside = Pos(worldState, ExteriorMarker);
            foreach (var actor in MinePlayers().ToList())
                worldState.TeleportCell(actor, outside, WorldStateService.Appalachia);
        }
        finishing = true;
        RetireEvent();
    }

    /// <summary>
    /// The instance id is cleared before the delayed release, so InMine is false for every actor
    /// from here on.
    /// </summary>
    public override void Dispose()
    {
        IsRunning = false;
        finishing = true;
        foreach (var actor in adds.Where(a => !a.IsDead && !a.Deleted).ToList()) actor.Delete();
        adds.Clear();
        if (colossus != null && !colossus.IsDead && !colossus.Deleted) colossus.Delete();
        if (instanceId != 0)
        {
            var release = instanceId;
            instanceId = 0;
            worldState.TimerService.CreateTimer(10, _ => worldState.CellManager.ReleaseInstance(release));
        }
        playersExitingEvent.Clear();
        players.Clear();
        joinedPlayers.Clear();
        worldState.StoryTellers.RemovePublicEvent(questIndex);
        base.Dispose();
    }

    /// <summary>
    /// NPC data comes from base data or, failing that, a resolved levelled list. Race and NPC enums
    /// are parsed from hex-named members; a failed parse leaves the default, and the template falls
    /// back to the NPC itself. Health falls back to 20000 for a boss or 800 otherwise.
    /// </summary>
    Actor? SpawnCreature(uint baseFormId, Vector3 pos, uint location, bool boss)
    {
        var data = worldState.DataService.GetNPCBaseData(baseFormId)
            ?? worldState.NPCDataHelper.ProcessLevelledNPC(worldState.ESM?.GetRawLvln(baseFormId), location);
        if (data == null) return null;
        Enum.TryParse<FormIndexLists.RaceList>($"RACE_{data.RaceID.ToHex()}", out var race);
        Enum.TryParse<FormIndexLists.NPCs>($"NPC_{data.FormID.ToHex()}", out var npc);
        if (!Enum.TryParse<FormIndexLists.NPCs>($"NPC_{data.DefaultTemplateID.ToHex()}", out var template)) template = npc;
        var instance = new NPCDefinition
        {
            achrID = 0, npcID = data.FormID, npc = npc, templateNPC = template, race = race,
            Name = string.IsNullOrEmpty(data.FullName) ? data.ShortName : data.FullName,
            position = pos, rotation = Vector3.Zero,
            spawnlocationCell = location, realCellID = location, dialog = [],
            health = data.BaseHealth > 0 ? data.BaseHealth : boss ? 20000 : 800, resourceId = data.FormID
        };
        var actor = worldState.NPCDataHelper.BuildNPC(instance, false);
        actor?.AI?.SetAlwaysActive(true);
        return actor;
    }
}
