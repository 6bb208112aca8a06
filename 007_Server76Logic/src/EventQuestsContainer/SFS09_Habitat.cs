/*
 * Runs a timed public event for three parallel habitats as a state machine driven by Tick, which
 * advances the Phase field through waiting, gathering, a last call, a meeting, two predator waves
 * with rests, and an alpha fight. Each transition calls Enter, which appends a stage number to an
 * ordered history. Synchronize pushes each new entry to the shared StoryTellerPublicEvent, pays
 * rewards on stage 9000 and finishes the event once the phase is Done. Player actions reach the
 * event through terminal selections, activations of troughs and sludge piles, and actor deaths.
 * Those handlers delegate to per-alias script instances built in LoadAliasScripts, and the scripts
 * report feeding back through the IParadiseHost callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using static Server76.Logic.Common.Logging;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer;

using StoryTeller = Server76.Logic.StoryTeller.StoryTeller;

/// <summary>
/// Project Paradise public event: gather items to feed three habitats, then defend the
/// creatures they summon through two waves and an alpha.
/// </summary>
public sealed class SFS09_Habitat : EventQuestBase, IParadiseHost
{
    private const uint LabLocation = 0x4774BD;
    private const uint MainframeTerminalBase = 0x40D6C7;
    private const uint EngineeringTerminalBase = 0x40D6C6;
    private const uint PlayerFaction = 0x536D24;
    private const uint PredatorFaction = 0x5109D0;
    private const uint SludgeRefType = 0x537EFE;
    private const uint RadkelpRefType = 0x58F9B6;
    private const uint PasscodeItem = 0x412091;

    /// <summary>
    /// The parallel arrays from here to Wave2Stage are all indexed by habitat number 0 to 2, in the
    /// same order as the habitats array, so entry i of each belongs to habitat i.
    /// </summary>
    private static readonly string[] TroughAliases = ["Trough_Hunters", "Trough_Swimmers", "Trough_Scavengers"];
    private static readonly string[] SpawnAliases = ["SpawnMarkerHunter", "SpawnMarkerSwimmer", "SpawnMarkerScavenger"];
    private static readonly string[] PredatorAliases = ["Predators_Hunter", "Predators_Swimmer", "Predators_Scavenger"];
    /// <summary>
    /// Objective ids that RefreshPresentation points at a habitat's trough (CountObjective,
    /// NextRankObjective) or at its summoned creature (CreatureObjective).
    /// </summary>
    private static readonly short[] CountObjective = [11, 15, 13];
    private static readonly short[] NextRankObjective = [110, 130, 120];
    private static readonly short[] CreatureObjective = [62, 66, 64];
    /// <summary>
    /// Stages entered in Tick when habitat i clears its first or second predator wave while its
    /// creature still lives.
    /// </summary>
    private static readonly ushort[] Wave1Stage = [310, 320, 330];
    private static readonly ushort[] Wave2Stage = [410, 420, 430];

    /// <summary>
    /// Script wrapper around the quest's own VMAD data, created in InitializeEvent. It supplies the
    /// habitat configs, rank thresholds, stage numbers and globals that the rest of the class
    /// reads.
    /// </summary>
    private questssfs09habitatquestscript quest = null!;
    /// <summary>
    /// Null until InitializeEvent starts the public event, and Init's failure path checks for that.
    /// Later code dereferences it with ! because every caller runs after a successful start.
    /// </summary>
    private StoryTellerPublicEvent? story;
    private QuestPlan plan;

    private Phase phase;
    /// <summary>
    /// Seconds accumulated from Tick's deltaTime since the event began. Every deadline below
    /// (phaseEndsAt, questEndsAt, nextRadstagAt, nextEndlessCheck and the sludgeReadyAt values) is
    /// an absolute point on this same clock.
    /// </summary>
    private float runtime;
    private float phaseEndsAt;
    private float questEndsAt;
    private float nextRadstagAt;
    private float nextEndlessCheck;
    /// <summary>
    /// Durations read once from globals in InitializeEvent. Their fallbacks apply when a global is
    /// missing or not positive.
    /// </summary>
    private float startupSeconds;
    private float phase1Seconds;
    private float lastCallSeconds;
    private float meetSeconds;
    private float restSeconds;
    private float questSeconds;
    private int radstagCount;
    /// <summary>
    /// Set by FinishEvent or Dispose. Once true, Enter, Synchronize, Tick and the player handlers
    /// all stop doing work.
    /// </summary>
    private bool finishing;
    private bool subscribed;
    private bool rewardsPaid;
    private uint mainframe;
    /// <summary>
    /// A negative value means "never refreshed", so RefreshAll's one-second throttle lets the first
    /// call through.
    /// </summary>
    private float lastRefresh = -1f;

    /// <summary>
    /// Filled once per index in InitializeEvent. Dispose still null-checks entries because Init can
    /// fail before all three exist.
    /// </summary>
    private readonly Habitat[] habitats = new Habitat[3];
    /// <summary>
    /// Script instances keyed by the alias id they were authored on. Only non-negative ids are ever
    /// stored.
    /// </summary>
    private readonly Dictionary<int, List<ScriptBase>> aliasScripts = [];
    /// <summary>
    /// Cache of every reference this event has enabled, keyed by form id. SpawnReference fills it,
    /// and the sludge-pile code later indexes it directly for each marker it added.
    /// </summary>
    private readonly Dictionary<uint, TesObject> eventObjects = [];
    /// <summary>
    /// Every actor the event spawned or was told about via Track. Dispose deletes whichever of them
    /// are still alive.
    /// </summary>
    private readonly List<Actor> spawnedActors = [];
    private readonly List<Actor> radstags = [];
    private readonly List<Actor> alphas = [];
    /// <summary>
    /// Runtime second at which each gathered sludge pile becomes available again. A pile missing
    /// from the map reads as 0, meaning ready.
    /// </summary>
    private readonly Dictionary<uint, float> sludgeReadyAt = [];
    private readonly List<uint> sludgePiles = [];
    private readonly List<uint> radkelpMarkers = [];
    /// <summary>
    /// Stages in the order they were entered, without duplicates. Authorizes, CatchUp and
    /// FinishEvent all read this list.
    /// </summary>
    private readonly List<ushort> history = [];
    private int alphaHabitat = -1;
    private bool mainframePowered = true;
    private uint location = LabLocation;

    public override bool AvailableForPublicEvent { get; set; } = true;

    /// <summary>
    /// Wraps setup so that a partial start is unwound: the story is failed if it was created, the
    /// event is retired if the world state was bound, and the exception is then rethrown to the
    /// caller.
    /// </summary>
    public override void Init()
    {
        try
        {
            InitializeEvent();
        }
        catch
        {
            story?.FailQuest();

            if (worldState is not null)
                RetireEvent();
            throw;
        }
    }

    private void InitializeEvent()
    {
        questIndex = FormIndexLists.Quests.SFS09Habitat;
        questFormID = 0x5109AF;

        // base.Init has to run before anything below because getQuest and worldState are read from
        // here on.
        base.Init();

        // Prefers the typed QUST record from the ESM and keeps the existing getQuest when that
        // lookup returns null.
        getQuest = worldState.ESM.GetRawTyped<QUST>(questFormID, "QUST") ?? getQuest;
        plan = StoryTellerManager.PlanFor(questIndex, getQuest, worldState.DataService);
        quest = new questssfs09habitatquestscript(getQuest.Virtualmachineadapter!, worldState);

        // Every loop below indexes habitats 0 to 2 into quest.Habitats, so fewer than three
        // configs would fail later. Setup stops here instead.
        if (quest.Habitats!.Count < 3)
            throw new InvalidOperationException("Project Paradise has no Habitats[] data.");

        // Each call falls back when the global is absent or not positive. For example, a missing
        // first global gives startupSeconds = 600, so players have ten minutes to start the event
        // at the mainframe.
        startupSeconds = Global(5711805, 600f);
        phase1Seconds = Global(5310935, 360f);
        lastCallSeconds = Global(5310937, 30f);
        meetSeconds = Global(5486478, 40f);
        restSeconds = Global(5310942, 20f);
        questSeconds = Global(5310936, 1800f);

        startStage = 100;
        ApplyDefaultEventQuestRadii();
        qpRoot = Reference("EventRoot");

        TesObject root = SpawnReference(qpRoot)
            ?? throw new InvalidOperationException("Project Paradise has no event root.");
        // A root with LocationId 0 falls back to the fixed lab location. That location is what
        // spawned waves and the IParadiseHost.Location callback use.
        location = root.LocationId != 0 ? root.LocationId : LabLocation;

        mainframe = Reference("Mainframe");
        SpawnReference(mainframe);
        SpawnReference(Reference("Terminal_Mainframe"));
        SpawnReference(Reference("Terminal_Engineering"));

        for (int index = 0; index < 3; index++)
        {
            // A habitat whose spawn-marker alias does not resolve to a REFR spawns its creatures
            // at the event root's position instead.
            REFR? spawn = worldState.DataService.Get<REFR>(Reference(SpawnAliases[index]));

            habitats[index] = new Habitat
            {
                Config = quest.Habitats![index],
                Trough = SpawnReference(Reference(TroughAliases[index])),
                SpawnPoint = spawn is null ? root.Position : spawn.Position.ToVector3()
            };

            // Troughs stay inert until BeginPhase1 opens gathering.
            if (habitats[index].Trough is not null)
                habitats[index].Trough!.CanActivate = false;
        }

        LoadAliasScripts();

        // Marker lookups use the quest's location alias "Loc_ArktosLab" when present, which may
        // differ from the root-derived location above.
        uint labLocation = getQuest.LocAliases.FirstOrDefault(static a => a.Name == "Loc_ArktosLab")
            ?.SpecificLocation ?? LabLocation;

        // Distinct drops duplicate markers, so each pile is enabled and tracked once. Piles that
        // fail to spawn are left out of sludgePiles entirely, which is why later code can index
        // eventObjects for every pile.
        foreach (uint marker in worldState.DataService
            .GetLocationRefTypeMarkers(labLocation, [SludgeRefType]).Distinct())
        {
            TesObject? pile = SpawnReference(marker);

            if (pile is not null)
            {
                pile.CanActivate = false;
                sludgePiles.Add(marker);
            }
        }

        // Radkelp markers are only collected here. The radkelp scripts do their own spawning from
        // this list in RefillRadkelp.
        radkelpMarkers.AddRange(worldState.DataService
            .GetLocationRefTypeMarkers(labLocation, [RadkelpRefType]).Distinct());

        Write(LogLevel.Debug, "SFS09_Habitat: lab 0x{0:X8}, {1} sludge pile(s), {2} radkelp marker(s)",
            location, sludgePiles.Count, radkelpMarkers.Count);

        // The public event has to be registered with the EventQuestManager before the instance id
        // below can be read from it.
        worldState.EventQuestManager.PublicEvent(
            questFormID, questIndex, root.EntityId, true, startStage, [startStage],
            false, false, [], (uint)EntryRadius, true);

        if (worldState.QuestManager.PublicEventQuestsRootMarkers.TryGetValue(
            questIndex, out EventRootMarkerData markerData))
            markerData.rootMarkerExitRadius = (uint)ExitRadius;

        instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
        worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);

        // The overall quest timer and the startup window both count from runtime 0, so the Waiting
        // phase uses startupSeconds as its first deadline.
        questEndsAt = questSeconds;
        phaseEndsAt = startupSeconds;

        story = worldState.StoryTellers.StartPublicEvent(
            questIndex, questFormID, instanceid, startStage, RemainingMs());

        // Pre-fills every alias that has a forced reference, so the story has them bound before
        // any stage is set.
        foreach (RefAlias alias in getQuest.RefAliases.Where(
            static alias => alias.ForcedReference is > 0))
        {
            story.FillAlias(alias.Id, alias.ForcedReference!.Value);
        }

        if (getQuest.RefAliases.FirstOrDefault(static a => a.Name == "Quercus") is RefAlias beacon)
            story.FillAlias(beacon.Id, 0x454D47);

        // The death subscription is recorded in subscribed so that Dispose unsubscribes only when
        // this succeeded.
        worldState.EventService.SubscribeActorDeath(OnActorDeath);
        subscribed = true;
        SetMainframePower(true);

        IsRunning = true;
        // Stage 100 goes into history and is synchronized right away. The base tick with zero
        // delta then runs one pass without advancing runtime.
        Enter(100);
        base.Tick(0);
    }

    /// <summary>
    /// Uses the GLOB float only when it is greater than zero. A missing record, 0 or a negative
    /// value all yield the fallback.
    /// </summary>
    private float Global(uint form, float fallback)
        => worldState.DataService.Get<GLOB>(form)?.Fltv is > 0 and var value ? value : fallback;

    /// <summary>
    /// Operator precedence makes this read as (not finishing and stage already entered) or stage
    /// 10000. Stage 10000 is therefore accepted even while finishing, and any other stage only if
    /// Enter has recorded it.
    /// </summary>
    internal bool Authorizes(ushort stage) => !finishing && history.Contains(stage) || stage is 10000;

    /// <summary>
    /// Resolves an alias name to its forced reference form id. An unknown alias or an alias without
    /// a forced reference gives 0, which SpawnReference treats as "nothing".
    /// </summary>
    private uint Reference(string alias)
        => getQuest.RefAliases.FirstOrDefault(a => a.Name == alias)?.ForcedReference ?? 0;

    /// <summary>
    /// Returns -1 for an unknown alias. No scripts are stored under -1, so ScriptsOn then yields
    /// nothing.
    /// </summary>
    private int AliasId(string alias)
        => getQuest.RefAliases.FirstOrDefault(a => a.Name == alias) is RefAlias refAlias
            ? (int)refAlias.Id : -1;

    /// <summary>
    /// Enables a world reference once and caches it. A repeat call returns the cached object, while
    /// form 0, a form with no REFR record, or one the ObjectManager doesn't yield as a TesObject
    /// return null without caching.
    /// </summary>
    private TesObject? SpawnReference(uint form)
    {
        if (form is 0)
            return null;

        if (eventObjects.TryGetValue(form, out TesObject? spawned))
            return spawned;

        if (worldState.DataService.Get<REFR>(form) is null)
            return null;

        worldState.CellManager.SetWorldReferenceEnabled(form, true);

        if (worldState.ObjectManager[form] is not TesObject obj)
            return null;

        // Tagging the object with this quest's index ties later activations of it back to the
        // event.
        obj.QuestIndex = questIndex;
        eventObjects[form] = obj;
        return obj;
    }

    /// <summary>
    /// Builds one script instance per alias-attached quest script, looking each type up by its name
    /// with colons removed and lowercased. Names that don't resolve to a ScriptBase subtype, or
    /// that fail to construct, are skipped.
    /// </summary>
    private void LoadAliasScripts()
    {
        IEnumerable<VMAD.ScriptStruct> scripts = getQuest.Virtualmachineadapter?.Scripts?
            .Where(s => s.Source is VMAD.ScriptSource.PropInQuest && s.AttachedAliasId >= 0) ?? [];

        foreach (VMAD.ScriptStruct authored in scripts)
        {
            Type? scriptType = ScriptCache.Find(authored.Scriptname.Replace(":", "").ToLowerInvariant());

            if (scriptType is null || !typeof(ScriptBase).IsAssignableFrom(scriptType))
                continue;

            // Each instance gets an adapter holding only its own authored entry, so its properties
            // are read from that one script record.
            VMAD adapter = new() { Scripts = [authored] };

            if (Activator.CreateInstance(scriptType, adapter, worldState) is not ScriptBase instance)
                continue;

            // Several scripts can share an alias, so each alias id maps to a list that is created
            // on its first script.
            int aliasId = authored.AttachedAliasId;

            (aliasScripts.TryGetValue(aliasId, out List<ScriptBase>? list)
                ? list : aliasScripts[aliasId] = []).Add(instance);
        }
    }

    /// <summary>
    /// Returns the scripts of type T attached to the named alias, and an empty sequence when the
    /// alias or its scripts are absent.
    /// </summary>
    private IEnumerable<T> ScriptsOn<T>(string alias) where T : class
        => aliasScripts.TryGetValue(AliasId(alias), out List<ScriptBase>? list)
            ? list.OfType<T>() : [];

    /// <summary>
    /// Searches scripts of every alias, for callers that don't know which alias a script was
    /// authored on.
    /// </summary>
    private IEnumerable<T> ScriptsOf<T>() where T : class
        => aliasScripts.Values.SelectMany(list => list).OfType<T>();

    uint IParadiseHost.Location => location;

    FormIndexLists.Quests IParadiseHost.QuestIndex => questIndex;

    /// <summary>
    /// Both gates are open during the normal gathering window and its last-call extension, and
    /// closed from the meeting onward.
    /// </summary>
    public bool GatheringOpen => phase is Phase.Gathering or Phase.LastCall;

    public bool FeedingOpen => phase is Phase.Gathering or Phase.LastCall;

    int IParadiseHost.TroughCount(int habitat) => habitats[habitat].Count;

    void IParadiseHost.Track(Actor actor)
    {
        if (actor is not null)
            spawnedActors.Add(actor);
    }

    /// <summary>
    /// Adds fed items to a habitat, capped at the quest's maximum. For example, with a maximum of
    /// 30, a count of 28 plus 5 becomes 30. The rank is recomputed, and the rank display is only
    /// re-sent when it changes.
    /// </summary>
    void IParadiseHost.Fed(int index, int count, Actor? player)
    {
        Habitat habitat = habitats[index];
        habitat.Count = Math.Min(quest.NumSpecialItemsNeededForMax, habitat.Count + count);

        int rank = quest.RankFor(habitat.Count);

        if (habitat.Trough is not null)
        {
            Questssfs09TroughAnimationScript.Spray(worldState, habitat.Trough.EntityId);

            if (rank != habitat.Rank)
                Questssfs09TroughAnimationScript.ShowRank(worldState, habitat.Trough.EntityId, rank);
        }

        habitat.Rank = rank;

        Write(LogLevel.Debug, "SFS09_Habitat: {0:X8} fed {1} x{2} to habitat {3} -> {4}/{5}, rank {6}",
            player?.EntityId ?? 0, habitat.Config.SpecialItem.ToHex(), count, index,
            habitat.Count, quest.NumSpecialItemsNeededForMax, rank);

        // Reaching the cap enters the habitat's max-rank stage. Enter ignores repeats, so later
        // feeds at the cap don't enter it again.
        if (habitat.Count >= quest.NumSpecialItemsNeededForMax)
            Enter(quest.MaxRankStage(index));

        Synchronize();
    }

    public override void ActorJoinQuest(AccountSession session)
    {
        // A player already in joinedPlayers, or one joining after the event started finishing, is
        // ignored. This keeps a second join from doubling up state.
        Actor? player = session?.ActiveActor;

        if (!IsRunning || finishing || player is null || joinedPlayers.Contains(player.EntityId))
            return;

        base.ActorJoinQuest(session);

        player.Factions ??= [];
        if (!player.Factions.Any(f => f.FormID == PlayerFaction))
            player.Factions.Add(new Faction { FormID = PlayerFaction, Rank = 0 });

        // The source is picked before this player joins, so it is always a different,
        // already-present participant whose objective states CatchUp can copy.
        StoryTeller? source = story!.ActiveParticipants
            .FirstOrDefault(t => t.OwningPlayer != player.EntityId);
        StoryTeller? teller = story.Join(session);

        if (teller is null)
            return;

        CatchUp(teller, source);
        RefreshPresentation(teller);

        // Sends the current scene state to the new session only: mainframe power, each trough's
        // rank and each sludge pile's gathered or available state.
        Questssfs09MainframeAnimScript.Show(
            worldState, mainframe, mainframePowered && phase is not Phase.Waiting, session);

        foreach (Habitat habitat in habitats.Where(static h => h.Trough is not null))
            Questssfs09TroughAnimationScript.ShowRank(worldState, habitat.Trough!.EntityId, habitat.Rank, session);

        foreach (uint pile in sludgePiles)
            Questssfs09SludgeAnimScript.Show(worldState, pile, SludgeState(pile), session);
    }

    /// <summary>
    /// Reverses the join: the player leaves the story and loses the faction added in
    /// ActorJoinQuest.
    /// </summary>
    public override void ActorExitQuest(AccountSession? session)
    {
        story?.Leave(session?.ActiveActor);
        session?.ActiveActor?.Factions?.RemoveAll(f => f.FormID == PlayerFaction);
        base.ActorExitQuest(session);
    }

    /// <summary>
    /// Looks up the player's teller by entity id, because a purged player may no longer have a
    /// session to pass to Leave.
    /// </summary>
    public override void PurgePlayer(uint entityId)
    {
        StoryTeller? teller = story?.ActiveParticipants.FirstOrDefault(t => t.OwningPlayer == entityId);
        story?.Leave(teller?.OwnerActor);
        base.PurgePlayer(entityId);
    }

    /// <summary>
    /// Only players who are in the event's player set and still connected can act on terminals and
    /// activators.
    /// </summary>
    private bool Participant(Actor? actor)
        => IsRunning && !finishing && actor?.Session is not null && players.Contains(actor.EntityId);

    public override void HandleTerminalSelection(StoryTellerTerminalSelection selection)
    {
        if (selection is null || finishing)
            return;

        Actor? actor = worldState.ActorManager.GetActor(selection.ActorEntityId);

        if (!Participant(actor))
            return;

        // A terminal counts as the mainframe, or as engineering, if either its base form or its
        // reference matches. The mainframe test takes precedence, so a terminal matching both is
        // never routed to the engineering scripts.
        bool mainframe = selection.TerminalBaseId == MainframeTerminalBase
                         || selection.TerminalRefId == Reference("Terminal_Mainframe");
        bool engineering = selection.TerminalBaseId == EngineeringTerminalBase
                           || selection.TerminalRefId == Reference("Terminal_Engineering");

        // Menu item 1 on the mainframe starts gathering, but only from Waiting. Repeats after that
        // are ignored.
        if (mainframe
            && selection.MenuItemId == 1
            && phase is Phase.Waiting)
        {
            BeginPhase1();
        }
        else if (mainframe
            && selection.MenuItemId == 3
            && phase is Phase.Gathering or Phase.LastCall
            && mainframePowered
            && worldState.Inventories.GetQuantity(actor!.EntityId, PasscodeItem) > 0)
        {
            ShutDownMainframe();
        }
        else if (!mainframe && engineering)
        {
            foreach (QuestsSFS09EngineeringTerminalScript terminal in
                     ScriptsOn<QuestsSFS09EngineeringTerminalScript>("Terminal_Engineering"))
            {
                terminal.Handle(actor!, selection.MenuItemId);
            }
        }
    }

    /// <summary>
    /// Routes an activation either to the trough scripts or to the sludge-pile gathering.
    /// Non-participants and null objects are ignored.
    /// </summary>
    public override void HandleActivation(TesObject? obj, Actor? actor = null)
    {
        if (obj is null || !Participant(actor))
            return;

        // Uses the entity id when it is one the event tracks, and otherwise the object's original
        // form id. This lets a copy of a tracked reference still match a trough or a pile.
        uint trackedId = eventObjects.ContainsKey(obj.EntityId) ? obj.EntityId : obj.originalFormID;

        for (int index = 0; index < 3; index++)
        {
            if (habitats[index].Trough is not null && trackedId == habitats[index].Trough!.EntityId)
            {
                foreach (QuestsSFS09TroughScript trough in ScriptsOn<QuestsSFS09TroughScript>(TroughAliases[index]))
                    trough.Feed(this, quest, actor!);

                // A trough activation never also counts as a sludge pick, even if the ids
                // overlapped.
                return;
            }
        }

        // A pile can only be gathered while gathering is open and its cooldown has expired. The
        // cooldown then starts from the current runtime, and Tick re-enables the pile once it
        // elapses.
        if (sludgePiles.Contains(trackedId) && GatheringOpen && SludgeState(trackedId) == "available")
        {
            foreach (QuestsSFS09MoleRatScript pile in ScriptsOf<QuestsSFS09MoleRatScript>())
                pile.Gather(this, quest, obj!, actor!);

            sludgeReadyAt[trackedId] = runtime + quest.SludgeCooldown;
            Questssfs09SludgeAnimScript.Show(worldState, trackedId, "gathered");
            obj.CanActivate = false;
        }
    }

    /// <summary>
    /// Returns the animation state name for a pile: "Unavailable" outside gathering, "gathered"
    /// while its ready time is still ahead of runtime, and "available" otherwise.
    /// </summary>
    private string SludgeState(uint pile)
    {
        if (!GatheringOpen)
            return "Unavailable";

        return sludgeReadyAt.GetValueOrDefault(pile) > runtime
            ? "gathered" : "available";
    }

    /// <summary>
    /// Opens gathering: starts the phase timer, enables every trough and pile at rank 0 or
    /// "available", stocks the first radstag herd and radkelp, then enters the authored phase-1
    /// start stage.
    /// </summary>
    private void BeginPhase1()
    {
        phase = Phase.Gathering;
        phaseEndsAt = runtime + phase1Seconds;

        // The mainframe animation follows mainframePowered, which InitializeEvent set to true.
        Questssfs09MainframeAnimScript.Show(worldState, mainframe, mainframePowered);

        foreach (Habitat habitat in habitats.Where(static h => h.Trough is not null))
        {
            habitat.Trough!.CanActivate = true;
            Questssfs09TroughAnimationScript.ShowRank(worldState, habitat.Trough.EntityId, 0);
        }

        foreach (uint pile in sludgePiles)
        {
            eventObjects[pile].CanActivate = true;
            Questssfs09SludgeAnimScript.Show(worldState, pile, "available");
        }

        SpawnRadstags();
        RefillRadkelp();
        Enter(quest.Stage_Phase1Begin);
    }

    private void ShutDownMainframe()
    {
        SetMainframePower(false);
        Enter(170);
    }

    /// <summary>
    /// Mirrors power into the quest's power global for every current participant. Players who join
    /// later aren't sent the global here.
    /// </summary>
    private void SetMainframePower(bool powered)
    {
        mainframePowered = powered;

        uint powerGlobal = quest.MainframePowerGlobal;

        if (powerGlobal is not 0)
            foreach (StoryTeller teller in story?.ActiveParticipants ?? [])
                teller.SetGlobal(powerGlobal, powered ? 1 : 0);

        // Only power-off is animated here. BeginPhase1 and ActorJoinQuest show the powered state
        // themselves.
        if (!powered)
            Questssfs09MainframeAnimScript.Show(worldState, mainframe, false);
    }

    /// <summary>
    /// Spawns the configured radstag wave near its spawn-area alias, or at habitat 0's spawn point
    /// if that alias has no REFR. Each spawned stag is stocked by the first radstag script, if one
    /// exists. An out-of-range wave index spawns nothing.
    /// </summary>
    private void SpawnRadstags()
    {
        if (quest.RadstagWave < 0 || quest.RadstagWave >= plan.ConfiguredEncounterWaves.Count)
            return;

        QuestWave wave = plan.ConfiguredEncounterWaves[quest.RadstagWave];
        Vector3 point = AliasPoint(wave.SpawnAreaAlias) ?? habitats[0].SpawnPoint;
        Questssfs09RadstagsScript? stocker = ScriptsOf<Questssfs09RadstagsScript>().FirstOrDefault();

        foreach (Actor radstag in EncounterWaveSpawner.Spawn(worldState, wave, point, location))
        {
            spawnedActors.Add(radstag);
            radstags.Add(radstag);
            stocker?.Stock(radstag, quest.SecondVenisonChance);
        }

        // radstagCount keeps the herd size of the first stocking, and Tick respawns only while
        // fewer than that are alive.
        if (radstagCount is 0)
            radstagCount = radstags.Count;
        // The next herd check is scheduled even when nothing spawned.
        nextRadstagAt = runtime + quest.RespawnRate;
    }

    /// <summary>
    /// Lets every radkelp script top up its markers. Tick calls this on every gathering frame, so
    /// any pacing is up to the script.
    /// </summary>
    private void RefillRadkelp()
    {
        foreach (QUESTSsfs09RadkelpScript radkelp in ScriptsOf<QUESTSsfs09RadkelpScript>())
            radkelp.Refill(this, quest, radkelpMarkers, runtime);
    }

    /// <summary>
    /// Returns the configured encounter wave at an index, or null when the index is negative or
    /// past the end.
    /// </summary>
    private QuestWave? Wave(int index)
        => index >= 0 && index < plan.ConfiguredEncounterWaves.Count
            ? plan.ConfiguredEncounterWaves[index] : null;

    /// <summary>
    /// Resolves an alias id to its forced reference's position. An unknown alias reads as form 0,
    /// so the REFR lookup yields null.
    /// </summary>
    private Vector3? AliasPoint(int aliasId)
    {
        uint? aliasForm = getQuest.RefAliases.FirstOrDefault(a => a.Id == aliasId)?.ForcedReference;
        return worldState.DataService.Get<REFR>(aliasForm ?? 0) is REFR refr
            ? refr.Position.ToVector3() : null;
    }

    /// <summary>
    /// Spawns one encounter wave at a habitat, puts every spawned actor in the predator faction,
    /// makes it aggressive and sets its first target. A missing wave returns an empty list, which
    /// callers treat as "nothing spawned".
    /// </summary>
    private List<Actor> SpawnPredators(Habitat habitat, int waveIndex, bool alpha = false)
    {
        QuestWave? wave = Wave(waveIndex);

        if (wave is null)
            return [];

        List<Actor> predators = EncounterWaveSpawner.Spawn(
            worldState, wave, habitat.SpawnPoint, location);

        foreach (Actor predator in predators)
        {
            spawnedActors.Add(predator);

            predator.Factions ??= [];
            if (!predator.Factions.Any(f => f.FormID == PredatorFaction))
                predator.Factions.Add(new Faction { FormID = PredatorFaction, Rank = 0 });

            predator.AI?.SetAggression(true);

            // Alphas go for the nearest living creature of any habitat.
            Actor? target = alpha
                ? habitats.Where(static h => h.Creature is not null && !h.CreatureLost)
                    .OrderBy(h => Vector3.DistanceSquared(h.Creature!.Position, predator.Position))
                    .FirstOrDefault()?.Creature
                : habitat.Creature;
            // A dead or missing target leaves the predator without a forced combat target.
            if (target is not null && !target.IsDead)
                predator.AI?.SetCombatTarget(target);
        }

        // With an alpha wave the first actor becomes the alpha, and only the rest join the
        // habitat's predator list. As a result, the wave-clear and endless-refill checks in Tick
        // never count the alpha.
        if (alpha && predators.Count > 0)
        {
            alphas.Add(predators[0]);
            habitat.Predators.AddRange(predators.Skip(1));
        }
        else
        {
            habitat.Predators.AddRange(predators);
        }

        Write(LogLevel.Debug, "SFS09_Habitat: wave '{0}' -> {1} predator(s)", wave.Id, predators.Count);
        return predators;
    }

    /// <summary>
    /// Starts predator wave 1 or 2 for every habitat. A habitat whose creature is lost, or whose
    /// wave spawned nobody, is marked cleared at once, so Tick never enters that habitat's
    /// wave-clear stage.
    /// </summary>
    private void StartWave(int number)
    {
        for (int index = 0; index < 3; index++)
        {
            Habitat habitat = habitats[index];
            habitat.WaveCleared = habitat.CreatureLost;

            if (!habitat.CreatureLost
                && SpawnPredators(habitat, number is 1 ? habitat.Config.Wave1 : habitat.Config.Wave2).Count is 0)
            {
                habitat.WaveCleared = true;
            }
        }
    }

    /// <summary>
    /// Between waves, casts the restore spell and resets health to base on every surviving
    /// creature, then shows the heal message to connected participants. With the mainframe
    /// unpowered, none of this happens.
    /// </summary>
    private void HealCreatures()
    {
        if (!mainframePowered)
            return;

        foreach (Actor creature in habitats.Where(static h => !h.CreatureLost && h.Creature is not null)
            .Select(static h => h.Creature!))
        {
            if (quest.RestoreHealthSpell is not 0)
                worldState.PerkHandler.ApplyMagicEffectsFromSPEL(creature, quest.RestoreHealthSpell);

            ActorCoreSnapshotComponent? core = creature.GetComponent<ActorCoreSnapshotComponent>();
            if (core is not null && core.BaseHealth > 0)
                creature.SetHealth(core.BaseHealth, "SFS09 heal");
        }

        if (quest.HealMessage is not 0)
        {
            foreach (Actor actor in story!.ActiveParticipants.Select(t => t.OwnerActor).Where(a => a?.Session is not null))
                worldState.ShowHUDMessage(actor!.Session!, quest.HealMessage);
        }
    }

    /// <summary>
    /// Closes gathering for good: radkelp is cleared, piles and troughs are made inert, and living
    /// radstags are deleted.
    /// </summary>
    private void EndGathering()
    {
        foreach (QUESTSsfs09RadkelpScript radkelp in ScriptsOf<QUESTSsfs09RadkelpScript>())
            radkelp.Clear();

        foreach (uint pile in sludgePiles)
        {
            eventObjects[pile].CanActivate = false;
            Questssfs09SludgeAnimScript.Show(worldState, pile, "Unavailable");
        }

        foreach (Habitat habitat in habitats.Where(static h => h.Trough is not null))
            habitat.Trough!.CanActivate = false;

        foreach (Actor stag in radstags.Where(static s => !s.IsDead && !s.Deleted))
            stag.Delete();

        radstags.Clear();
    }

    /// <summary>
    /// Turns each habitat's final rank into a friendly creature by picking the FriendlyWaves entry
    /// at the rank clamped to 0 to 3. For example, rank 5 uses entry 3 and rank 0 uses entry 0.
    /// </summary>
    private void SummonCreatures()
    {
        EndGathering();

        IReadOnlyList<uint> creatureAliases = quest.FriendlyCreatureAliases;

        for (int index = 0; index < 3; index++)
        {
            Habitat habitat = habitats[index];
            QuestWave? wave = Wave(habitat.Config.FriendlyWaves[Math.Clamp(habitat.Rank, 0, 3)]);
            List<Actor> spawned = wave is null
                ? [] : EncounterWaveSpawner.Spawn(worldState, wave, habitat.SpawnPoint, location);

            // Only the first spawned actor is bound to the habitat.
            habitat.Creature = spawned.FirstOrDefault();

            // Binding is 1:1: any extra creature from the wave is removed.
            foreach (Actor extra in spawned.Skip(1))
                extra.Delete();

            // A habitat with no wave or no spawn is marked lost and counts as already defeated in
            // every later check.
            if (habitat.Creature is null)
            {
                Write(LogLevel.Debug, "SFS09_Habitat: habitat {0} rank {1} creature didn't spawn",
                    index, habitat.Rank);
                habitat.CreatureLost = true;
                continue;
            }

            spawnedActors.Add(habitat.Creature);

            // uint.MaxValue stands for "no alias" when the quest lists fewer creature aliases than
            // habitats, so no friendly script matches it.
            uint creatureAlias = index < creatureAliases.Count ? creatureAliases[index] : uint.MaxValue;

            foreach (Questssfs09FriendlyCreatureScript alias in
                     ScriptsOf<Questssfs09FriendlyCreatureScript>().Where(s => s.CreatureAlias == creatureAlias))
                alias.Prepare(habitat.Creature, mainframePowered);

            if (index < creatureAliases.Count)
                story!.FillAlias(creatureAliases[index], habitat.Creature.EntityId);

            // wave is non-null here, because a null wave gives an empty spawn list and takes the
            // continue above.
            Write(LogLevel.Debug, "SFS09_Habitat: habitat {0} summoned {1:X8} ({2}) at rank {3}",
                index, habitat.Creature.EntityId, wave!.Id, habitat.Rank);
        }

        // If no habitat produced a creature, stage 9992 ends the event.
        if (habitats.All(static h => h.CreatureLost))
            Enter(9992);
    }

    /// <summary>
    /// Returns milliseconds left on the relevant timer: the phase deadline for timed phases,
    /// otherwise the overall quest deadline. For example, phaseEndsAt 360 at runtime 100 gives
    /// 260000. The result is clamped at 0 once the deadline has passed.
    /// </summary>
    private uint RemainingMs()
    {
        float seconds = phase is Phase.Waiting or Phase.Gathering or Phase.LastCall
            or Phase.Meeting or Phase.Rest1 or Phase.Rest2 ? phaseEndsAt : questEndsAt;

        return (uint)Math.Max(0, (seconds - runtime) * 1000);
    }

    // Stages are remembered here and replayed on synchronization, which is also
    // where this quest's serverside consequences run.
    private void Enter(ushort stage)
    {
        // Stage 0, a stage already entered and anything after finishing are ignored, so each stage
        // is recorded at most once.
        if (stage is 0 || history.Contains(stage) || finishing)
            return;

        history.Add(stage);

        // These four stages end the event, and Synchronize finishes it right after replaying them.
        // Only 9000 counts as success in FinishEvent.
        if (stage is 9000 or 9990 or 9991 or 9992)
            phase = Phase.Done;

        Synchronize();
    }

    /// <summary>
    /// Index of the next history entry not yet sent to the story. Each stage is therefore pushed
    /// exactly once, in order.
    /// </summary>
    private int synchronizedHistory;

    /// <summary>
    /// Pushes every not-yet-sent stage to the story in order. Rewards are paid just before stage
    /// 9000 is set. After that it refreshes the HUDs and finishes the event if the phase is Done.
    /// </summary>
    private void Synchronize()
    {
        if (finishing || story is null)
            return;

        while (synchronizedHistory < history.Count)
        {
            ushort stage = history[synchronizedHistory++];

            if (stage is 9000)
                PayRewards();

            story.SetStage(stage, RemainingMs(), true);
        }

        RefreshAll();

        if (phase is Phase.Done)
            FinishEvent();
    }

    /// <summary>
    /// Limits presentation refreshes to one per runtime second. Both Tick and Synchronize call
    /// this, so most calls within the same second do nothing.
    /// </summary>
    private void RefreshAll()
    {
        if (runtime - lastRefresh < 1f && lastRefresh >= 0f)
            return;

        lastRefresh = runtime;

        foreach (StoryTeller teller in story!.ActiveParticipants)
            RefreshPresentation(teller);
    }

    /// <summary>
    /// Brings a newly joined teller up to date. Every recorded stage is marked, then objective
    /// states are copied from another participant when one exists.
    /// </summary>
    private void CatchUp(StoryTeller teller, StoryTeller? source)
    {
        foreach (ushort stage in history)
            teller.MarkVirtualStage(stage);

        // When no other participant exists, stage fragments are replayed, and only if the teller
        // has no non-dormant objective, so a teller that already shows progress isn't replayed
        // over.
        if (source is null)
        {
            if (!getQuest.Objectives.Any(o => teller.ObjectiveState((short)o.Index) is not QuestObjectiveState.Dormant))
                foreach (ushort stage in history.ToList())
                    teller.ReplayStageFragment(stage);

            return;
        }

        List<(short, QuestObjectiveState, QuestObjectiveInstanceEvent)> objectives = [];

        foreach (QuestObjective objective in getQuest.Objectives)
        {
            short id = (short)objective.Index;
            QuestObjectiveState state = source.ObjectiveState(id);

            // Completed objectives are sent as display-only, and all other active ones as enabled.
            if (state is not QuestObjectiveState.Dormant)
                objectives.Add((id, state, state.HasFlag(QuestObjectiveState.Completed)
                    ? QuestObjectiveInstanceEvent.SetDisplay : QuestObjectiveInstanceEvent.Enable));
        }

        if (objectives.Count > 0)
            teller.SetObjectives(objectives, 0, false, 0, 255, false);
    }

    /// <summary>
    /// Rebuilds one teller's text variables, objective target markers, creature health bars and HUD
    /// timer from the current habitat state.
    /// </summary>
    private void RefreshPresentation(StoryTeller teller)
    {
        Dictionary<string, float> variables = new()
        {
            [quest.TextVarMaxTier] = quest.MaxTier,
            ["NumAlive"] = habitats.Count(static h => h.Creature is not null && !h.CreatureLost)
        };
        string[] remainingStages = ["VenisonNextRank", "RadkelpNextRank", "GarbageNextRank"];

        for (int index = 0; index < 3; index++)
        {
            Habitat habitat = habitats[index];

            if (habitat.Config.TextVarCount is not null)
                variables[habitat.Config.TextVarCount] = habitat.Count;

            if (habitat.Config.TextVarTier is not null)
                variables[habitat.Config.TextVarTier] = habitat.Rank;

            // Items still needed for the next rank, never negative. For example, a threshold of 20
            // for the next rank with 14 fed gives 6, and a habitat already past it gives 0.
            variables[remainingStages[index]] = Math.Max(
                0, quest.CountForRank(habitat.Rank + 1) - habitat.Count);
        }

        // Only variables named in the quest's text-variable list are sent, each under its position
        // in that list as its id.
        List<string> names = getQuest.QTVR_Variables!;
        teller.SetTextVariables(variables.Where(pair => names.Contains(pair.Key))
            .Select(pair => new TextVarVal { Id = (uint)names.IndexOf(pair.Key), Value = pair.Value })
            .ToList());

        for (int index = 0; index < 3; index++)
        {
            Habitat habitat = habitats[index];

            // Trough markers are only set while feeding is open.
            if (habitat.Trough is not null && FeedingOpen)
            {
                teller.SetObjectiveTargetReferences(CountObjective[index], [habitat.Trough.EntityId]);
                teller.SetObjectiveTargetReferences(NextRankObjective[index], [habitat.Trough.EntityId]);
            }

            if (habitat.Creature is not null && !habitat.CreatureLost)
            {
                teller.SetObjectiveTargetReferences(CreatureObjective[index], [habitat.Creature.EntityId]);

                // The bar value scales (BaseHealth + Health[2]) / BaseHealth to 0–255. For
                // example, 200 and -50 give 150/200 × 255 = 191.25, which rounds to 191.
                if (teller.ObjectiveState(CreatureObjective[index]) is QuestObjectiveState.Displayed
                    && habitat.Creature.GetComponent<ActorCoreSnapshotComponent>() is { BaseHealth: > 0 } core)
                {
                    teller.SetObjectiveBatch([1], [CreatureObjective[index]], [1],
                        0, false, 0, (byte)Math.Clamp(MathF.Round(
                            (core.BaseHealth + core.Health[2]) / core.BaseHealth * 255f), 0, 255), false);
                }
            }
        }

        // Objective 60 points at every living alpha.
        if (alphas.Count > 0)
            teller.SetObjectiveTargetReferences(60, alphas.Select(static a => a.EntityId));

        teller.RefreshHud(story!.CurrentStage, RemainingMs());
    }

    /// <summary>
    /// Grants the stage-9000 reward to each current participant once. rewardsPaid guards against a
    /// second payout.
    /// </summary>
    private void PayRewards()
    {
        if (rewardsPaid)
            return;

        rewardsPaid = true;

        foreach (StoryTeller teller in story!.ActiveParticipants)
        {
            (List<RewardItem> items, List<CurrencyItem> currency, uint xp) = GrantAuthoredReward(teller.OwnerActor, 9000);
            story.SendRewards(teller.OwnerActor, items, currency, xp);
        }
    }

    /// <summary>
    /// Completes the story when stage 9000 was reached and fails it otherwise, but only if anyone
    /// is still participating. It then retires the event. finishing makes a second call a no-op.
    /// </summary>
    private void FinishEvent()
    {
        if (finishing)
            return;

        finishing = true;
        if (story!.ActiveParticipants.Any())
        {
            if (history.Contains(9000))
                story.CompleteQuest();
            else
                story.FailQuest();
        }

        RetireEvent();
    }

    /// <summary>
    /// Tears everything down: stops death events, disposes scripts, deletes living spawns, resets
    /// the scene animations, strips the player faction and removes the story.
    /// </summary>
    public override void Dispose()
    {
        IsRunning = false;
        finishing = true;

        if (subscribed)
        {
            worldState.EventService.UnsubscribeActorDeath(OnActorDeath);
            subscribed = false;
        }

        // The scripts are disposed before the actors they may reference are deleted.
        foreach (ScriptBase script in aliasScripts.Values.SelectMany(static list => list))
            script.Dispose();

        foreach (Actor actor in spawnedActors.Where(static a => !a.Deleted && !a.IsDead))
            actor.Delete();

        foreach (uint pile in sludgePiles)
            Questssfs09SludgeAnimScript.Show(worldState, pile, "Unavailable");

        // The null-conditional covers habitats that were never created because initialization
        // failed part way.
        foreach (Habitat habitat in habitats.Where(static h => h?.Trough is not null))
        {
            habitat.Trough!.CanActivate = false;
            Questssfs09TroughAnimationScript.ShowRank(worldState, habitat.Trough.EntityId, 0);
        }

        Questssfs09MainframeAnimScript.Show(worldState, mainframe, false);

        foreach (Actor player in players.Select(id => worldState.ActorManager.GetActor(id)).Where(static a => a is not null))
            player!.Factions?.RemoveAll(f => f.FormID == PlayerFaction);

        playersExitingEvent.Clear();
        players.Clear();
        joinedPlayers.Clear();
        aliasScripts.Clear();
        spawnedActors.Clear();
        worldState.StoryTellers.RemovePublicEvent(questIndex);
        base.Dispose();
    }

    #region boss phases, failure and host callbacks

    /// <summary>
    /// Handles deaths in three ways: killing the last alpha in the alpha phase enters 9000, losing
    /// a habitat's creature enters its dead stage (and 9992 once all are lost), and any other
    /// victim is dropped from the predator and radstag lists.
    /// </summary>
    private void OnActorDeath(Actor? victim, Actor? killer)
    {
        if (!IsRunning || finishing || victim is null)
            return;

        // Remove runs first, so any alpha death is dropped from the list even outside the alpha
        // phase.
        if (alphas.Remove(victim) && alphas.Count is 0 && phase is Phase.Alpha)
        {
            Enter(9000);
            return;
        }

        for (int index = 0; index < 3; index++)
        {
            Habitat habitat = habitats[index];

            if (habitat.Creature == victim && !habitat.CreatureLost)
            {
                habitat.CreatureLost = true;

                // Predators of a fallen creature turn on its killer, or on the nearest living
                // participant when the killer is unknown.
                foreach (Actor predator in habitat.Predators)
                    predator.AI?.SetCombatTarget(killer ?? NearestPlayer(predator));

                Enter(habitat.Config.CreatureDeadStage);

                if (habitats.All(static h => h.CreatureLost))
                    Enter(9992);

                return;
            }

            habitat.Predators.Remove(victim);
        }

        if (victim.ReferenceFormID is not 0)
            radstags.Remove(victim);

        Synchronize();
    }

    /// <summary>
    /// Returns the living participant closest to the given actor, or null when there is none.
    /// </summary>
    private Actor? NearestPlayer(Actor from)
        => story?.ActiveParticipants.Select(t => t.OwnerActor).Where(static a => a is not null && !a.IsDead)
            .OrderBy(a => Vector3.DistanceSquared(a!.Position, from.Position)).FirstOrDefault();

    /// <summary>
    /// Picks one surviving habitat at random to host the alpha and enters its boss stage. It then
    /// spawns the boss wave there and an endless wave at every survivor.
    /// </summary>
    private void StartAlpha()
    {
        List<int> alive = Enumerable.Range(0, 3).Where(i => !habitats[i].CreatureLost).ToList();

        // If all creatures were already lost by the time the second rest ends, the event ends with
        // 9992 instead of an alpha fight.
        if (alive.Count is 0)
        {
            Enter(9992);
            return;
        }

        alphaHabitat = alive[MersenneRandom.Random(0, alive.Count)];
        Enter(habitats[alphaHabitat].Config.BossStage);

        if (SpawnPredators(habitats[alphaHabitat], habitats[alphaHabitat].Config.WaveBoss, true).Count is 0
            || alphas.Count is 0)
        {
            // A fight that can't happen must not be stood up as a success.
            Write(LogLevel.Debug, "SFS09_Habitat: the alpha didn't spawn — the event can't be finished");
            Enter(9991);
            return;
        }

        // The endless swarm steps in for whichever habitats are still alive.
        foreach (int index in alive)
            SpawnPredators(habitats[index], habitats[index].Config.WaveEndless);
    }

    #endregion boss phases, failure and host callbacks

    #region per-frame simulation

    /// <summary>
    /// Advances runtime and runs the current phase's checks, then refreshes presentation. The
    /// overall quest deadline applies in every phase except Waiting, where only the startup timer
    /// counts.
    /// </summary>
    public override void Tick(float deltaTime)
    {
        if (!IsRunning || finishing)
            return;

        base.Tick(deltaTime);
        runtime += deltaTime;

        if (phase is not Phase.Waiting && runtime >= questEndsAt)
        {
            Enter(9991);
            return;
        }

        switch (phase)
        {
            case Phase.Waiting:
                // An event nobody started within the startup window ends with stage 9990.
                if (runtime >= phaseEndsAt)
                    Enter(9990);

                break;

            case Phase.Gathering or Phase.LastCall:
                if (runtime >= nextRadstagAt)
                {
                    // Dead or deleted stags are pruned first, so the herd count compares living
                    // stags only.
                    radstags.RemoveAll(static s => s is null || s.IsDead || s.Deleted);

                    if (radstags.Count < radstagCount)
                        SpawnRadstags();
                    else
                        nextRadstagAt = runtime + quest.RespawnRate;
                }

                RefillRadkelp();

                // Re-enables piles whose cooldown has run out, so a pile gathered at runtime 100
                // with a 60-second cooldown becomes available on the first tick at or after 160.
                foreach (uint pile in sludgePiles.Where(p =>
                    !eventObjects[p].CanActivate && sludgeReadyAt.GetValueOrDefault(p) <= runtime))
                {
                    eventObjects[pile].CanActivate = true;
                    Questssfs09SludgeAnimScript.Show(worldState, pile, "available");
                }

                if (runtime >= phaseEndsAt)
                {
                    // The first expiry opens a last-call window and enters stage 190. The next
                    // expiry ends gathering, summons the creatures and starts the meeting timer.
                    if (phase is Phase.Gathering)
                    {
                        phase = Phase.LastCall;
                        phaseEndsAt = runtime + lastCallSeconds;

                        Enter(190);

                        break;
                    }

                    phase = Phase.Meeting;
                    phaseEndsAt = runtime + meetSeconds;
                    SummonCreatures();
                    Enter(quest.Stage_Phase1End);
                }

                break;

            case Phase.Meeting:
                // When the meeting ends, stage 300 is entered and wave 1 starts.
                if (runtime >= phaseEndsAt)
                {
                    phase = Phase.Wave1;
                    Enter(300);
                    StartWave(1);
                }

                break;

            case Phase.Wave1 or Phase.Wave2:
                bool first = phase is Phase.Wave1;

                for (int index = 0; index < 3; index++)
                {
                    Habitat habitat = habitats[index];
                    // A habitat is cleared when its predator list empties. A lost habitat still
                    // gets marked cleared but enters no stage.
                    habitat.Predators.RemoveAll(static p => p is null || p.IsDead || p.Deleted);

                    if (!habitat.WaveCleared && habitat.Predators.Count is 0)
                    {
                        habitat.WaveCleared = true;

                        if (!habitat.CreatureLost)
                            Enter(first ? Wave1Stage[index] : Wave2Stage[index]);
                    }
                }

                // The wave only ends once every habitat is cleared. The rest that follows heals
                // the survivors and enters 350 or 450.
                if (habitats.All(static h => h.WaveCleared))
                {
                    phase = first ? Phase.Rest1 : Phase.Rest2;
                    phaseEndsAt = runtime + restSeconds;
                    HealCreatures();
                    Enter(first ? (ushort)350 : (ushort)450);
                }

                break;

            // After the first rest, stage 400 is entered and wave 2 starts.
            case Phase.Rest1:
                if (runtime >= phaseEndsAt)
                {
                    phase = Phase.Wave2;
                    Enter(400);
                    StartWave(2);
                }

                break;

            // After the second rest, stage 500 is entered and the alpha fight starts.
            case Phase.Rest2:
                if (runtime >= phaseEndsAt)
                {
                    phase = Phase.Alpha;
                    Enter(500);
                    StartAlpha();
                }

                break;

            case Phase.Alpha:
                // Every restSeconds, each surviving habitat whose predators are all gone receives
                // a fresh endless wave. This continues until the alpha dies or the quest timer
                // runs out.
                if (runtime >= nextEndlessCheck)
                {
                    nextEndlessCheck = runtime + restSeconds;

                    for (int index = 0; index < 3; index++)
                    {
                        Habitat habitat = habitats[index];
                        habitat.Predators.RemoveAll(static p => p is null || p.IsDead || p.Deleted);

                        if (!habitat.CreatureLost && habitat.Predators.Count is 0)
                            SpawnPredators(habitat, habitat.Config.WaveEndless);
                    }
                }

                break;
        }

        RefreshAll();
    }

    #endregion per-frame simulation

    /// <summary>
    /// Mutable per-habitat state shared by feeding, summoning, the waves and the death handler.
    /// Count and Rank come from feeding, Creature and CreatureLost from summoning, and WaveCleared
    /// and Predators from the combat phases.
    /// </summary>
    private sealed class Habitat
    {
        public questssfs09habitatquestscript.HabitatConfig Config;
        public TesObject? Trough;
        public Vector3 SpawnPoint;
        public int Count;
        public int Rank;
        public Actor? Creature;
        /// <summary>
        /// Once set it is never cleared. Every later phase treats the habitat as out of the fight.
        /// </summary>
        public bool CreatureLost;
        public bool WaveCleared;
        public readonly List<Actor> Predators = [];
    }

    /// <summary>
    /// Phases in the order Tick moves through them. Done is set only by Enter, on an end stage.
    /// </summary>
    private enum Phase
    {
        Waiting = 0,
        Gathering = 1,
        LastCall = 2,
        Meeting = 3,
        Wave1 = 4,
        Rest1 = 5,
        Wave2 = 6,
        Rest2 = 7,
        Alpha = 8,
        Done = 9
    }
}
