/*
 * Runs a timed public event at one dig site. Two enemy waves must be cleared before a countdown
 * timer runs out, then loot containers unlock in batches while an endless wave keeps spawning, and
 * the event ends in success or failure. ResolvePublicEventRoot needs rootRefType, which
 * ConfigurePublicEvent sets, and it picks selectedLocation. A storyteller that joins later binds
 * to that location, and the first one to join sets up the site. Phase changes come from wave
 * callbacks, polling in Tick and chained timers. One-way flags and recordedStages stop any phase
 * from running twice, and they let late joiners replay the stages and objective timers.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using System.Numerics;

namespace Server76.Logic.EventQuestsContainer;

/// <summary>
/// Every phase flag only changes from false to true, except finalWaveStarted, which is reset each
/// time the endless wave dies out so it can respawn. The guards on these flags keep a phase from
/// starting twice when a callback and the Tick poll both trigger it.
/// </summary>
public sealed class MTR05_Mother_Breach : GenericPublicEventQuest
{
    /// <summary>
    /// LCTN form id of the chosen site; 0 means none was chosen, and then BindSelectedLocation and
    /// InitializeSite do nothing.
    /// </summary>
    private uint selectedLocation;
    /// <summary>
    /// Location ref type from the first quest alias whose name contains Event_Root; 0 makes
    /// ResolvePublicEventRoot use the base choice.
    /// </summary>
    private uint rootRefType;
    /// <summary>
    /// Entity ids still alive in each wave, keyed by wave name ignoring case. Ids are removed as
    /// actors die, and an empty set means that wave is cleared.
    /// </summary>
    private readonly Dictionary<string, HashSet<uint>> waveActors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Enemies from waves one and two not yet seen dead; used as the target references of objective
    /// 25.
    /// </summary>
    private readonly HashSet<uint> activeEnemyIds = [];
    /// <summary>
    /// Every enemy the event spawned, including the endless wave, kept so DespawnRemainingEnemies
    /// can remove them at the end.
    /// </summary>
    private readonly HashSet<uint> eventEnemyIds = [];
    private readonly HashSet<uint> openedContainers = [];
    /// <summary>
    /// Ordered list: batches unlock from the front, so the first unlockedContainerCount entries are
    /// exactly the unlocked containers.
    /// </summary>
    private readonly List<uint> containers = [];
    private readonly HashSet<uint> rareContainers = [];
    /// <summary>
    /// Each stage passed to RecordStage, replayed as virtual stages to storytellers that join
    /// later.
    /// </summary>
    private readonly HashSet<ushort> recordedStages = [];
    private readonly HashSet<uint> finalEnemyIds = [];
    /// <summary>
    /// Objective index mapped to the elapsedSeconds value at which its timer runs out.
    /// </summary>
    private readonly Dictionary<short, float> objectiveDeadlines = [];
    private bool firstWaveStarted, secondWaveStarted;
    private bool firstWaveThresholdReached, secondWaveThresholdReached;
    private bool firstWaveCleared,secondWaveCleared;
    private bool breachSequenceStarted;
    private bool siteInitialized;
    private bool clearTimerStarted;
    private bool lootRunStarted;
    private bool finalWaveStarted;
    private int unlockedContainerCount;
    private bool ending;
    /// <summary>
    /// Storyteller that set up the site; alias and enable helpers use it when no active participant
    /// remains.
    /// </summary>
    private StoryTeller.StoryTeller? siteDriver;
    /// <summary>
    /// Clock local to the event, summed from Tick deltas; objective deadlines are measured against
    /// it.
    /// </summary>
    private float elapsedSeconds;

    protected override Quests GenericQuestIndex => Quests.MTR05_Mother_Breach;
    protected override uint GenericQuestFormId => 435064;
    protected override IReadOnlyCollection<short> OpeningObjectives => Array.Empty<short>();
    /// <summary>
    /// Becomes false once ending is set, so timers and callbacks that fire after success or failure
    /// has begun do nothing.
    /// </summary>
    private bool CanAdvance => IsRunning && !ending;

    protected override void ConfigurePublicEvent()
    {
        ApplyDefaultEventQuestRadii();
        // Only the first alias whose name contains Event_Root counts; with no quest, no aliases or
        // no match, the type stays 0.
        rootRefType = getQuest?.RefAliases?.FirstOrDefault(alias =>
            alias.Name?.Contains("Event_Root", StringComparison.OrdinalIgnoreCase) == true)
            ?.AliasLocationRefType ?? 0;
    }

    protected override uint ResolvePublicEventRoot(QUST? quest)
    {
        if (quest is null || rootRefType == 0)
        {
            return base.ResolvePublicEventRoot(quest);
        }

        // Each candidate is a location that has a marker of the root ref type, paired with that
        // marker's reference.
        var candidates = worldState.DataService.GetAll<LCTN>()
            .Select(location => new
            {
                Location = location.FormID,
                Root = worldState.DataService.GetLocationRefTypeMarker(location.FormID, rootRefType)
            })
            .Where(value => value.Root != 0)
            .ToList();
        if (candidates.Count == 0)
        {
            return base.ResolvePublicEventRoot(quest);
        }

        // The trigger reference's position is the anchor; if it has none, the first peer with an
        // active actor stands in.
        var anchor = ReferencePosition(TriggerRefId);
        if (!anchor.HasValue)
        {
            var peer = worldState.ActorManager.GetPeers()
                .Select(peer => peer.ActiveActor)
                .FirstOrDefault(value => value is not null);
            if (peer is not null)
            {
                anchor = (peer.Position.X, peer.Position.Y, peer.Position.Z);
            }
        }

        // Without an anchor, the lowest location form id wins so the choice is stable. Otherwise
        // the nearest root wins, and roots with no position sort last.
        var selected = anchor is null
            ? candidates.OrderBy(value => value.Location).First()
            : candidates.OrderBy(value => DistanceSquared(ReferencePosition(value.Root), anchor)).First();
        selectedLocation = selected.Location;
        Logging.Write(LogLevel.INFO,
            "MTR05_Mother_Breach: selected dig-site LCTN 0x{0:X8}, root 0x{1:X8}, trigger 0x{2:X8}.",
            selectedLocation, selected.Root, TriggerRefId);
        // The chosen root marker is returned as the event root, and selectedLocation keeps its
        // location for binding.
        return EnsurePlacedReference(selected.Root);
    }

    /// <summary>
    /// If no participant exists yet, StartFirstWave returns at once and is tried again from
    /// OnStoryTellerJoined or Tick.
    /// </summary>
    protected override void OnPublicEventStarted()
    {
        RecordStage(15);
        StartFirstWave();
    }

    /// <summary>
    /// Binding runs for every joiner, but site setup runs only once: siteInitialized is set only
    /// after a location has been chosen.
    /// </summary>
    protected override void OnStoryTellerJoined(StoryTeller.StoryTeller storyteller)
    {
        BindSelectedLocation(storyteller);
        if (!siteInitialized)
        {
            InitializeSite(storyteller);
        }
        // Stages recorded before this storyteller joined are marked as virtual stages so its view
        // catches up.
        foreach (var stage in recordedStages)
        {
            storyteller.MarkVirtualStage(stage);
        }
        ReplayCurrentObjectives(storyteller);
        UpdateContainerText();
        if (!firstWaveStarted)
        {
            StartFirstWave();
        }
    }

    public override void Tick(float deltaTime)
    {
        // Negative deltas are clamped to zero so deadlines never move away.
        elapsedSeconds += MathF.Max(0f, deltaTime);
        base.Tick(deltaTime);
        if (!CanAdvance)
        {
            return;
        }

        // Both collections are copied with ToArray because OnWaveActorDied removes ids from them.
        // When the actor can't be found, the id is passed separately because actor may be null.
        foreach (var wave in waveActors.ToArray())
        {
            foreach (var entityId in wave.Value.ToArray())
            {
                if (!worldState.ActorManager.TryGetActor(entityId, out var actor) || actor.IsDead || actor.Deleted)
                {
                    OnWaveActorDied(wave.Key, actor, entityId);
                }
            }
            // Only waves that have spawned have an entry here. An empty set counts as cleared,
            // with stage 40 for Wave One and 41 for any other wave; OnWaveCleared ignores repeats.
            if (wave.Value.Count == 0)
            {
                OnWaveCleared(wave.Key,
                    wave.Key == "Wave One" ? (ushort)40 : (ushort)41);
            }
        }

        // The endless wave has no death callback, so it is polled here. Once all of its enemies
        // are gone, it is reset and started again after 5 seconds; the cleared callback in
        // StartFinalWave does the same, and whichever runs first resets finalWaveStarted so only
        // one restart happens.
        if (finalWaveStarted && finalEnemyIds.Count > 0 && finalEnemyIds.All(id =>
                !worldState.ActorManager.TryGetActor(id, out var actor) || actor.IsDead || actor.Deleted))
        {
            finalWaveStarted = false;
            finalEnemyIds.Clear();
            worldState.TimerService.CreateTimer(5d, _ =>
            {
                StartFinalWave();
            });
        }

        // These calls repeat the callback-driven transitions each tick, so a wave that failed to
        // start or a missed callback still moves the event on.
        if (!firstWaveStarted)
        {
            StartFirstWave();
        }
        if (firstWaveThresholdReached && !secondWaveStarted)
        {
            StartSecondWave();
        }
        if (!breachSequenceStarted && firstWaveCleared && secondWaveCleared)
        {
            BeginBreachSequence();
        }
    }

    /// <summary>
    /// The first active participant drives the encounter. firstWaveStarted holds
    /// StartEncounterWave's result, so a false return lets a later call try again. If the plan
    /// lacks the wave or its stages, the defaults are 40 for the end and 20 for the last spawn.
    /// </summary>
    private void StartFirstWave()
    {
        var driver = SharedStory?.ActiveParticipants.FirstOrDefault();
        if (!CanAdvance || driver is null || firstWaveStarted)
        {
            return;
        }
        var wave = driver.Plan.WaveById("Wave One");
        firstWaveStarted = driver.StartEncounterWave("Wave One", 0,
            actor => OnWaveActorDied("Wave One", actor),
            () => OnWaveCleared("Wave One", wave?.StageToSetAtEnd ?? 40),
            actors => OnWaveSpawned("Wave One", actors, wave?.StageToSetOnLastSpawn ?? 20));
    }

    /// <summary>
    /// Works the same way as the first wave, but once its enemies spawn it also starts the timed
    /// clear-enemies objective.
    /// </summary>
    private void StartSecondWave()
    {
        var driver = SharedStory?.ActiveParticipants.FirstOrDefault();
        if (!CanAdvance || driver is null || secondWaveStarted)
        {
            return;
        }
        var wave = driver.Plan.WaveById("Wave Two");
        secondWaveStarted = driver.StartEncounterWave("Wave Two", 0,
            actor => OnWaveActorDied("Wave Two", actor),
            () => OnWaveCleared("Wave Two", wave?.StageToSetAtEnd ?? 41),
            actors =>
            {
                OnWaveSpawned("Wave Two", actors, wave?.StageToSetOnLastSpawn ?? 21);
                BeginClearEnemiesObjective();
            });
    }

    /// <summary>
    /// Replaces the wave's id set with the ids of the spawned actors, skipping nulls, and adds them
    /// to the active and event-wide sets before targets are refreshed.
    /// </summary>
    private void OnWaveSpawned(string wave, IReadOnlyList<Actor> actors, ushort stage)
    {
        if (!CanAdvance)
        {
            return;
        }
        var ids = actors.Where(actor => actor is not null).Select(actor => actor.EntityId).ToHashSet();
        waveActors[wave] = ids;
        activeEnemyIds.UnionWith(ids);
        eventEnemyIds.UnionWith(ids);
        RecordStage(stage);
        RefreshEnemyTargets();
    }

    /// <summary>
    /// The id leaves activeEnemyIds in every case, but the rest runs only if the id was still in
    /// the wave's set. That way a death reported by both the callback and the Tick poll counts
    /// once.
    /// </summary>
    private void OnWaveActorDied(string wave, Actor? actor, uint missingEntityId = 0)
    {
        if (!CanAdvance)
        {
            return;
        }
        var entityId = actor?.EntityId ?? missingEntityId;
        activeEnemyIds.Remove(entityId);
        if (!waveActors.TryGetValue(wave, out var ids) || !ids.Remove(entityId))
        {
            return;
        }

        // Example: Wave One spawns 10 actors with a threshold of 3. The seventh death leaves 3, so
        // the threshold stage (from the plan, else 30) is recorded and Wave Two starts early. A
        // threshold of 0 fires only when every actor is dead.
        if (wave.Equals("Wave One", StringComparison.OrdinalIgnoreCase) &&
            !firstWaveThresholdReached && ids.Count <= WaveThreshold(wave))
        {
            firstWaveThresholdReached = true;
            RecordStage(WaveThresholdStage(wave, 30));
            StartSecondWave();
        }
        else if (wave.Equals("Wave Two", StringComparison.OrdinalIgnoreCase) && !secondWaveThresholdReached &&
            ids.Count <= WaveThreshold(wave))
        {
            secondWaveThresholdReached = true;
            RecordStage(WaveThresholdStage(wave, 31));
        }
        // Stage 35 marks that both waves reached their thresholds; RecordStage ignores it after
        // the first time.
        if (firstWaveThresholdReached && secondWaveThresholdReached)
        {
            RecordStage(35);
        }
        RefreshEnemyTargets();
    }

    /// <summary>
    /// A repeated clear for the same wave is ignored, so the wave callback and the Tick poll can
    /// both report it.
    /// </summary>
    private void OnWaveCleared(string wave, ushort stage)
    {
        if (!CanAdvance || (wave == "Wave One" ? firstWaveCleared : secondWaveCleared))
        {
            return;
        }
        RecordStage(stage);
        if (wave.Equals("Wave One", StringComparison.OrdinalIgnoreCase))
        {
            firstWaveCleared = true;
            // If Wave One is cleared without its threshold starting Wave Two, Wave Two starts
            // here.
            if (!secondWaveStarted)
            {
                StartSecondWave();
            }
        }
        else if (wave.Equals("Wave Two", StringComparison.OrdinalIgnoreCase))
        {
            secondWaveCleared = true;
        }
        if (firstWaveCleared && secondWaveCleared)
        {
            BeginBreachSequence();
        }
    }

    /// <summary>
    /// Reads the attackers-remaining threshold from the first participant's plan; negative values
    /// become 0, and a missing participant or wave gives 0.
    /// </summary>
    private int WaveThreshold(string wave) =>
        Math.Max(0, SharedStory?.ActiveParticipants.FirstOrDefault()?.Plan.WaveById(wave)?.AttackersRemainingThreshold
            ?? 0);

    /// <summary>
    /// A stage of 0 in the plan counts as unset, so the fallback is used.
    /// </summary>
    private ushort WaveThresholdStage(string wave, ushort fallback) =>
        SharedStory?.ActiveParticipants.FirstOrDefault()?.Plan.WaveById(wave)?.StageToSetOnThreshold is { } stage &&
        stage != 0
            ? stage
            : fallback;

    /// <summary>
    /// Records stages 25 and 26 and shows objective 25 with a countdown from its global, or 360
    /// seconds. If the breach hasn't begun when the timer fires, the event fails.
    /// </summary>
    private void BeginClearEnemiesObjective()
    {
        if (!CanAdvance || clearTimerStarted || SharedStory is null)
        {
            return;
        }
        clearTimerStarted = true;
        RecordStage(25);
        RecordStage(26);
        var timer = ObjectiveTimer(25, 6 * 60);
        SharedStory.ObjectiveBatch([4, 1], [25, 25], [1, 1], 0, true, StartObjectiveTimer(25, timer));
        RefreshEnemyTargets();
        worldState.TimerService.CreateTimer(timer, _ =>
        {
            if (CanAdvance && !breachSequenceStarted)
            {
                FailClearEnemies();
            }
        });
    }

    /// <summary>
    /// Completes the clear objective and turns on the klaxons. After the objective 45 countdown
    /// (default 15 seconds), the breach animation begins.
    /// </summary>
    private void BeginBreachSequence()
    {
        if (!CanAdvance || breachSequenceStarted || SharedStory is null)
        {
            return;
        }
        breachSequenceStarted = true;
        SharedStory.CompleteObjective(25);
        RecordStage(45);
        SetAliasCollectionEnabled("Klaxons", true);
        QueueSceneForAll("0045", "Loudspeaker");
        var timer = ObjectiveTimer(45, 15);
        SharedStory.ObjectiveBatch([4, 1], [45, 45], [1, 1], 0, true, StartObjectiveTimer(45, timer));
        worldState.TimerService.CreateTimer(timer, _ => BeginBreachAnimation());
    }

    /// <summary>
    /// The explosion plays 2 seconds in and the loot run starts 6 seconds in, both timed from stage
    /// 47.
    /// </summary>
    private void BeginBreachAnimation()
    {
        if (!CanAdvance || SharedStory is null)
        {
            return;
        }
        SharedStory.CompleteObjective(45);
        RecordStage(47);
        worldState.TimerService.CreateTimer(2.0, _ => PlayBreachExplosion());
        worldState.TimerService.CreateTimer(6.0, _ => BeginLootRun());
    }

    private void BeginLootRun()
    {
        if (!CanAdvance || SharedStory is null || lootRunStarted)
        {
            return;
        }
        lootRunStarted = true;
        RecordStage(50);
        SetAliasEnabled("Motherlode", true);
        SetAliasCollectionEnabled("Klaxons", false);
        QueueSceneForAll("0050", "Motherlode");
        // Example: 12 containers at 0.20 gives a batch size of ceil(2.4) = 3 and 4 batches. With
        // default intervals, objective 50 lasts 3 × 45 + 60 = 195 seconds. With no containers,
        // both the batch size and the batch count are 1.
        var batchSize = Math.Max(1, (int)MathF.Ceiling(containers.Count * BoundGlobal("MTR05_Breach_PercentContainersOpeningPerBatch", .20f)));
        var batchCount = Math.Max(1, (int)Math.Ceiling(containers.Count / (double)batchSize));
        var batchInterval = ObjectiveTimer(60, 45);
        var finalInterval = ObjectiveTimer(70, 60);
        SharedStory.ObjectiveBatch([4, 1], [50, 50], [1, 1], 0, true, StartObjectiveTimer(50, (batchCount - 1) * batchInterval + finalInterval));
        // The first batch unlocks immediately; later batches follow from UnlockContainerBatch's
        // own timer.
        UnlockContainerBatch(batchSize, batchInterval);

        // NextSingle lies in [0, 1), so the endless wave starts between 12 and just under 18.75
        // seconds after the loot run.
        var finalWaveDelay = 15f * (0.8f + Random.Shared.NextSingle() * 0.45f);
        worldState.TimerService.CreateTimer(finalWaveDelay, _ =>
        {
            StartFinalWave();
        });
    }

    /// <summary>
    /// Each call unlocks the next batchSize containers in list order and then schedules itself
    /// again after the interval, until every container is unlocked and the final countdown takes
    /// over.
    /// </summary>
    private void UnlockContainerBatch(int batchSize, float intervalSeconds)
    {
        if (!CanAdvance || SharedStory is null)
        {
            return;
        }
        var unlocked = containers.Skip(unlockedContainerCount).Take(batchSize).ToList();
        foreach (var container in unlocked)
        {
            UnlockAndPopulateContainer(container);
        }
        unlockedContainerCount += unlocked.Count;
        UpdateContainerText();
        var driver = SharedStory.ActiveParticipants.FirstOrDefault();
        if (unlocked.Count > 0 && driver is not null)
        {
            var unlockedAlias = driver.AliasNamed("UnlockedContainers");
            if (unlockedAlias != uint.MaxValue)
            {
                // Only the first container of the batch fills the UnlockedContainers alias.
                SharedStory.FillAlias(unlockedAlias, unlocked[0], unlocked[0]);
            }
        }
        // With no containers left, the final countdown starts on this call and no further batch
        // timer is scheduled.
        if (unlockedContainerCount >= containers.Count)
        {
            BeginFinalCountdown();
            return;
        }
        QueueSceneForAll("0060", "Motherlode");
        SharedStory.ObjectiveBatch([4, 1], [60, 60], [1, 1], 0, true, StartObjectiveTimer(60, intervalSeconds));
        // When the interval ends, objective 60 is completed before the next batch, which shows it
        // again with a new timer.
        worldState.TimerService.CreateTimer(intervalSeconds, _ =>
        {
            if (!CanAdvance)
            {
                return;
            }
            SharedStory?.CompleteObjective(60);
            UnlockContainerBatch(batchSize, intervalSeconds);
        });
    }

    /// <summary>
    /// Stage 70 marks the last phase; after objective 70's timer (default 60 seconds), the breach
    /// completes.
    /// </summary>
    private void BeginFinalCountdown()
    {
        if (!CanAdvance || SharedStory is null)
        {
            return;
        }
        RecordStage(70);
        var finalInterval = ObjectiveTimer(70, 60);
        SharedStory.ObjectiveBatch([4, 1], [70, 70], [1, 1], 0, true, StartObjectiveTimer(70, finalInterval));
        QueueSceneForAll("0070", "Motherlode");
        worldState.TimerService.CreateTimer(finalInterval, _ => CompleteBreach());
    }

    /// <summary>
    /// ending is set first so every pending timer and callback stops. The loot objectives complete,
    /// and the event finishes 6 seconds later.
    /// </summary>
    private void CompleteBreach()
    {
        if (!CanAdvance || SharedStory is null)
        {
            return;
        }
        ending = true;
        SharedStory.CompleteObjective(50);
        SharedStory.CompleteObjective(70);
        RecordStage(100);
        RecordStage(101);
        QueueSceneForAll("0100", "Motherlode");
        worldState.TimerService.CreateTimer(6.0, _ => FinishEvent());
    }

    /// <summary>
    /// Checks IsRunning rather than CanAdvance because ending is already true by the time this
    /// timer fires.
    /// </summary>
    private void FinishEvent()
    {
        if (!IsRunning || SharedStory is null)
        {
            return;
        }
        ShutdownSite();
        DespawnRemainingEnemies();
        RecordStage(200);
        SharedStory.PaysStageRewards = true;
        SharedStory.CompleteQuest();
        IsRunning = false;
        ReadyForCleanUp = true;
    }

    /// <summary>
    /// Sets ending, fails objective 25 and plays the failure scene. After 6 seconds it records
    /// stage 305, clears the site and enemies, and fails the quest.
    /// </summary>
    private void FailClearEnemies()
    {
        if (!CanAdvance || SharedStory is null)
        {
            return;
        }
        ending = true;
        RecordStage(300);
        RecordStage(101);
        SharedStory.FailObjective(25);
        QueueSceneForAll("0300", "Loudspeaker");
        worldState.TimerService.CreateTimer(6.0, _ =>
        {
            if (!IsRunning || SharedStory is null)
            {
                return;
            }
            RecordStage(305);
            ShutdownSite();
            DespawnRemainingEnemies();
            SharedStory.FailQuest();
            IsRunning = false;
            ReadyForCleanUp = true;
        });
    }

    /// <summary>
    /// The base handler always runs. An activation counts as opening a container only for a
    /// container unlocked during the loot run, and HashSet.Add counts each container once.
    /// </summary>
    public override void HandleActivation(TesObject tesObject, Actor? interactingActor = null)
    {
        base.HandleActivation(tesObject, interactingActor);
        if (tesObject is null || !CanOpenContainer(tesObject.EntityId))
        {
            return;
        }
        if (openedContainers.Add(tesObject.EntityId))
        {
            UpdateContainerText();
        }
    }

    /// <summary>
    /// Binds the chosen location to the location alias named ChosenLoc, or else to the first
    /// location alias. It then fills each ref alias tied to that location alias with the chosen
    /// site's marker of its ref type, skipping 0 and uint.MaxValue results.
    /// </summary>
    private void BindSelectedLocation(StoryTeller.StoryTeller storyteller)
    {
        if (storyteller is null || selectedLocation == 0)
        {
            return;
        }
        var locationAlias = storyteller.Definition.LocAliases.FirstOrDefault(alias => alias.Name?.Contains("ChosenLoc", StringComparison.OrdinalIgnoreCase) == true)?.Id
            ?? storyteller.Definition.LocAliases.FirstOrDefault()?.Id ?? uint.MaxValue;
        if (locationAlias != uint.MaxValue)
        {
            storyteller.Plan.SetLocationFor(locationAlias, selectedLocation);
        }
        foreach (var reference in storyteller.Definition.RefAliases
            .Where(alias => alias.AliasReference == (int)locationAlias && alias.AliasLocationRefType is not null and not 0))
        {
            var resolved = worldState.DataService.GetLocationRefTypeMarker(selectedLocation, reference.AliasLocationRefType!.Value);
            if (resolved != 0 && resolved != uint.MaxValue)
            {
                SharedStory!.FillAlias(reference.Id, resolved, resolved);
            }
        }
    }

    /// <summary>
    /// Container lists are read through the driver's location collections. Standard containers are
    /// deduplicated, and rare ones are added after them only if not already listed, so a rare
    /// container that is also standard keeps its earlier place.
    /// </summary>
    private void InitializeSite(StoryTeller.StoryTeller driver)
    {
        if (driver is null || selectedLocation == 0)
        {
            return;
        }
        siteInitialized = true;
        siteDriver = driver;
        var containersAlias = driver.AliasNamed("Containers");
        containers.AddRange(driver.LocationCollectionReferences(containersAlias).Distinct());
        var rareAlias = driver.AliasNamed("RareContainers");
        rareContainers.UnionWith(driver.LocationCollectionReferences(rareAlias));
        containers.AddRange(rareContainers.Where(reference => !containers.Contains(reference)));

        // Placed references whose alias name contains Container, Motherlode or Klaxon start
        // disabled until their phase turns them on; every other aliased reference is enabled.
        foreach (var alias in driver.Definition.RefAliases.Where(alias =>
            alias.AliasLocationRefType is not null and not 0))
        {
            foreach (var reference in worldState.DataService.GetLocationRefTypeMarkers(
                selectedLocation, [alias.AliasLocationRefType!.Value]))
            {
                var enabled = !(alias.Name?.Contains("Container", StringComparison.OrdinalIgnoreCase) == true ||
                    alias.Name?.Contains("Motherlode", StringComparison.OrdinalIgnoreCase) == true ||
                    alias.Name?.Contains("Klaxon", StringComparison.OrdinalIgnoreCase) == true);
                SetPlacedEnabled(reference, enabled);
            }
        }
        UpdateContainerText();
    }

    /// <summary>
    /// Shows a joining storyteller the objective for the current phase with the time left on its
    /// stored deadline. During the loot run before stage 70, it also shows the batch timer for
    /// objective 60.
    /// </summary>
    private void ReplayCurrentObjectives(StoryTeller.StoryTeller storyteller)
    {
        if (storyteller is null || ending)
        {
            return;
        }
        if (clearTimerStarted && !breachSequenceStarted)
        {
            storyteller.SetObjectiveBatch([4, 1], [25, 25], [1, 1], 0, true, RemainingObjectiveTime(25));
        }
        else if (breachSequenceStarted && !lootRunStarted)
        {
            storyteller.SetObjectiveBatch([4, 1], [45, 45], [1, 1], 0, true, RemainingObjectiveTime(45));
        }
        else if (lootRunStarted && recordedStages.Contains(70))
        {
            storyteller.SetObjectiveBatch([4, 1], [70, 70], [1, 1], 0, true, RemainingObjectiveTime(70));
        }
        else if (lootRunStarted)
        {
            storyteller.SetObjectiveBatch([4, 1], [50, 50], [1, 1], 0, true, RemainingObjectiveTime(50));

        }
        if (lootRunStarted && !recordedStages.Contains(70) && !ending)
        {
            storyteller.SetObjectiveBatch([4, 1], [60, 60], [1, 1], 0, true, RemainingObjectiveTime(60));

        }
        // Enemy and container targets are set even when ending stops the objective replay above.
        storyteller.SetObjectiveTargetReferences(25, activeEnemyIds);
        RefreshContainerTargets(storyteller);
    }

    /// <summary>
    /// Every participant gets all active enemies as objective 25 targets. The ActiveEnemies alias
    /// gets only one of them, and none while the set is empty.
    /// </summary>
    private void RefreshEnemyTargets()
    {
        foreach (var participant in SharedStory?.ActiveParticipants ?? Enumerable.Empty<StoryTeller.StoryTeller>())
        {
            participant.SetObjectiveTargetReferences(25, activeEnemyIds);
        }
        var driver = SharedStory?.ActiveParticipants.FirstOrDefault();
        if (driver is null || activeEnemyIds.Count == 0)
        {
            return;
        }
        var enemyAlias = driver.AliasNamed("ActiveEnemies");
        if (enemyAlias != uint.MaxValue)
        {
            SharedStory!.FillAlias(enemyAlias, activeEnemyIds.First());
        }
    }

    /// <summary>
    /// Runs only during the loot run and while no endless wave is active. The spawn callback
    /// replaces finalEnemyIds; the cleared callback resets the wave and schedules a restart 5
    /// seconds later.
    /// </summary>
    private void StartFinalWave()
    {
        if (!CanAdvance || !lootRunStarted || finalWaveStarted)
        {
            return;
        }
        var driver = SharedStory?.ActiveParticipants.FirstOrDefault();
        if (driver is null)
        {
            return;
        }
        finalWaveStarted = driver.StartEncounterWave("Endless Wave", 0, null,
            () =>
            {
                if (!finalWaveStarted)
                {
                    return;
                }
                finalWaveStarted = false;
                finalEnemyIds.Clear();
                if (CanAdvance && lootRunStarted)
                {
                    worldState.TimerService.CreateTimer(5.0, _ =>
                    {
                        StartFinalWave();
                    });
                }
            },
            actors =>
            {
                finalEnemyIds.Clear();
                finalEnemyIds.UnionWith(actors.Where(actor => actor is not null).Select(actor => actor.EntityId));
                eventEnemyIds.UnionWith(finalEnemyIds);
                var finalAlias = driver.AliasNamed("FinalEnemies");
                var sample = actors.FirstOrDefault();
                if (finalAlias != uint.MaxValue && sample is not null)
                {
                    SharedStory!.FillAlias(finalAlias, sample.EntityId);
                }
            });
    }

    /// <summary>
    /// Turns off the klaxons, the motherlode and every container, whether or not it was unlocked.
    /// </summary>
    private void ShutdownSite()
    {
        SetAliasCollectionEnabled("Klaxons", false);
        SetAliasEnabled("Motherlode", false);
        foreach (var container in containers)
        {
            SetPlacedEnabled(container, false);
        }
    }

    /// <summary>
    /// Only living, undeleted actors are marked dead; both id sets are cleared afterwards, so a
    /// second call has nothing to do.
    /// </summary>
    private void DespawnRemainingEnemies()
    {
        foreach (var entityId in eventEnemyIds.ToArray())
        {
            if (worldState.ActorManager.TryGetActor(entityId, out var actor) &&
                actor is not null && !actor.IsDead && !actor.Deleted)
            {
                actor.SetDead("Breach and Clear ended");
            }
        }
        eventEnemyIds.Clear();
        activeEnemyIds.Clear();
    }

    /// <summary>
    /// The container's inventory is removed and created again so leftover items are gone before the
    /// loot is rolled. Rare containers stay locked; standard ones are unlocked.
    /// </summary>
    private void UnlockAndPopulateContainer(uint container)
    {
        SetPlacedEnabled(container, true);
        worldState.Inventories.RemoveContainer(container);
        worldState.Inventories.CreateContainer(container, false);
        if (!rareContainers.Contains(container))
        {
            worldState.ObjectManager[container]?.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(state =>
            {
                state.Locked = false;
                state.LockLevel = LockLevel.Unlocked;
            });
        }
        var actor = SharedStory?.ActiveParticipants.FirstOrDefault()?.OwnerActor;
        // Item level comes from the first participant's owner, or level 1 when no such session
        // exists.
        var level = Actor.NormalizePlayerLevel(actor?.Session?.PlayerSession?.Level ?? 1);
        var rare = rareContainers.Contains(container);
        var rareChance = BoundGlobal("MTR05_Breach_RareItemPercentChance", .25f);
        var fillChance = BoundGlobal("MTR05_Breach_ChanceStandardContainerFilled", .85f);
        // With the defaults, a rare container rolls 25% for the rare list. Otherwise, and for
        // every standard container, there is an 85% roll for the standard list; if both rolls
        // fail, the container stays empty.
        var lootList =
            rare && Random.Shared.NextDouble() <= rareChance
                ? BoundForm("LLI_MTR05_MotherlodeContainer_Rare")
                : Random.Shared.NextDouble() <= fillChance ? BoundForm("LLI_MTR05_MotherlodeContainer") : 0u;
        if (lootList != 0 && worldState.DataService.Get<LVLI>(lootList) is { } lvli)
        {
            worldState.Inventories.ProcessLeveledItemList(lvli, container, level);
        }
        // The rare weapon roll is separate from the loot-list roll above, so a rare container can
        // get both.
        if (rare && Random.Shared.NextDouble() <= rareChance)
        {
            var rareWeaponList = BoundForm("LL_MTR05_RareWeapon");
            if (rareWeaponList != 0 && worldState.DataService.Get<LVLI>(rareWeaponList) is { } rareWeapon)
            {
                worldState.Inventories.ProcessLeveledItemList(rareWeapon, container, level);
            }
        }
    }

    /// <summary>
    /// The explosion needs both a marker position and a bound explosion form. The motherlode is
    /// enabled even when the explosion is skipped.
    /// </summary>
    private void PlayBreachExplosion()
    {
        if (!CanAdvance)
        {
            return;
        }
        var driver = SharedStory?.ActiveParticipants.FirstOrDefault();
        if (driver is null)
        {
            return;
        }
        var markerAlias = driver.AliasNamed("BreachExplosionMarker");
        var marker = driver.GetAliasEntityId(markerAlias);
        var markerPosition = ReferencePosition(marker);
        var explosion = BoundForm("MTR05_MotherlodeBreachExplosion");
        if (markerPosition.HasValue && explosion != 0)
        {
            worldState.CreateExplosion(marker, WorldStateService.Appalachia, explosion,
                new Vector3(markerPosition.Value.X, markerPosition.Value.Y, markerPosition.Value.Z));
        }
        SetAliasEnabled("Motherlode", true);
    }

    /// <summary>
    /// A missing alias becomes reference 0, which SetPlacedEnabled ignores.
    /// </summary>
    private void SetAliasEnabled(string name, bool enabled)
    {
        var driver = SharedStory?.ActiveParticipants.FirstOrDefault() ?? siteDriver;
        if (driver is null)
        {
            return;
        }
        var alias = driver.AliasNamed(name);
        var reference = alias == uint.MaxValue ? 0 : driver.GetAliasEntityId(alias);
        SetPlacedEnabled(reference, enabled);
    }

    private void SetAliasCollectionEnabled(string name, bool enabled)
    {
        var driver = SharedStory?.ActiveParticipants.FirstOrDefault() ?? siteDriver;
        if (driver is null)
        {
            return;
        }
        foreach (var reference in driver.LocationCollectionReferences(driver.AliasNamed(name)))
        {
            SetPlacedEnabled(reference, enabled);
        }
    }

    /// <summary>
    /// 0 and uint.MaxValue stand for unresolved references and are skipped; the change goes through
    /// the first participant, or siteDriver if none is left.
    /// </summary>
    private void SetPlacedEnabled(uint reference, bool enabled)
    {
        if (reference == 0 || reference == uint.MaxValue)
        {
            return;
        }
        var driver = SharedStory?.ActiveParticipants.FirstOrDefault() ?? siteDriver;
        if (driver is null)
        {
            return;
        }
        driver.SetPlacedReferenceEnabled(reference, enabled);
    }

    /// <summary>
    /// Each participant queues the scene with its own speaker alias.
    /// </summary>
    private void QueueSceneForAll(string sceneTerm, string speakerName)
    {
        foreach (var participant in SharedStory?.ActiveParticipants ?? Enumerable.Empty<StoryTeller.StoryTeller>())
        {
            participant.TryQueueSimpleScene(sceneTerm, participant.AliasNamed(speakerName));
        }
    }

    /// <summary>
    /// Only the first unlockedContainerCount entries of containers can be opened, and only while
    /// the loot run is active and the event isn't ending.
    /// </summary>
    internal bool CanOpenContainer(uint entityId) =>
        CanAdvance && lootRunStarted && containers.Take(unlockedContainerCount).Contains(entityId);

    /// <summary>
    /// remaining is a lazy query, so each objective reads openedContainers at the moment it is
    /// used.
    /// </summary>
    private void RefreshContainerTargets(StoryTeller.StoryTeller storyteller)
    {
        var remaining = containers.Take(unlockedContainerCount).Where(id => !openedContainers.Contains(id));
        storyteller.SetObjectiveTargetReferences(50, remaining);
        storyteller.SetObjectiveTargetReferences(70, remaining);
    }

    /// <summary>
    /// Example: with elapsedSeconds at 100 and 360 seconds, the deadline becomes 460 and 360000
    /// milliseconds are returned for the objective display.
    /// </summary>
    internal uint StartObjectiveTimer(short objective, float seconds)
    {
        objectiveDeadlines[objective] = elapsedSeconds + seconds;
        return ToMilliseconds(seconds);
    }

    /// <summary>
    /// Continuing that example, at 400 elapsed this returns 60000. A deadline that has passed, or
    /// no deadline at all, gives 0.
    /// </summary>
    internal uint RemainingObjectiveTime(short objective)
    {
        return objectiveDeadlines.TryGetValue(objective, out var deadline)
            ? ToMilliseconds(deadline - elapsedSeconds)
            : 0;
    }

    /// <summary>
    /// Text variable 0 is the total number of containers; variable 1 is the number unlocked but not
    /// yet opened, never below 0. Container targets are refreshed for each participant before the
    /// HUD update.
    /// </summary>
    private void UpdateContainerText()
    {
        var values = new List<TextVarVal>
        {
            new() { Id = 0, Value = containers.Count },
            new() { Id = 1, Value = Math.Max(0, unlockedContainerCount - openedContainers.Count) }
        };
        var participants = SharedStory?.ActiveParticipants ?? Enumerable.Empty<StoryTeller.StoryTeller>();
        foreach (var participant in participants)
        {
            RefreshContainerTargets(participant);
        }
        SharedStory?.SetTextVariables(values);
        SharedStory?.RefreshHud(SharedStory.CurrentStage, 0, values);
    }

    /// <summary>
    /// Stage 0 and repeats are ignored. A stage below the current one is marked virtual on each
    /// participant instead of moving the quest stage back. Each recorded stage is also added to the
    /// base currentStage list once.
    /// </summary>
    private void RecordStage(ushort stage)
    {
        if (stage == 0 || SharedStory is null || !recordedStages.Add(stage))
        {
            return;
        }
        if (stage >= SharedStory.CurrentStage)
        {
            SharedStory.SetStage(stage);
        }
        else
        {
            foreach (var participant in SharedStory.ActiveParticipants)
            {
                participant.MarkVirtualStage(stage);
            }
        }
        if (!currentStage.Contains(stage))
        {
            currentStage.Add(stage);
        }
    }

    private uint BoundForm(string name) => SharedStory?.ActiveParticipants.FirstOrDefault()?.BoundForm(name) ?? 0u;

    /// <summary>
    /// Values above 1 are read as percentages, so 25 becomes 0.25; negative values become 0. A
    /// missing form or global gives the fallback.
    /// </summary>
    private float BoundGlobal(string name, float fallback)
    {
        var form = BoundForm(name);
        var value = form == 0 ? fallback : worldState.DataService.Get<GLOB>(form)?.Fltv ?? fallback;
        return value > 1f ? value / 100f : MathF.Max(0f, value);
    }

    /// <summary>
    /// Uses the objective's timer global when it exists and is positive, otherwise the fallback in
    /// seconds.
    /// </summary>
    private float ObjectiveTimer(short objective, float fallback)
    {
        var globForm = getQuest?.Objectives?.FirstOrDefault(value => value.Index == objective)?.QOTM_Glob ?? 0u;
        var glob = globForm == 0 ? null : worldState.DataService.Get<GLOB>(globForm);
        return glob is not null && glob.Fltv > 0 ? glob.Fltv : fallback;
    }

    /// <summary>
    /// Negative seconds become 0, and the result is clamped to the uint range; for example, 2.5
    /// seconds gives 2500.
    /// </summary>
    private static uint ToMilliseconds(float seconds) =>
        (uint)Math.Clamp(MathF.Round(MathF.Max(0, seconds) * 1000f), 0f, uint.MaxValue);

    /// <summary>
    /// The form record's position is tried first, then the live object's; a reference of 0 or one
    /// found in neither gives null.
    /// </summary>
    private (float X, float Y, float Z)? ReferencePosition(uint reference)
    {
        if (reference != 0 && worldState.DataService.Get<REFR>(reference) is { Position.Length: >= 3 } refr)
        {
            return (refr.Position[0], refr.Position[1], refr.Position[2]);
        }
        if (reference != 0 && worldState.ObjectManager.TryGet(reference, out var tesObject) && tesObject is not null)
        {
            return (tesObject.Position.X, tesObject.Position.Y, tesObject.Position.Z);
        }
        return null;
    }

    /// <summary>
    /// A missing position on either side gives double.MaxValue, so candidates without a position
    /// sort after every located one.
    /// </summary>
    private static double DistanceSquared((float X, float Y, float Z)? left, (float X, float Y, float Z)? right)
    {
        if (left is null || right is null)
        {
            return double.MaxValue;
        }
        double dx = left.Value.X - right.Value.X;
        double dy = left.Value.Y - right.Value.Y;
        double dz = left.Value.Z - right.Value.Z;
        return dx * dx + dy * dy + dz * dz;
    }
}
