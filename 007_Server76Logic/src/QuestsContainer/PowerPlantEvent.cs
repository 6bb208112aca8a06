/*
 * Runs a server-side public event in which players repair three groups of support objects and then
 * restart a power plant from a control-room terminal. Init chooses a location, resolves that
 * location's marker refs through the quest's alias ref types, starts the public event and its
 * story teller, and sets every support object to the broken script state. Activations feed
 * RepairSupportObject, which drives each subsystem's meter and completion; once all three are
 * complete, restartAvailable lets TryRestart finish the event. The alias lookups and
 * activeLocation must be set before any marker lookup, and most HUD calls silently do nothing
 * while story is null. Late joiners get the current objectives, meters and the initial broadcast
 * replayed to them alone.
 */
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Server-driven Power Plant restart event.
/// The instance owns a controlled component graph built from the location's marker refs.
/// Damaged support objects repair progressively; the control-room terminal becomes usable
/// only after all three subsystems are repaired.
/// </summary>
public class PowerPlantEvent : EventQuestBase
{
    /// <summary>
    /// 18,000,000 ms is 300 minutes; passed as the event duration to StartPublicEvent and
    /// RefreshHud.
    /// </summary>
    private const uint EventDurationMs = 18000000;
    /// <summary>
    /// A subsystem completes at ceil(total * 0.8) repairs, for example 5 supports need 4 and 3
    /// supports need 3.
    /// </summary>
    private const double RepairCompleteFraction = 0.8;
    /// <summary>
    /// Played immediately before each broadcast INFO; the outro id below is played immediately
    /// after it.
    /// </summary>
    private const uint EbsIntroJingle = 3945338;
    private const uint EbsOutroJingle = 3945339;
    /// <summary>
    /// Condition function id that ResolveEbsInfo looks for, paired with activeLocation as the
    /// condition's second parameter.
    /// </summary>
    private const int LocationAliasIsLocationFunc = 605;
    /// <summary>
    /// The order fixes the order of setup, logging, join replay and the all-done check; each name
    /// also builds an alias name ("ReactorIntact") and a broadcast moment ("ReactorRepaired").
    /// </summary>
    private static readonly string[] Subsystems = { "Reactor", "Generator", "Cooling" };
    /// <summary>
    /// Static, so the rotation is shared by every instance; -1 makes the first ChooseLocation call
    /// pick index 0.
    /// </summary>
    private static int locationRotation = -1;

    /// <summary>
    /// Zero means no forced location; Init only consults it when the trigger ref maps to no plant
    /// location.
    /// </summary>
    private readonly uint forcedLocation;
    /// <summary>
    /// Filled from all three alias kinds; a later alias with the same name overwrites an earlier
    /// one.
    /// </summary>
    private readonly Dictionary<string, uint> aliasIdByName = new();
    /// <summary>
    /// Only reference aliases with a nonzero location ref type land here, so Marker and Markers
    /// resolve only those names.
    /// </summary>
    private readonly Dictionary<string, uint> aliasRefTypeByName = new();
    /// <summary>
    /// Moment name to dialogue topic form, filled by BuildEbsTopics; a missing moment silently
    /// plays nothing.
    /// </summary>
    private readonly Dictionary<string, uint> ebsTopics = new();
    /// <summary>
    /// Every subsystem gets an entry in Init, possibly an empty list, so later indexing by
    /// subsystem name does not throw.
    /// </summary>
    private readonly Dictionary<string, List<uint>> subsystemSupportRefs = new();
    /// <summary>
    /// A set, so activating the same support twice counts once toward the threshold.
    /// </summary>
    private readonly Dictionary<string, HashSet<uint>> subsystemRepaired = new();
    /// <summary>
    /// Set only by CompleteSubsystem and never cleared, which makes completion a one-time
    /// transition.
    /// </summary>
    private readonly Dictionary<string, bool> subsystemDone = new();

    /// <summary>
    /// Chosen once in Init and used by every marker lookup, the alias fill and the INFO location
    /// match.
    /// </summary>
    private uint activeLocation;
    private PowerPlantMaster.PlantData plant;
    private StoryTellerPublicEvent story;
    /// <summary>
    /// Becomes true only after all three subsystems complete; gates TryRestart and the join-time
    /// replay of objective 40.
    /// </summary>
    private bool restartAvailable;
    private bool restarted;

    /// <summary>
    /// Each of these stays 0 when its alias or marker does not resolve; Fill and HandleActivation
    /// treat 0 as absent.
    /// </summary>
    private uint controlRoomTerminal;
    private uint eventInteriorRoot;
    private uint reservationMarker;
    private uint mapMarkerRef;
    private uint reactorQT;
    private uint generatorQT;
    private uint coolingQTs;

    // Script object states applied to damaged and repaired support objects.
    private static uint pipeBrokenState = 4u;
    /// <summary>
    /// pipeBrokenState is static and ForceSetAllPipeState overwrites it, so the change also affects
    /// events started later.
    /// </summary>
    private static uint pipeFixedState = 1u;

    /// <summary>
    /// Leaves forcedLocation at 0, so the location comes from the trigger ref or the rotation.
    /// </summary>
    public PowerPlantEvent()
    {
    }

    /// <summary>
    /// A nonzero value is used only when TriggerRefId does not match any plant's QPRoot marker.
    /// </summary>
    public PowerPlantEvent(uint forcedLocation)
        => this.forcedLocation = forcedLocation;

    /// <summary>
    /// For "Cooling" this yields "CoolingIntact", whose ref type lists that subsystem's support
    /// objects.
    /// </summary>
    private static string IntactAlias(string subsystem) => subsystem + "Intact";

    public override void Init()
    {
        questIndex = FormIDRemapper.FormIndexLists.Quests.PowerPlant_DontUse;
        questFormID = 0x3E4E89;
        base.Init();
        // Must run before LocationForTriggerRef and every Marker call, because those read
        // aliasRefTypeByName and return 0 or empty without it.
        BuildAliasLookups();
        BuildEbsTopics();

        // Precedence is the location whose QPRoot marker equals the trigger ref, then the forced
        // location, then the next location in the shared rotation.
        activeLocation = LocationForTriggerRef(TriggerRefId);
        if (activeLocation == 0)
        {
            activeLocation = forcedLocation != 0 ? forcedLocation : ChooseLocation();
        }

        bool hasPlantData = PowerPlantMaster.TryGetPlantData(activeLocation, out plant);

        // Root precedence is the EventRoot alias, then QPRoot, then the plant data's exterior
        // root.
        qpRoot = Marker("EventRoot");
        if (qpRoot == 0)
        {
            qpRoot = Marker("QPRoot");
        }
        if (qpRoot == 0 && hasPlantData)
        {
            qpRoot = plant.EventRootExterior;
        }

        controlRoomTerminal = Marker("ControlRoomTerminal");
        // Unlike the root, the interior prefers plant data and only falls back to the alias
        // marker.
        eventInteriorRoot = hasPlantData && plant.EventRootInterior != 0 ? plant.EventRootInterior : Marker("EventInteriorRoot");
        reservationMarker = Marker("PowerPlantEventReservationMarker");
        mapMarkerRef = Marker("PowerPlantMapMarkerRef");
        reactorQT = Marker("ReactorQT");
        generatorQT = Marker("GeneratorQT");
        coolingQTs = Marker("CoolingQTs");

        // Builds each subsystem's support list from its Intact alias and resets its progress, so
        // an empty list is logged as zero supports rather than skipped.
        foreach (string s in Subsystems)
        {
            subsystemSupportRefs[s] = Markers(IntactAlias(s));
            subsystemRepaired[s] = new HashSet<uint>();
            subsystemDone[s] = false;
            Logging.Write(LogLevel.Information,
                "PowerPlantEvent: {0} subsystem has {1} support object(s).", s, subsystemSupportRefs[s].Count);
        }

        EntryRadius = 10000.0f;   // generous QP window
        ExitRadius = 12000.0f;
        ApplyDefaultEventQuestRadii();

        // Objective 20 tracks the whole repair phase, and 21 to 23 are the per-subsystem repair
        // objectives that ObjectivesFor maps to.
        currentObjective.Add(20);
        currentObjective.Add(21);
        currentObjective.Add(22);
        currentObjective.Add(23);
        currentStage.Add(startStage);

        // With no root the method returns before the event is registered, so IsRunning stays false
        // and story stays null.
        TesObject questRoot = SpawnQuestRootMarker();
        if (questRoot == null)
        {
            Logging.Write(LogLevel.Information,
                "PowerPlantEvent: unable to start; no root marker resolved for location 0x{0:X8}.", activeLocation);
            return;
        }

        worldState.EventQuestManager.PublicEvent(
            questFormID,
            questIndex,
            questRoot.EntityId,
            true,
            startStage,
            new(){ startStage },
            false,
            false,
            new(),
            18000,
            true);
        // The instance id is read back from the manager after PublicEvent registers the quest, and
        // story is then started with that id.
        instanceid = worldState.EventQuestManager[questIndex].QuestInstanceId;
        worldState.QuestManager.ActiveEventQuests.TryAdd(questIndex, this);
        story = worldState.StoryTellers.StartPublicEvent(questIndex, questFormID, instanceid, startStage, EventDurationMs);
        // Must follow StartPublicEvent because Fill calls story.FillAlias without a null check.
        FillLocationAliases();
        // Runs after the marker lists are built; every support starts broken and activatable even
        // if it was left repaired earlier.
        DamageAllSupportObjects();

        foreach (AccountSession peer in worldState.ActorManager.GetPeers())
        {
            story.Join(peer);
        }

        // The overall objective shows a full meter (255) while the three repair meters start at 0.
        DisplayObjective(20, 255);
        DisplayObjective(21, 0);
        DisplayObjective(22, 0);
        DisplayObjective(23, 0);
        IsRunning = true;
        Logging.Write(LogLevel.Information,
            "PowerPlantEvent started at location 0x{0:X8} with root 0x{1:X8}, instance 0x{2:X8}.",
            activeLocation, qpRoot, instanceid);
    }

    /// <summary>
    /// Fills the location aliases on the attached story teller with the
    /// runtime-resolved plant data.
    /// </summary>
    private void FillLocationAliases()
    {
        // Each entry is skipped by Fill when its alias id or resolved value is 0.
        Fill("PowerPlantLocation", activeLocation);
        Fill("PowerPlantShortNameLocation", plant.ShortNameLocation);
        Fill("PowerPlantTitleNameLocation", plant.TitleNameLocation);
        Fill("PowerPlantEventReservationMarker", reservationMarker);
        Fill("PowerPlantMapMarkerRef", mapMarkerRef);
        Fill("EventInteriorRoot", eventInteriorRoot);
        Fill("ReactorQT", reactorQT);
        Fill("GeneratorQT", generatorQT);
        Fill("CoolingQTs", coolingQTs);
    }

    /// <summary>
    /// A missing alias or an unresolved (zero) value is ignored rather than filling the alias with
    /// 0.
    /// </summary>
    private void Fill(string aliasName, uint entityOrForm)
    {
        uint aliasId = AliasId(aliasName);
        if (aliasId != 0 && entityOrForm != 0)
        {
            story.FillAlias(aliasId, entityOrForm, entityOrForm);
        }
    }

    /// <summary>
    /// Reads the quest record's three alias lists; with no quest record every lookup later returns
    /// 0 or an empty list.
    /// </summary>
    private void BuildAliasLookups()
    {
        if (getQuest == null)
        {
            return;
        }

        if (getQuest.RefAliases != null)
        {
            foreach (ESM.Signatures.RefAlias alias in getQuest.RefAliases)
            {
                if (string.IsNullOrEmpty(alias.Name))
                {
                    continue;
                }

                aliasIdByName[alias.Name] = alias.Id;
                if (alias.AliasLocationRefType is uint refType && refType != 0)
                {
                    aliasRefTypeByName[alias.Name] = refType;
                }
            }
        }

        if (getQuest.LocAliases != null)
        {
            foreach (ESM.Signatures.LocationAlias alias in getQuest.LocAliases)
            {
                if (!string.IsNullOrEmpty(alias.Name))
                {
                    aliasIdByName[alias.Name] = alias.Id;
                }
            }
        }

        if (getQuest.RefCollectionAliases != null)
        {
            foreach (ESM.Signatures.RefCollectionAlias alias in getQuest.RefCollectionAliases)
            {
                if (!string.IsNullOrEmpty(alias.Name))
                {
                    aliasIdByName[alias.Name] = alias.Id;
                }
            }
        }
    }

    /// <summary>
    /// Returns 0 for unknown names, which callers treat as "do not fill".
    /// </summary>
    private uint AliasId(string aliasName)
    {
        return aliasIdByName.TryGetValue(aliasName, out uint id) ? id : 0;
    }

    /// <summary>
    /// Resolves the first marker of the alias's ref type at activeLocation; names without a ref
    /// type give 0.
    /// </summary>
    private uint Marker(string aliasName)
    {
        return aliasRefTypeByName.TryGetValue(aliasName, out uint refType)
            ? PowerPlantMaster.ResolveLocationMarker(worldState, activeLocation, refType)
            : 0;
    }

    /// <summary>
    /// Same as Marker but returns every matching ref; names without a ref type give a fresh empty
    /// list.
    /// </summary>
    private List<uint> Markers(string aliasName)
    {
        return aliasRefTypeByName.TryGetValue(aliasName, out uint refType)
            ? PowerPlantMaster.ResolveLocationMarkers(worldState, activeLocation, refType)
            : new List<uint>();
    }

    /// <summary>
    /// Scans plant locations in order and returns the first whose QPRoot marker is the trigger ref;
    /// a zero trigger or a QPRoot alias without a ref type gives 0.
    /// </summary>
    private uint LocationForTriggerRef(uint triggerRefId)
    {
        if (triggerRefId == 0 || !aliasRefTypeByName.TryGetValue("QPRoot", out uint qpRefType))
        {
            return 0;
        }

        foreach (uint location in PowerPlantMaster.PlantLocations)
        {
            if (PowerPlantMaster.ResolveLocationMarker(worldState, location, qpRefType) == triggerRefId)
            {
                return location;
            }
        }
        return 0;
    }

    /// <summary>
    /// Advances the shared index modulo the list size, for example with 3 locations successive
    /// calls return indices 0, 1, 2, 0.
    /// </summary>
    private static uint ChooseLocation()
    {
        IReadOnlyList<uint> locations = PowerPlantMaster.PlantLocations;
        locationRotation = (locationRotation + 1) % locations.Count;
        return locations[locationRotation];
    }

    /// <summary>
    /// Objective 0, which ObjectivesFor returns for unknown names, is ignored; story?. makes this a
    /// no-op before the story exists.
    /// </summary>
    private void DisplayObjective(short objective, byte progressMeter = 255)
    {
        if (objective == 0)
        {
            return;
        }

        story?.ObjectiveBatch(new() { 4, 1 }, new() { objective, objective }, new() { 1, 1 }, 0, false, 0, progressMeter);
    }

    /// <summary>
    /// Unknown names map to (0, 0), which the display methods skip.
    /// </summary>
    private static (short Repair, short Complete) ObjectivesFor(string subsystem) => subsystem switch
    {
        "Reactor" => (21, 31),
        "Generator" => (22, 32),
        "Cooling" => (23, 33),
        _ => (0, 0),
    };

    /// <summary>
    /// Same batch as DisplayObjective but sent to one joining player's storyteller instead of the
    /// whole event.
    /// </summary>
    private void DisplayObjectiveTo(StoryTeller.StoryTeller storyteller, short objective, byte progressMeter = 255)
    {
        if (objective == 0)
        {
            return;
        }

        storyteller.SetObjectiveBatch(new() { 4, 1 }, new() { objective, objective }, new() { 1, 1 }, 0, false, 0, progressMeter);
    }

    /// <summary>
    /// Updates the per-subsystem progress meter on objectives 21/22/23. The meter
    /// fills once RepairCompleteFraction of the support objects are repaired, and a
    /// subsystem with a single support fills the bar at its first repair.
    /// </summary>
    private void UpdateSubsystemMeter(string subsystem)
    {
        // A subsystem with no supports never gets a meter update here.
        int total = subsystemSupportRefs[subsystem].Count;
        if (total <= 0)
        {
            return;
        }
        // Example: 5 supports need 4, and 2 done gives round(255 * 2 / 4) = round(127.5) = 128;
        // Math.Min caps it at 255 if done exceeds needed.
        int needed = Math.Max(1, (int)Math.Ceiling(total * RepairCompleteFraction));
        int done = subsystemRepaired[subsystem].Count;
        byte meter = (byte)Math.Min(255, (int)Math.Round(255.0 * done / needed));

        var (repairObjective, _) = ObjectivesFor(subsystem);
        story?.ObjectiveBatch(new() { 3 }, new() { repairObjective }, new() { 1 }, 0, false, 0, meter);
    }

    /// <summary>Per-actor version of UpdateSubsystemMeter for join-time replay.</summary>
    private byte SubsystemMeter(string subsystem)
    {
        int total = subsystemSupportRefs[subsystem].Count;
        if (total <= 0)
        {
            // With no supports the meter can only be full or empty, depending on whether a force
            // call completed the subsystem.
            return subsystemDone[subsystem] ? (byte)255 : (byte)0;
        }
        int needed = Math.Max(1, (int)Math.Ceiling(total * RepairCompleteFraction));
        int done = subsystemRepaired[subsystem].Count;
        return (byte)Math.Min(255, (int)Math.Round(255.0 * done / needed));
    }

    public override void ActorJoinQuest(AccountSession session)
    {
        if (session?.ActiveActor == null)
        {
            return;
        }

        // Membership is read before the base call; an actor already in joinedPlayers still goes
        // through the base but gets no replay.
        bool alreadyJoined = joinedPlayers.Contains(session.ActiveActor.EntityId);
        base.ActorJoinQuest(session);
        if (alreadyJoined)
        {
            return;
        }

        // story is null if Init stopped early, so this reuses a running public event for the quest
        // or starts one with the manager's instance id, falling back to the stored id.
        story ??= worldState.StoryTellers.GetPublicEvent(questIndex)
                  ?? worldState.StoryTellers.StartPublicEvent(
                         questIndex,
                         questFormID,
                         worldState.EventQuestManager[questIndex]?.QuestInstanceId ?? instanceid,
                         startStage,
                         EventDurationMs);
        // A null storyteller means the join did not take, and nothing is replayed.
        StoryTeller.StoryTeller storyteller = story.Join(session);
        if (storyteller == null)
        {
            return;
        }

        storyteller.RefreshHud(startStage, EventDurationMs);
        DisplayObjectiveTo(storyteller, 20);
        // Per-subsystem state, so a player who joins mid-restoration shows
        // the right HUD: repair objective with its meter, complete objective
        // when the subsystem finished before they joined.
        foreach (string s in Subsystems)
        {
            var (repairObjective, completeObjective) = ObjectivesFor(s);
            if (subsystemDone[s])
            {
                DisplayObjectiveTo(storyteller, completeObjective);
            }
            else
            {
                // The meter is recomputed from the current repair counts, so a late joiner sees
                // the same fill as everyone else.
                DisplayObjectiveTo(storyteller, repairObjective, SubsystemMeter(s));
            }
        }
        if (restartAvailable)
        {
            // Objective 40 is replayed only once all subsystems are done, matching
            // AllSubsystemsRepaired.
            DisplayObjectiveTo(storyteller, 40);
        }

        // Expose the event's QP root to the joining player's HUD.
        Actor joinedActor = session.ActiveActor;
        joinedActor.UpdateComponent<Data.Snapshots.Components.PlayerPrivateCoreSnapshotComponent>(item =>
        {
            item.ClosestQPRootID = qpRoot;
            item.ClosestQPRootQuestID = questFormID;
            item.ClosestQPRootQuestInstanceID = instanceid;
            item.ClosestQPServerTimeMS = worldState.Timestamp;
            item.ClosestQPRootActivityRadius = (uint)EntryRadius;
            item.IsInClosestQPBounds = true;
            item.IsQPOutOfBounds = false;
        });

        // Play the initial-moment EBS INFO once, to the joining actor only.
        PlayEbsToPlayer("Initial", joinedActor.EntityId);
    }

    public override void ActorExitQuest(AccountSession session)
    {
        // The story leave runs before the base exit so the active actor is still reachable through
        // the session.
        story?.Leave(session?.ActiveActor);
        base.ActorExitQuest(session);
    }

    /// <summary>
    /// The terminal is checked first, then the support lists; any other object goes to the story
    /// and the base handler.
    /// </summary>
    public override void HandleActivation(TesObject tesObject, Actor interactingActor = null)
    {
        if (tesObject == null || !IsRunning)
        {
            return;
        }

        uint id = tesObject.EntityId;
        if (controlRoomTerminal != 0 && id == controlRoomTerminal)
        {
            // Before all subsystems are done this only sets stage 40, so the terminal remains
            // activatable.
            TryRestart();
            // Only consume the terminal after a successful restart. Re-clicking before
            // subsystems are repaired should still re-route to TryRestart.
            if (restarted)
            {
                tesObject.CanActivate = false;
            }
            return;
        }

        // The first subsystem whose list contains the id handles it, and the loop stops there.
        foreach (string subsystem in Subsystems)
        {
            if (subsystemSupportRefs[subsystem].Contains(id))
            {
                if (subsystemDone[subsystem])
                {
                    // Already-repaired subsystem: refresh the repaired state without
                    // re-running the repair path.
                    SetSupportObjectRepaired(id);
                }
                else
                {
                    RepairSupportObject(subsystem, id);
                }
                // Disabling the object after any handled activation keeps one support from being
                // counted again by player activation.
                tesObject.CanActivate = false;
                return;
            }
        }

        story?.NotifyActivated(id, interactingActor);
        base.HandleActivation(tesObject, interactingActor);
    }

    /// <summary>
    /// The guard means late activations after completion change nothing here; HandleActivation
    /// already routes those to SetSupportObjectRepaired.
    /// </summary>
    private void RepairSupportObject(string subsystem, uint objectId)
    {
        if (subsystemDone[subsystem])
        {
            return;
        }

        // HashSet.Add ignores repeats, so done counts distinct supports only.
        subsystemRepaired[subsystem].Add(objectId);
        SetSupportObjectRepaired(objectId);
        int total = subsystemSupportRefs[subsystem].Count;
        int done = subsystemRepaired[subsystem].Count;
        // For any total of 1 or more this equals the Max(1, …) used in the meters, for example 1
        // support needs ceil(0.8) = 1.
        int needed = total > 0 ? (int)Math.Ceiling(total * RepairCompleteFraction) : 0;
        UpdateSubsystemMeter(subsystem);
        Logging.Write(LogLevel.Information,
            "PowerPlantEvent: {0} repair {1}/{2} (need {3}).", subsystem, done, total, needed);

        // A subsystem with no supports can never complete through activations; only the force
        // methods complete it.
        if (total > 0 && done >= needed)
        {
            CompleteSubsystem(subsystem);
        }
    }

    /// <summary>
    /// Fires once per subsystem when its repairs reach the complete threshold.
    /// Completes the repair objective (21/22/23), shows the complete objective
    /// (31/32/33), sets stages 31 and 35, and stamps every support ref in the
    /// subsystem as repaired.
    /// </summary>
    private void CompleteSubsystem(string subsystem)
    {
        // The guard and the flag set immediately after it make completion happen once even if
        // several paths reach it.
        if (subsystemDone[subsystem])
        {
            return;
        }
        subsystemDone[subsystem] = true;

        var (repairObjective, completeObjective) = ObjectivesFor(subsystem);
        // Stages 31 and 35 are set again on every subsystem completion, not once per event.
        story?.SetStage(31, 0);
        story?.CompleteObjective(repairObjective);
        DisplayObjective(completeObjective);
        story?.SetStage(35, 0);

        // Stamps every support repaired, including ones that were never activated, since the
        // threshold is below 100 percent.
        foreach (uint oid in subsystemSupportRefs[subsystem])
        {
            SetSupportObjectRepaired(oid);
        }

        PlayEbsToAll($"{subsystem}Repaired");
        Logging.Write(LogLevel.Information,
            "PowerPlantEvent: {0} subsystem repaired (objective {1} complete).", subsystem, repairObjective);

        // Only the call that completes the last subsystem unlocks the restart.
        if (Subsystems.All(s => subsystemDone[s]))
        {
            AllSubsystemsRepaired();
        }
    }

    private void AllSubsystemsRepaired()
    {
        // The overall repair objective is closed and the restart objective 40 shown before the
        // flag is raised.
        story?.CompleteObjective(20);
        DisplayObjective(40);
        story?.SetStage(41, 0);
        restartAvailable = true;
        PlayEbsToAll("RestartReady");
        Logging.Write(LogLevel.Information, "PowerPlantEvent: all subsystems repaired; restart available.");
    }

    /// <summary>
    /// Debug-only entry point: drive one step of repair for an explicit
    /// subsystem without walking. Returns false if the subsystem is unknown
    /// or already done, true if this call advanced it.
    /// </summary>
    public bool ForceRepairOne(string subsystem)
    {
        if (!subsystemSupportRefs.ContainsKey(subsystem) || subsystemDone[subsystem])
        {
            return false;
        }

        // Find an unrepaired support object in the subsystem's list; if none left,
        // just trigger CompleteSubsystem.
        uint target = subsystemSupportRefs[subsystem].FirstOrDefault(o => !subsystemRepaired[subsystem].Contains(o));
        if (target == 0)
        {
            // Covers subsystems with no support objects, which RepairSupportObject could never
            // complete.
            CompleteSubsystem(subsystem);
            return true;
        }

        RepairSupportObject(subsystem, target);
        return true;
    }

    /// <summary>
    /// Debug-only fast-forward. Fires CompleteSubsystem for an incomplete
    /// subsystem without the walk-and-activate loop. No-op for an already-done
    /// subsystem.
    /// </summary>
    public bool ForceCompleteSubsystem(string subsystem)
    {
        // Unknown names and already-done subsystems return false without side effects.
        if (!subsystemDone.ContainsKey(subsystem) || subsystemDone[subsystem])
        {
            return false;
        }

        CompleteSubsystem(subsystem);
        return true;
    }

    /// <summary>
    /// Debug-only entry point: invoke the restart path without activating
    /// the control room terminal.
    /// </summary>
    public void ForceRestart() => TryRestart();

    /// <summary>
    /// Maps the topics in this quest's VMAD script property <c>PowerPlantEBSTopics</c>
    /// to event moments by their editor IDs.
    /// </summary>
    private void BuildEbsTopics()
    {
        // Looks up the PowerPlantEventQuestScript script and its PowerPlantEBSTopics property by
        // case-insensitive name; any missing step yields null and no topics are registered.
        List<ESM.SubSignatures.VMAD.VmadDataStruct> data = getQuest?.Virtualmachineadapter?.Scripts?
            .FirstOrDefault(s => string.Equals(s.Scriptname, "PowerPlantEventQuestScript", StringComparison.OrdinalIgnoreCase))?
            .Properties?.FirstOrDefault(p => string.Equals(p.Propertyname, "PowerPlantEBSTopics", StringComparison.OrdinalIgnoreCase))?
            .Data?.ObjectDataArray;
        if (data == null)
        {
            return;
        }

        foreach (ESM.SubSignatures.VMAD.VmadDataStruct d in data)
        {
            if (d.FormID == 0)
            {
                continue;
            }
            // A form without an editor id becomes an empty string, which matches no moment and is
            // skipped.
            string editorId = (worldState.ESM?.GetRawNode(d.FormID)?.EditorId ?? "").ToLowerInvariant();
            // Matching is a lowercase substring test tried in this order, so the first listed
            // moment found wins, and a later topic for the same moment replaces an earlier one.
            string moment = editorId.Contains("initial") ? "Initial"
                : editorId.Contains("reactorrepaired") ? "ReactorRepaired"
                : editorId.Contains("generatorrepaired") ? "GeneratorRepaired"
                : editorId.Contains("coolingrepaired") ? "CoolingRepaired"
                : editorId.Contains("restartready") ? "RestartReady"
                : editorId.Contains("restarted") ? "Restarted"
                : null;
            if (moment != null)
            {
                ebsTopics[moment] = d.FormID;
            }
        }
    }

    /// <summary>
    /// Resolve the first INFO formID under a topic whose location-alias condition
    /// matches this instance's location. Falls back to the first INFO under the topic.
    /// </summary>
    private uint ResolveEbsInfo(uint topicForm)
    {
        // Returns 0 when the topic has no dialogue data or no INFOs, and PlayEbsToPlayer then
        // plays nothing.
        List<uint> infoIds = worldState.DataService.GetDialogueData(topicForm)?.InfoId;
        if (infoIds == null || infoIds.Count == 0)
        {
            return 0;
        }

        foreach (uint infoId in infoIds)
        {
            ESM.Signatures.INFO dialog = worldState.DataService.Get<ESM.Signatures.INFO>(infoId);
            if (dialog?.Conditions != null
                && dialog.Conditions.Any(c => c.Function == LocationAliasIsLocationFunc && c.Paramtwo == activeLocation))
            {
                return infoId;
            }
        }

        return infoIds[0];
    }

    private void PlayEbsToAll(string moment)
    {
        // Iterates over a copy of the player list, so changes to it during playback do not disturb
        // the loop.
        foreach (uint entityId in players.ToArray())
        {
            PlayEbsToPlayer(moment, entityId);
        }
    }

    /// <summary>
    /// Plays the per-moment EBS INFO to a single player. Pulled out so ActorJoinQuest can
    /// replay for late joiners without firing again for everyone already in the event.
    /// </summary>
    private void PlayEbsToPlayer(string moment, uint entityId)
    {
        // Nothing plays for a moment without a registered topic, an unresolved INFO, or a peer
        // without an active actor.
        if (!ebsTopics.TryGetValue(moment, out uint topicForm))
        {
            return;
        }

        uint infoForm = ResolveEbsInfo(topicForm);
        if (infoForm == 0 || !worldState.ActorManager.TryGetPeer(entityId, out AccountSession peer) || peer?.ActiveActor == null)
        {
            return;
        }

        Actor player = peer.ActiveActor;
        // The three dialogs are queued in a fixed order: intro jingle, then the location-specific
        // INFO, then the outro jingle.
        worldState.DialogueManager.PlayDialog(EbsIntroJingle, entityId, player);
        worldState.DialogueManager.PlayDialog(infoForm, entityId, player);
        worldState.DialogueManager.PlayDialog(EbsOutroJingle, entityId, player);
        Logging.Write(LogLevel.Information,
            "PowerPlantEvent: EBS {0} INFO 0x{1:X8} to player 0x{2:X8} (location 0x{3:X8}).",
            moment, infoForm, entityId, activeLocation);
    }

    private void DamageAllSupportObjects()
    {
        // The terminal is made activatable at start; it is disabled only after a successful
        // restart.
        if (controlRoomTerminal != 0)
        {
            TesObject controlRoom = worldState.ObjectManager[controlRoomTerminal];
            if (controlRoom != null)
            {
                controlRoom.CanActivate = true;
            }
        }

        foreach (string subsystem in Subsystems)
        {
            // Counts only supports whose object exists; missing objects still count in the logged
            // total but not in damaged.
            int damaged = 0;
            foreach (uint objectId in subsystemSupportRefs[subsystem])
            {
                TesObject support = worldState.ObjectManager[objectId];
                if (support != null)
                {
                    support.CanActivate = true;
                }
                if (SetSupportObjectDamaged(objectId))
                {
                    damaged++;
                }
            }

            Logging.Write(LogLevel.Information,
                "PowerPlantEvent: {0} — {1}/{2} support objects set damaged.", subsystem, damaged, subsystemSupportRefs[subsystem].Count);
        }
    }

    /// <summary>
    /// Returns false when the object is not found in the object manager.
    /// </summary>
    private bool SetSupportObjectDamaged(uint objectId)
    {
        return SetPipeState(objectId, pipeBrokenState);
    }

    private void SetSupportObjectRepaired(uint objectId)
    {
        SetPipeState(objectId, pipeFixedState);
    }

    /// <summary>
    /// Replaces the support object's ScriptObjectState with the given state,
    /// enabling a ScriptObjectSnapshotComponent first if the object doesn't
    /// already have one.
    /// </summary>
    private bool SetPipeState(uint objectId, uint state)
    {
        // A missing object returns false, and nothing is enabled or written.
        TesObject support = worldState.ObjectManager[objectId];
        if (support == null)
        {
            return false;
        }
        // Enables the component first so UpdateComponent always has a component to write into.
        if (!support.HasComponent<Data.Snapshots.Components.ScriptObjectSnapshotComponent>())
        {
            support.EnableComponent<Data.Snapshots.Components.ScriptObjectSnapshotComponent>();
        }

        support.UpdateComponent<Data.Snapshots.Components.ScriptObjectSnapshotComponent>(item =>
        {
            // Replaces the whole state list with a single entry rather than appending, so the
            // previous state is dropped.
            item.CurrentSyncedStates = new List<uint> { state };
            item.CurrentSyncedStatesCount = 1;
        });
        return true;
    }

    /// <summary>
    /// Debug-only: stamp the given state id onto every support object in
    /// all three subsystems, regardless of repair progress, and use it as
    /// the damaged state from now on.
    /// </summary>
    public int ForceSetAllPipeState(uint state)
    {
        // Because the field is static, later DamageAllSupportObjects calls in any instance use
        // this state; repair tracking and objectives are untouched.
        pipeBrokenState = state;
        int applied = 0;
        foreach (string subsystem in Subsystems)
        {
            foreach (uint objectId in subsystemSupportRefs[subsystem])
            {
                if (SetPipeState(objectId, state))
                {
                    applied++;
                }
            }
        }
        return applied;
    }

    private void TryRestart()
    {
        // Each early attempt sets stage 40 again and leaves the terminal usable.
        if (!restartAvailable)
        {
            story?.SetStage(40, 0);
            Logging.Write(LogLevel.Information, "PowerPlantEvent: restart attempted before all subsystems repaired.");
            return;
        }

        // A second call after a successful restart does nothing.
        if (restarted)
        {
            return;
        }

        restarted = true;
        story?.CompleteObjective(40);
        story?.SetStage(100, 0);
        // The broadcast plays before FinishEvent, while the player list is still populated.
        PlayEbsToAll("Restarted");
        story?.CompleteQuest();
        // IsRunning is cleared before FinishEvent, and HandleActivation ignores all later
        // activations.
        IsRunning = false;
        FinishEvent(true);
        Logging.Write(LogLevel.Information, "PowerPlantEvent: restart completed at location 0x{0:X8}.", activeLocation);
    }
}
