/*
 * Runs a public event in which players carry fertilizer to fans. Configuration reads the quest's
 * script properties to find a center marker, extra entrances with their radii, the fertilizer item
 * and a no-fertilizer message. Each joining storyteller has random locations bound into its plan,
 * fan and trigger stages indexed from alias scripts, its aliases filled and shared, and its
 * objectives replayed. Each tick admits nearby players, starts encounter waves for trigger stages
 * already reached, and completes the fertilizer objective once someone holds fertilizer.
 * Activating a fan consumes one fertilizer and records that fan's stage; when every indexed fan is
 * serviced, the event kills its spawned enemies, grants rewards and ends.
 */
using System.Numerics;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.Data.Snapshots.Models;
using System.Linq;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Papyrus.Enums;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Public event in which fertilizer is placed at randomly chosen locations and carried to the fans.
/// Players join at the event root or at the extra entrances; the event completes once every fan alias is serviced.
/// </summary>
public sealed class TWZ09 : EventQuestsContainer.GenericPublicEventQuest
{
    protected override FormIDRemapper.FormIndexLists.Quests GenericQuestIndex => FormIDRemapper.FormIndexLists.Quests.TWZ09;
    protected override uint GenericQuestFormId => 0x88A9A;
    protected override IReadOnlyCollection<short> OpeningObjectives => [];

    /// <summary>
    /// Maps each location alias id to the LCTN form chosen for it. It is filled once and rebound
    /// into the plan of every later storyteller.
    /// </summary>
    private readonly Dictionary<uint, uint> selectedLocations = [];
    /// <summary>
    /// Maps each fan alias to the stage its fan script sets. Its keys decide which activations
    /// count as fans and how many must be serviced to complete.
    /// </summary>
    private readonly Dictionary<uint, ushort> fanStages = [];
    /// <summary>
    /// Maps a fan alias to the objective index that targets it. Fans whose lookup found no
    /// objective are absent from this map.
    /// </summary>
    private readonly Dictionary<uint, short> fanObjectives = [];
    private readonly Dictionary<uint, ushort> triggerStages = [];
    /// <summary>
    /// Maps an entrance alias to its resolved entity and its entry radius. The entity stays 0 until
    /// FillEventAliases resolves it, and InsideAnEntrance falls back to the forced reference while
    /// it is 0.
    /// </summary>
    private readonly Dictionary<uint, (uint Entrance, float Radius)> entranceAliases = [];
    private readonly HashSet<uint> servicedFans = [];
    /// <summary>
    /// Holds wave ids that have already started, compared case-insensitively, so that the per-tick
    /// trigger polling starts each wave only once.
    /// </summary>
    private readonly HashSet<string> startedWaves = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the entity ids of wave actors that are still tracked. RetireWave removes entries from
    /// it, and CompleteEvent kills whatever remains.
    /// </summary>
    private readonly HashSet<uint> spawnedEnemies = [];
    /// <summary>
    /// Holds the stages already recorded, so that RecordStage acts on each stage at most once.
    /// </summary>
    private readonly HashSet<ushort> recordedStages = [];
    /// <summary>
    /// The value uint.MaxValue means no center alias, and ForcedReference turns that value into 0.
    /// </summary>
    private uint centerAlias = uint.MaxValue;
    private uint fertilizerForm;
    private uint noFertilizerMessage;
    private bool locationsSelected;
    private bool siteInitialized;
    private bool fertilizerAcquired;
    private bool rewardsGranted;
    private bool ended;

    protected override void ConfigurePublicEvent()
    {
        ApplyDefaultEventQuestRadii();
        var config = QuestScript("DefaultEventQuest");
        centerAlias = AliasProperty(config, "CenterMarker");
        // When no CenterMarker property exists, the first ref alias whose name contains
        // Farm02Spawn is used instead; if there is none, the value stays uint.MaxValue.
        if (centerAlias == uint.MaxValue)
        {
            centerAlias = getQuest.RefAliases.FirstOrDefault(alias => alias.Name?.Contains("Farm02Spawn", StringComparison.OrdinalIgnoreCase) == true)?.Id ?? uint.MaxValue;
        }
        // Takes the first array-of-objects property whose name contains ExtraEntrance. Each
        // element is a struct holding an object alias and, optionally, a float radius.
        var entrances = config?.Properties?.FirstOrDefault(property => property.Propertytype == VMADType.ArrayObject &&
            (property.Propertyname?.Contains("ExtraEntrance", StringComparison.OrdinalIgnoreCase) ?? false))?.Data?.ScriptArray;
        foreach (var entrance in entrances ?? [])
        {
            var objectData = entrance.Properties?.FirstOrDefault(property => property.Propertytype == VMADType.Object)?.Data?.ObjectData;
            // An entry without an object, or with a negative alias, is not bound to an alias and
            // is skipped.
            if (objectData is null || objectData.Alias < 0)
            {
                continue;
            }
            var radius = entrance.Properties?.FirstOrDefault(property =>
                property.Propertytype == VMADType.Float &&
                (property.Propertyname?.Contains("Radius", StringComparison.OrdinalIgnoreCase) ?? false))?.Data?.FloatData ?? EntryRadius;
            // The entity is stored as 0 for now. A missing or non-positive radius becomes
            // EntryRadius; for example, an authored radius of 0 is replaced by EntryRadius.
            entranceAliases[(uint)objectData.Alias] = (0, radius > 0f ? radius : EntryRadius);
        }
        // VmadForm returns 0 when nothing matches. With a fertilizer form of 0, Tick never
        // completes the fertilizer objective, and every fan activation shows the no-fertilizer
        // message instead of being serviced.
        fertilizerForm = VmadForm("Fertilizer", type => type == VMADType.Object);
        noFertilizerMessage = VmadForm("NoFertilizer", type => type == VMADType.Object);
    }

    protected override uint ResolvePublicEventRoot(QUST quest)
    {
        var center = ForcedReference(centerAlias);
        // Uses the center alias's forced reference as the event root when one exists, and
        // otherwise falls back to the base resolution.
        return center == 0 ? base.ResolvePublicEventRoot(quest) : EnsurePlacedReference(center);
    }

    public override void ActorJoinQuest(AccountSession session)
    {
        // Actors outside the root radius and outside every extra entrance are ignored without any
        // reply. JoinAtExtraEntrances also calls this method.
        if (session?.ActiveActor is null || !InsideAnEntrance(session.ActiveActor))
        {
            return;
        }
        base.ActorJoinQuest(session);
    }

    protected override void OnPublicEventStarted()
    {
        RecordStage(startStage);
        BroadcastEbsForStage(startStage);
    }

    protected override void OnStoryTellerJoined(StoryTeller.StoryTeller storyteller)
    {
        if (storyteller is null)
        {
            return;
        }
        // Locations are selected once and then bound into each joining storyteller's plan before
        // that storyteller's aliases are filled. The fan indexes are built before
        // ReplayObjectives, which reads fanObjectives and servicedFans.
        SelectFertilizerLocations(storyteller);
        BindSelectedLocations(storyteller);
        IndexRuntimeRules(storyteller);
        FillEventAliases(storyteller);
        // Fertilizer aliases are filled only for the first storyteller, so later joiners do not
        // create more fertilizer.
        if (!siteInitialized)
        {
            siteInitialized = true;
            CreateFertilizerInChests(storyteller);
        }
        ReplayObjectives(storyteller);
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);
        if (!IsRunning || ended)
        {
            return;
        }
        // Players are admitted by proximity on every tick, not only when they ask to join.
        JoinAtExtraEntrances();
        // The first active participant drives the waves, and only its stages are checked for
        // triggers.
        var driver = SharedStory?.ActiveParticipants.FirstOrDefault();
        if (driver is null)
        {
            return;
        }
        // Every trigger stage that has been reached is checked again on each tick; startedWaves
        // inside StartFarmWave stops a wave from starting a second time.
        foreach (var (trigger, stage) in triggerStages)
        {
            if (driver.HasStage(stage))
            {
                StartFarmWave(driver, trigger, stage);
            }
        }
        // Fires once, as soon as any participant's owner holds at least one fertilizer. The flag
        // stays set even after that fertilizer is spent on a fan.
        if (!fertilizerAcquired && fertilizerForm != 0 && SharedStory.ActiveParticipants.Any(storyteller => storyteller.OwnerActor?.Inventory?.GetItem(fertilizerForm)?.Count > 0))
        {
            fertilizerAcquired = true;
            var objective = FindFertilizerObjective();
            // FindFertilizerObjective returns -1 when no objective matches, and then no objective
            // is completed here.
            if (objective >= 0)
            {
                SharedStory.CompleteObjective(objective, 0);
                currentObjective.Remove(objective);
                if (!completedObjective.Contains(objective))
                {
                    completedObjective.Add(objective);
                }
            }
            // StageMentioning returns 0 when no stage log mentions both words, and RecordStage
            // ignores stage 0.
            RecordStage(StageMentioning("fertilizer", "acquired"));
        }
    }

    public override void HandleActivation(TesObject tesObject, Actor interactingActor = null)
    {
        if (tesObject is null || interactingActor is null || ended)
        {
            return;
        }
        // Only a participant of the shared story, matched by its owning player id, can service a
        // fan.
        var participant = SharedStory?.ActiveParticipants.FirstOrDefault(storyteller => storyteller.OwningPlayer == interactingActor.EntityId);
        if (participant is null)
        {
            return;
        }
        // Compares the activated object with each fan alias's entity as filled for this
        // participant, and with that alias's forced reference. When nothing matches, the result is
        // 0 and the activation goes to the base handler.
        var fan = fanStages.Keys.FirstOrDefault(alias => participant.GetAliasEntityId(alias) == tesObject.EntityId || ForcedReference(alias) == tesObject.EntityId);
        if (fan == 0 || !fanStages.ContainsKey(fan))
        {
            base.HandleActivation(tesObject, interactingActor);
            return;
        }
        // A fan that is already serviced is ignored, and no fertilizer is taken.
        if (servicedFans.Contains(fan))
        {
            return;
        }
        // Both a missing item and a count of 0 lead here. ShowMessage does nothing when
        // noFertilizerMessage is 0.
        if (fertilizerForm == 0 || interactingActor.Inventory?.GetItem(fertilizerForm)?.Count is null or 0)
        {
            ShowMessage(interactingActor, noFertilizerMessage);
            return;
        }
        // Exactly one fertilizer is removed for each fan serviced.
        worldState.Inventories.RemoveSome(interactingActor.EntityId, fertilizerForm, 1, true);
        servicedFans.Add(fan);
        var stage = fanStages[fan];
        RecordStage(stage);
        if (fanObjectives.TryGetValue(fan, out var objective))
        {
            SharedStory.CompleteObjective(objective, 0);
            currentObjective.Remove(objective);
            if (!completedObjective.Contains(objective))
            {
                completedObjective.Add(objective);
            }
        }
        Logging.Write(LogLevel.SCRIPT, "TWZ09: player 0x{0:X8} fertilized alias 0x{1:X}; stage {2}, {3}/{4} aerosolizers restored.",
            interactingActor.EntityId, fan, stage, servicedFans.Count, fanStages.Count);
        // The event completes when the serviced count reaches the number of indexed fans; for
        // example, with three fans, the third distinct fan triggers CompleteEvent. An event with
        // no indexed fans never completes here.
        if (fanStages.Count > 0 && servicedFans.Count == fanStages.Count)
        {
            CompleteEvent();
        }
    }

    /// <summary>
    /// Picks random locations holding a marker of the required location ref type within the allowed
    /// distance of the anchor, one for each location alias without a specific location.
    /// </summary>
    private void SelectFertilizerLocations(StoryTeller.StoryTeller storyteller)
    {
        // Selection is retried on later joins until at least one location has been chosen.
        if (locationsSelected || storyteller is null)
        {
            return;
        }
        // Only aliases that lack a specific location and carry a LocationHasRefType condition take
        // part. Sorting them by id fixes the order in which they are paired with candidates.
        var aliases = storyteller.Definition.LocAliases
            .Where(alias => !alias.SpecificLocation.HasValue && alias.Conditions.Any(condition => condition.Function == (uint)PapyrusFunctionIndex.LocationHasRefType))
            .OrderBy(alias => alias.Id)
            .ToList();
        if (aliases.Count == 0)
        {
            return;
        }
        // The ref type comes from the first such condition across all the aliases, so every
        // selected alias shares it.
        var refType = aliases.SelectMany(alias => alias.Conditions).First(condition => condition.Function == (uint)PapyrusFunctionIndex.LocationHasRefType).Paramone;
        // The first GetDistance condition supplies both the anchor alias and the maximum distance.
        // Without such a condition, the anchor is the center alias and the distance is unbounded.
        var radius = aliases.SelectMany(alias => alias.Conditions).FirstOrDefault(condition => condition.Function == (uint)PapyrusFunctionIndex.GetDistance);
        var anchor = ForcedReference(radius?.Paramone ?? centerAlias);
        var anchorPosition = ReferencePosition(anchor);
        var maximumDistance = radius is not null && radius.Comparisonvalue > 0 ? radius.Comparisonvalue : float.MaxValue;
        // IsSameLocation conditions whose comparison value is 0 or less are treated as locations
        // to exclude.
        var excluded = aliases
            .SelectMany(alias => alias.Conditions)
            .Where(condition => condition.Function == (uint)PapyrusFunctionIndex.IsSameLocation && condition.Comparisonvalue <= 0)
            .Select(condition => condition.Paramone)
            .ToHashSet();
        // A location's distance is that of its nearest marker of the ref type to the anchor. A
        // location with no positioned marker, or an anchor with no position, gives float.MaxValue.
        // That value passes the filter only when the distance is unbounded.
        var candidates = worldState.DataService.GetAll<LCTN>()
            .Where(location => location is not null && !excluded.Contains(location.FormID))
            .Select(location => new
            {
                FormID = location.FormID,
                Distance = worldState.DataService.GetLocationRefTypeMarkers(location.FormID, refType)
                    .Select(ReferencePosition)
                    .Where(position => position.HasValue && anchorPosition.HasValue)
                    .Select(position => Vector3.Distance(position.Value, anchorPosition.Value))
                    .DefaultIfEmpty(float.MaxValue)
                    .Min()
            })
            .Where(candidate => candidate.Distance <= maximumDistance)
            .OrderBy(_ => Random.Shared.Next())
            .Take(aliases.Count)
            .ToList();
        // Zip stops at the shorter list. For example, with three aliases and two candidates, only
        // the two lowest alias ids receive a location.
        foreach (var (alias, candidate) in aliases.Zip(candidates))
        {
            selectedLocations[alias.Id] = candidate.FormID;
        }
        locationsSelected = selectedLocations.Count > 0;
        Logging.Write(LogLevel.SCRIPT, "TWZ09: selected {0}/{1} fertilizer locations from LCRT 0x{2:X8}: {3}.",
            selectedLocations.Count, aliases.Count, refType, string.Join(", ", selectedLocations.Select(pair => $"alias 0x{pair.Key:X}=0x{pair.Value:X8}")));
    }

    private void BindSelectedLocations(StoryTeller.StoryTeller storyteller)
    {
        foreach (var (alias, location) in selectedLocations)
        {
            storyteller.Plan.SetLocationFor(alias, location);
        }
    }

    /// <summary>
    /// Each index is built only while it is still empty. A fan is an alias whose first script with
    /// a name containing FanScript sets a nonzero stage.
    /// </summary>
    private void IndexRuntimeRules(StoryTeller.StoryTeller storyteller)
    {
        if (fanStages.Count == 0)
        {
            foreach (var alias in storyteller.Definition.RefAliases)
            {
                var stage = storyteller.Plan.AliasScriptsFor(alias.Id)
                    .Where(script => script.Name?.Contains("FanScript", StringComparison.OrdinalIgnoreCase) == true)
                    .Select(script => script.StageToSet)
                    .FirstOrDefault(value => value != 0);
                if (stage == 0)
                {
                    continue;
                }
                fanStages[alias.Id] = stage;
                // Links the fan to the first objective that targets it. Because FirstOrDefault
                // gives 0 when no objective matches, an objective index of 0 is treated as no
                // link.
                var objective = storyteller.Definition.Objectives
                    .Where(value => value.Targets.Any(target => target.Alias == alias.Id))
                    .Select(value => (short)value.Index)
                    .FirstOrDefault();
                if (objective != 0)
                {
                    fanObjectives[alias.Id] = objective;
                }
            }
        }
        if (triggerStages.Count == 0)
        {
            foreach (var alias in storyteller.Definition.RefAliases)
            {
                var stage = storyteller.Plan.AliasScriptsFor(alias.Id)
                    .Where(script => script.Name?.Contains("OnTriggerEnter", StringComparison.OrdinalIgnoreCase) == true)
                    .Select(script => script.StageToSet)
                    .FirstOrDefault(value => value != 0);
                if (stage != 0)
                {
                    triggerStages[alias.Id] = stage;
                }
            }
        }
    }

    private void FillEventAliases(StoryTeller.StoryTeller storyteller)
    {
        // Aliases that create objects are left out here; the fertilizer aliases among them are
        // handled by CreateFertilizerInChests.
        foreach (var alias in storyteller.Definition.RefAliases.Where(alias => !alias.CreateObject.HasValue).OrderBy(alias => alias.Id))
        {
            storyteller.TryFillAliasFromPlan(alias.Id);
            ShareAlias(storyteller, alias.Id);
        }
        // Entrance entities are refreshed from this storyteller's fills and overwrite earlier
        // values. An unfilled entrance can therefore go back to 0, which makes the check use the
        // forced reference.
        foreach (var entranceAlias in entranceAliases.Keys.ToList())
        {
            var entrance = storyteller.GetAliasEntityId(entranceAlias);
            entranceAliases[entranceAlias] = (entrance, entranceAliases[entranceAlias].Radius);
        }
    }

    private void CreateFertilizerInChests(StoryTeller.StoryTeller storyteller)
    {
        // Fills the aliases that create the fertilizer form and whose CreateAtAlias value has its
        // high bit set.
        foreach (var alias in storyteller.Definition.RefAliases.Where(alias => alias.CreateObject == fertilizerForm && (alias.CreateAtAlias! & 0x80000000u) != 0))
        {
            storyteller.TryFillAliasFromPlan(alias.Id);
        }
    }

    private void ShareAlias(StoryTeller.StoryTeller storyteller, uint aliasId)
    {
        var alias = storyteller.AliasSnapshot().FirstOrDefault(value => value.AliasId == aliasId);
        // Only entity ids that are neither 0 nor uint.MaxValue are copied into the shared story.
        if (alias?.EntityId is > 0 and not uint.MaxValue)
        {
            SharedStory.FillAlias(aliasId, alias.EntityId, alias.FormID, alias.RefDisplayMessageFormID);
        }
    }

    private void ReplayObjectives(StoryTeller.StoryTeller storyteller)
    {
        foreach (var objective in storyteller.Definition.Objectives.Select(value => (short)value.Index))
        {
            // An objective counts as complete when its linked fan has been serviced, or when it is
            // the fertilizer objective and fertilizer has already been acquired. This lets a late
            // joiner see the progress made so far.
            var completed = fanObjectives.Any(pair => pair.Value == objective && servicedFans.Contains(pair.Key)) ||
                (objective == FindFertilizerObjective() && fertilizerAcquired);
            storyteller.SetObjectiveBatch([(short)WorldStateService.PublicQuestStateUpdateType.Enable, completed ? (short)WorldStateService.PublicQuestStateUpdateType.DisplayComplete : (short)WorldStateService.PublicQuestStateUpdateType.Display],
                [objective, objective], [completed ? (short)WorldStateService.PublicQuestStateUpdateType.DisplayComplete : (short)WorldStateService.PublicQuestStateUpdateType.Display,
                    completed ? (short)WorldStateService.PublicQuestStateUpdateType.DisplayComplete : (short)WorldStateService.PublicQuestStateUpdateType.Display], timer: true, time: SharedStory.TimerMs);
            // Objectives that are not complete are added to the current objectives, and duplicates
            // are not added.
            if (!completed && !currentObjective.Contains(objective))
            {
                currentObjective.Add(objective);
            }
        }
        var find = FindFertilizerObjective();
        if (find >= 0)
        {
            // Points the fertilizer objective's targets at the entities this storyteller filled,
            // skipping targets with negative aliases.
            var references = storyteller.Definition.Objectives.First(value => value.Index == find).Targets
                .Where(target => target.Alias >= 0)
                .Select(target => storyteller.GetAliasEntityId((uint)target.Alias));
            storyteller.SetObjectiveTargetReferences(find, references);
        }
    }

    private void JoinAtExtraEntrances()
    {
        foreach (var peer in worldState.ActorManager.GetPeers())
        {
            // Only peers that are not already players and are inside an entrance are joined.
            if (peer?.ActiveActor is not null && !players.Contains(peer.ActiveActor.EntityId) && InsideAnEntrance(peer.ActiveActor))
            {
                ActorJoinQuest(peer);
            }
        }
    }

    private bool InsideAnEntrance(Actor actor)
    {
        // Actors outside the Appalachia location never count as inside.
        if (actor is null || actor.LocationId != WorldStateService.Appalachia)
        {
            return false;
        }
        if (DistanceToReference(actor.Position, qpRoot) <= EntryRadius)
        {
            return true;
        }
        // A reference that cannot be resolved gives float.MaxValue, so that entrance never
        // contains the actor.
        return entranceAliases.Any(pair => DistanceToReference(actor.Position,
            pair.Value.Entrance != 0 ? pair.Value.Entrance : ForcedReference(pair.Key)) <= pair.Value.Radius);
    }

    private void StartFarmWave(StoryTeller.StoryTeller driver, uint triggerAlias, ushort triggerStage)
    {
        var triggerName = driver.Definition.RefAliases.FirstOrDefault(alias => alias.Id == triggerAlias)?.Name ?? string.Empty;
        var farm = Digits(triggerName);
        // Matches the wave whose id has the same digits as the trigger alias name. When no wave
        // matches, the trigger's rank among triggers sorted by stage selects the wave at the same
        // rank among waves sorted by id. A name without digits gives -1, which matches the first
        // wave id that also has no digits.
        var wave = driver.Plan.EncounterWaves.FirstOrDefault(value => Digits(value.Id) == farm) ??
            driver.Plan.EncounterWaves.OrderBy(value => value.Id).ElementAtOrDefault(triggerStages.OrderBy(pair => pair.Value).ToList().FindIndex(pair => pair.Key == triggerAlias));
        // A false result from Add means the wave has already started.
        if (wave is null || !startedWaves.Add(wave.Id))
        {
            return;
        }
        if (!driver.StartEncounterWave(wave.Id, onWaveSpawned: actors =>
        {
            spawnedEnemies.UnionWith(actors.Select(actor => actor.EntityId));
            // A wave with a positive time limit has its actors killed by a timer after that many
            // seconds.
            if (wave.WaveTimeSeconds > 0)
            {
                worldState.TimerService.CreateTimer(wave.WaveTimeSeconds, _ => RetireWave(actors));
            }
        }))
        {
            // Removing the id after a failed start lets a later tick try the wave again.
            startedWaves.Remove(wave.Id);
            return;
        }
        Logging.Write(LogLevel.SCRIPT, "TWZ09: trigger alias 0x{0:X} stage {1} started authored wave '{2}'.", triggerAlias, triggerStage, wave.Id);
    }

    private void RetireWave(IReadOnlyList<Actor> actors)
    {
        foreach (var actor in actors ?? [])
        {
            spawnedEnemies.Remove(actor.EntityId);
            // Actors that have already died or been deleted are only untracked, not killed again.
            if (!actor.IsDead && !actor.Deleted)
            {
                actor.SetDead("TWZ09 encounter wave expired", false, false, false, false);
            }
        }
    }

    private void CompleteEvent()
    {
        // The ended flag makes completion run once and also halts Tick and HandleActivation.
        if (ended || SharedStory is null)
        {
            return;
        }
        ended = true;
        foreach (var actorId in spawnedEnemies.ToArray())
        {
            if (worldState.ActorManager.TryGetActor(actorId, out var actor) && !actor.IsDead && !actor.Deleted)
            {
                actor.SetDead("TWZ09 completed", false, false, false, false);
            }
        }
        spawnedEnemies.Clear();
        // The completion stage is the first stage with a log entry flagged CompleteQuest, or 0
        // when there is none. With 0, both the rewards and the stage recording are skipped.
        var completionStage = getQuest.Stages
            .FirstOrDefault(stage => stage.LogEntries.Any(entry => entry.StageFlags.HasFlag(QuestLogEntryFlags.CompleteQuest)))?.StageIndex ?? 0;
        GrantCompletionRewards(completionStage);
        RecordStage(completionStage);
        // CompleteQuest is sent only while participants remain, but the event still ends and is
        // marked for cleanup either way.
        if (SharedStory.ActiveParticipants.Any())
        {
            SharedStory.CompleteQuest();
        }
        IsRunning = false;
        ReadyForCleanUp = true;
    }

    private void RecordStage(ushort stage)
    {
        if (stage == 0 || SharedStory is null || !recordedStages.Add(stage))
        {
            return;
        }
        // A stage beyond the shared story's current stage advances it. An earlier stage is only
        // marked as virtual on each participant; for example, with the current stage at 50, stage
        // 30 is marked virtual and the story does not move back.
        if (stage > SharedStory.CurrentStage)
        {
            SharedStory.SetStage(stage, 0);
        }
        else
        {
            foreach (var storyteller in SharedStory.ActiveParticipants)
            {
                storyteller.MarkVirtualStage(stage);
            }
        }
        if (!currentStage.Contains(stage))
        {
            currentStage.Add(stage);
        }
    }

    private void GrantCompletionRewards(ushort stage)
    {
        if (rewardsGranted || stage == 0)
        {
            return;
        }
        // Uses the first log entry of the stage that carries a positive XP global, a positive XP
        // amount, or a reward currency.
        var log = getQuest.Stages.FirstOrDefault(value => value.StageIndex == stage)?.LogEntries
            .FirstOrDefault(value => (value.XpAmountGlobal ?? 0) > 0 || (value.XpAmount ?? 0) > 0 || (value.RewardCurrency ?? 0) > 0);
        if (log is null)
        {
            return;
        }
        // The flag is set before the loop, so the rewards are granted at most once even if the
        // loop pays no one.
        rewardsGranted = true;
        // XP is capped at 30000 and the currency amount at 16383.
        var xp = ResolveAmount(log.XpAmountGlobal, log.XpAmount, 30000);
        var currency = log.RewardCurrency ?? 0;
        var currencyAmount = ResolveAmount(log.CurrencyAmountGlobal, null, 16383);
        foreach (var storyteller in SharedStory.ActiveParticipants.ToList())
        {
            var actor = storyteller.OwnerActor;
            // Participants without a session receive nothing.
            if (actor?.Session is null)
            {
                continue;
            }
            if (xp > 0)
            {
                worldState.Progression.ApplyXP(actor.Session, (int)xp, World.Managers.XPSource.Quest);
            }
            var currencies = new List<CurrencyItem>();
            if (currency != 0 && currencyAmount > 0)
            {
                // For caps, the code first makes sure a currency entry exists and then adds the
                // amount through ModifyCaps. Any other currency goes through AddCurrency with its
                // amount.
                if (currency == FormIDRemapper.FormIndexLists.MiscItems.Caps00000Fh)
                {
                    if (!worldState.Inventories.GetCurrencies(actor.EntityId).ContainsKey(currency))
                    {
                        worldState.Inventories.AddCurrency(actor.EntityId, currency);
                    }
                    actor.Inventory.ModifyCaps(actor.Session, (int)currencyAmount);
                }
                else
                {
                    worldState.Inventories.AddCurrency(actor.EntityId, currency, currencyAmount);
                }
                currencies.Add(new CurrencyItem { currencyID = currency, currencyAmount = currencyAmount });
            }
            SharedStory.SendRewards(actor, [], currencies, xp);
        }
    }

    private uint ResolveAmount(uint? globalForm, float? literal, int maximum)
    {
        var value = literal ?? 0f;
        // The global's float value replaces the literal when the global exists. The result is
        // rounded and then clamped; for example, 250.6 becomes 251, 45000 with a 30000 cap becomes
        // 30000, and -5 becomes 0.
        if (globalForm is > 0)
        {
            value = worldState.DataService.Get<GLOB>(globalForm.Value)?.Fltv ?? value;
        }
        return (uint)Math.Clamp(MathF.Round(value), 0, maximum);
    }

    private short FindFertilizerObjective()
    {
        // Picks the first quest objective that has more than one target or whose display text
        // contains the word fertilizer. When there is none, 0xFFFF becomes -1 as a short.
        var objective = getQuest.Objectives.FirstOrDefault(objective =>
            objective.Targets.Count > 1 || (objective.DisplayText?.Contains("fertilizer", StringComparison.OrdinalIgnoreCase) ?? false));
        return (short)(objective?.Index ?? 0xFFFF);
    }

    /// <summary>
    /// Returns the first stage with a log entry whose note, comments and text, joined together,
    /// contain every term ignoring case; returns 0 when no stage does.
    /// </summary>
    private ushort StageMentioning(params string[] terms) => getQuest.Stages
        .Where(stage => stage.LogEntries.Any(entry => terms.All(term =>
            string.Join(' ', [entry.Note, entry.Comments, entry.LogEntry]).Contains(term, StringComparison.OrdinalIgnoreCase))))
        .Select(stage => stage.StageIndex)
        .FirstOrDefault();

    private ScriptStruct QuestScript(string name) => getQuest?.Virtualmachineadapter?.Scripts?.FirstOrDefault(script =>
        string.Equals(script.Scriptname, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the named object property's alias when that alias is non-negative, and uint.MaxValue
    /// otherwise.
    /// </summary>
    private static uint AliasProperty(ScriptStruct script, string name) =>
        script?.Properties?.FirstOrDefault(property => property.Propertytype == VMADType.Object && string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.Alias is >= 0 ? (uint)script.Properties!.First(property => property.Propertytype == VMADType.Object && string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase)).Data!.ObjectData!.Alias : uint.MaxValue;

    /// <summary>
    /// Collects properties of the given type, from all of the quest's scripts, whose names contain
    /// the given part and that hold a positive form other than this quest. An exact name match is
    /// preferred because a partial match can mislead; for example, NoFertilizer also contains
    /// Fertilizer.
    /// </summary>
    private uint VmadForm(string namePart, Func<VMADType, bool> type)
    {
        var candidates = new List<VmadPropertyStruct>();
        var scripts = getQuest?.Virtualmachineadapter?.Scripts ?? [];
        candidates.AddRange(scripts.SelectMany(script => script.Properties ?? [])
            .Where(property => type(property.Propertytype) &&
                (property.Propertyname?.Contains(namePart, StringComparison.OrdinalIgnoreCase) ?? false) &&
                property.Data?.ObjectData?.FormID is > 0 and var value && value != questFormID));
        return candidates.FirstOrDefault(property => string.Equals(property.Propertyname, namePart, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID
            ?? candidates.FirstOrDefault()?.Data?.ObjectData?.FormID ?? 0;
    }

    /// <summary>
    /// Returns 0 for the uint.MaxValue sentinel and for aliases that are unknown or have no forced
    /// reference.
    /// </summary>
    private uint ForcedReference(uint alias) => alias == uint.MaxValue ? 0 : getQuest?.RefAliases?.FirstOrDefault(value => value.Id == alias)?.ForcedReference ?? 0;
    private Vector3? ReferencePosition(uint reference)
    {
        // Tries the REFR record's stored position first, then a tracked world object, then the raw
        // ESM reference, and returns null when none of them yields a position.
        var actual = reference == 0 ? null : worldState.DataService.Get<REFR>(reference);
        if (actual?.Position?.Length >= 3)
        {
            return new Vector3(actual.Position[0], actual.Position[1], actual.Position[2]);
        }
        if (reference != 0 && worldState.ObjectManager.TryGet(reference, out var tracked))
        {
            return tracked.Position;
        }
        return worldState.ESM?.GetRawForm(reference) is ESM.Raw.TESObjectREFR raw ? raw.Position : null;
    }
    /// <summary>
    /// A reference without a position gives float.MaxValue, so it falls inside no radius.
    /// </summary>
    private float DistanceToReference(Vector3 position, uint reference) => ReferencePosition(reference) is { } value ? Vector3.Distance(position, value) : float.MaxValue;
    private static int Digits(string value)
    {
        // Joins all the digits of the string; for example, A1B2 gives 12. A string without digits,
        // or a number too large for an int, gives -1.
        return int.TryParse(new string((value ?? string.Empty).Where(char.IsDigit).ToArray()), out var result) ? result : -1;
    }

    private void ShowMessage(Actor actor, uint message)
    {
        // Nothing is queued when the actor has no session or the message form is 0.
        if (actor?.Session is null || message == 0)
        {
            return;
        }
        // Queues a message box tied to this quest instance, with no buttons, text tags or
        // substitutions.
        worldState.QueueService.Queue(actor.Session, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item =>
        {
            item.QuestFormID = questFormID;
            item.QuestInstanceID = instanceid;
            item.MessageFormID = message;
            item.TextTags = [];
            item.TextTagCount = 0;
            item.MessageBoxButtons = [];
            item.MessageBoxCount = 0;
            item.ReplacementFormCount = 0;
            item.SubstituteArgs = [];
            item.ReplacementFormIDArgs = [];
            item.SubstituteCount = 0;
        }));
    }
}
