/*
 * Runs a timed public event in which players start the activity by activating one alias, send
 * robots to work, gather and place table items, and keep enemy waves out of a room. The engine
 * drives it through the ConfigurePublicEvent, OnPublicEventStarted, OnStoryTellerJoined, Tick and
 * HandleActivation overrides. All progress lives in fields and is pushed to players through
 * SharedStory, the shared story state that applies objectives, stages and HUD updates to every
 * participant. The first active participant also spawns waves, resolves aliases and hosts placed
 * visuals. A late joiner is caught up by ReplayState. The event ends once, through either
 * EndActivity or FailEvent, guarded by the ending and ended flags.
 */
using Server76.Common;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.EventQuestsContainer;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Quests = Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests;

namespace Server76.Logic.QuestsContainer;

public sealed class MTNM04_Guest : GenericPublicEventQuest
{
    protected override Quests  GenericQuestIndex => Quests.MTNM04;
    protected override uint     GenericQuestFormId => 0x4E257;
    protected override IReadOnlyCollection<short> OpeningObjectives => [];

    /// <summary>
    /// Reads all tuning from the quest's controller script properties. The controller must be
    /// assigned before any IntProperty, FloatProperty, FormProperty or AliasProperty call, because
    /// Property looks up names on it. ReadRobotData must run before the fallback maximum is
    /// computed, because that fallback uses robots.Count.
    /// </summary>
    protected override void ConfigurePublicEvent()
    {
        ApplyDefaultEventQuestRadii();
        controller = QuestScript("MTNM04QuestScript");
        billingsleyAlias = AliasProperty("Billingsley");
        radioAlias = AliasProperty("RadioTransmitter");
        roomTriggerAlias = AliasProperty("RoomTrigger");
        tablesAlias = AliasProperty("Tables");
        placesettingMarkersAlias = AliasProperty("PlacesettingMarkers");
        centerpieceMarkersAlias = AliasProperty("CenterpieceMarkers");
        staticPlacesettingsAlias = AliasProperty("StaticPlacesettings");
        staticCenterpiecesAlias = AliasProperty("StaticCenterpieces");
        robotsSentToWorkAlias = AliasProperty("RobotsSentToWork");
        speakObjective = (short)IntProperty("SpeakToBillingsleyObjective");
        approvalObjective = (short)IntProperty("ApprovalRatingObjective");
        robotsObjective = (short)IntProperty("RobotsBackToWorkObjective");
        gatherObjective = (short)IntProperty("GatherObjective");
        placesettingsObjective = (short)IntProperty("PlacesettingsPlacedObjective");
        centerpiecesObjective = (short)IntProperty("CenterpiecesPlacedObjective");
        undesirableObjective = (short)IntProperty("UndesirabledBreachedObjective");
        activityStartStage = (ushort)IntProperty("ActivityStartStage");
        robotStageDone = (ushort)IntProperty("RobotStageDone");
        placesettingsDoneStage = (ushort)IntProperty("PlacesettingsDoneStage");
        centerpiecesDoneStage = (ushort)IntProperty("CenterpiecesDoneStage");
        wave1Stage = (ushort)IntProperty("Wave1Stage");
        betweenWaves1Stage = (ushort)IntProperty("BetweenWaves1_2Stage");
        wave2Stage = (ushort)IntProperty("Wave2Stage");
        betweenWaves2Stage = (ushort)IntProperty("BetweenWaves2_3Stage");
        wave3Stage = (ushort)IntProperty("Wave3Stage");
        earlyCompletionStage = (ushort)IntProperty("EarlyCompletionStage");
        timeRunningOutStage = (ushort)IntProperty("TimeRunningOutStage");
        activityDoneStage = (ushort)IntProperty("ActivityDoneStage");
        successStage = (ushort)IntProperty("SuccessStage");
        failureStage = (ushort)IntProperty("FailureStage");
        placesettingActivator = FormProperty("MTNM04_Placesetting_Activator");
        centerpieceActivator = FormProperty("MTNM04_Centerpiece_Activator");
        placesettingItem = FormProperty("MTNM04_Placesetting");
        centerpieceItem = FormProperty("MTNM04_Centerpiece");
        rewardPointsGlobal = FormProperty("MTNM04_RewardPointsMax");
        phase2DelaySeconds = FloatProperty("StartPhase2TimerLength", 30f);
        betweenWavesSeconds = FloatProperty("BetweenWavesTimerLength", 90f);
        timeRunningOutSeconds = FloatProperty("TimeRunningOutTimerLength", 540f);
        // The total event length comes from the quest's timer-length global. It falls back to 720
        // seconds when the global is missing or not positive.
        eventDurationSeconds = GlobalValue(getQuest?.QTLM_TimerLengthMax_GLOB ?? 0u, 720f);
        rewardPoints = IntProperty("iRewardPoints", 5);
        rewardPointsMax = Math.Max(rewardPoints, (int)MathF.Round(GlobalValue(rewardPointsGlobal, 0f)));
        ReadRobotData();
        placesettingsRequired = CollectionInitialCount(staticPlacesettingsAlias);
        centerpiecesRequired = CollectionInitialCount(staticCenterpiecesAlias);
        // When no usable maximum global exists, the cap becomes the starting points plus one point
        // per possible gain. For example, 5 starting points, 3 robots, 8 place settings and 2
        // centerpieces give a cap of 18.
        if (rewardPointsMax <= rewardPoints)
            rewardPointsMax = rewardPoints + robots.Count + placesettingsRequired + centerpiecesRequired;
    }

    protected override void OnPublicEventStarted()
    {
        // The talk objective is shown with a countdown. Tick fails the event if nobody starts the
        // activity within that time, which defaults to 300 seconds.
        RecordStage(startStage);
        DisplayObjective(speakObjective, ObjectiveTimer(speakObjective, 300f));
    }

    protected override void OnStoryTellerJoined(StoryTeller.StoryTeller storyteller)
    {
        if (storyteller is null)
            return;
        // Aliases are filled from this participant's plan and copied into the shared story, so
        // later joiners see the same entities.
        FillAndShare(storyteller, billingsleyAlias);
        FillAndShare(storyteller, radioAlias);
        FillAndShare(storyteller, roomTriggerAlias);
        FillAndShare(storyteller, tablesAlias);
        // The site, with its robots, hidden table visuals and pickups, is set up once by whichever
        // participant joins first.
        if (!siteInitialized)
            InitializeSite(storyteller);
        ReplayState(storyteller);
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);
        // Once ending has begun, no timer may fire another phase, so the method returns early.
        if (!IsRunning || ended || ending)
            return;
        if (!activityStarted)
        {
            startElapsed += deltaTime;
            // Before the activity starts, only the talk countdown runs. If it expires, the event
            // fails at the first stage whose log text mentions both terms. If no stage matches,
            // FailEvent falls back to failureStage.
            if (startElapsed >= ObjectiveTimer(speakObjective, 300f))
                FailEvent(StageMentioning("did not talk", "Billingsley"));
            return;
        }
        eventElapsed += deltaTime;
        if (!phase2Started && eventElapsed >= phase2DelaySeconds)
            BeginPhaseTwo();
        // The time-running-out phase starts at the earlier of its own timer and the full duration.
        // With the defaults of 540 and 720 seconds, it starts at 540.
        if (!timeRunningOut && eventElapsed >= Math.Min(timeRunningOutSeconds, eventDurationSeconds))
            BeginTimeRunningOut();
        if (eventElapsed >= eventDurationSeconds)
        {
            EndActivity();
            return;
        }
        // Polls the room roughly once per second. The counter resets to zero rather than carrying
        // over the remainder, and UpdateUndesirablesInRoom counts each poll as exactly one second.
        roomPollElapsed += deltaTime;
        if (roomPollElapsed >= 1f)
        {
            roomPollElapsed = 0f;
            UpdateUndesirablesInRoom();
        }
    }

    /// <summary>
    /// Activations are matched in a fixed order: the starting alias, then robots, then spawned
    /// pickups, then tables. Anything unmatched goes to the base class. Only actors belonging to an
    /// active participant are handled.
    /// </summary>
    public override void HandleActivation(TesObject tesObject, Actor? interactingActor = null)
    {
        if (tesObject is null || interactingActor is null || ended || ending)
            return;
        var storyteller = Participant(interactingActor);
        if (storyteller is null)
            return;
        if (!activityStarted && MatchesAlias(storyteller, billingsleyAlias, tesObject.EntityId))
        {
            storyteller.TryQueueAuthoredScene("Billingsley_IntroScene");
            BeginActivity();
            return;
        }
        var robot = robots.FirstOrDefault(value => value.EntityId == tesObject.EntityId);
        // Robots respond only after the activity has started and only while alive. SendRobotToWork
        // ignores repeat activations of a robot already sent.
        if (activityStarted && robot is not null && !deadRobots.Contains(robot.Alias))
        {
            SendRobotToWork(robot);
            return;
        }
        // A spawned pickup gives the interacting actor one unit of its mapped item and is then
        // despawned. Removing it from the map first stops a second activation from granting the
        // item again.
        if (pickupItems.Remove(tesObject.EntityId, out var itemForm))
        {
            worldState.Inventories.AddItem(interactingActor.EntityId, itemForm, 1);
            worldState.ObjectManager.RemoveObject(tesObject.EntityId, tesObject.ResourceId, tesObject.ReferenceFormID);
            return;
        }
        // Tables accept items only after phase two has begun, which is when the gather objectives
        // appear.
        if (phase2Started && storyteller.CollectionAliasMatches(tablesAlias, tesObject.EntityId))
        {
            SetTable(interactingActor);
            return;
        }
        base.HandleActivation(tesObject, interactingActor);
    }

    /// <summary>
    /// Starts the timed part of the event. Setting activityStarted switches Tick from the talk
    /// countdown to the event clock. The HUD is then refreshed with the full remaining time.
    /// </summary>
    private void BeginActivity()
    {
        if (activityStarted || SharedStory is null)
            return;
        activityStarted = true;
        CompleteObjective(speakObjective);
        RecordStage(activityStartStage);
        DisplayObjective(approvalObjective);
        DisplayObjective(robotsObjective);
        UpdateTextVariables();
        UpdateProgress(approvalObjective, rewardPoints, rewardPointsMax);
        UpdateProgress(robotsObjective, sentRobots.Count, robots.Count);
        RefreshRobotTargets();
        QueuePaScene("EventStartScene");
        SharedStory.RefreshHud(activityStartStage, RemainingMilliseconds());
    }

    /// <summary>
    /// Runs once, phase2DelaySeconds after the activity starts. It shows the gathering objectives
    /// at their current counts and starts the chain of normal waves.
    /// </summary>
    private void BeginPhaseTwo()
    {
        if (phase2Started || !activityStarted || SharedStory is null)
            return;
        phase2Started = true;
        RecordStage(robotStageDone);
        DisplayObjective(gatherObjective);
        DisplayObjective(placesettingsObjective);
        DisplayObjective(centerpiecesObjective);
        UpdateProgress(placesettingsObjective, placesettingsPlaced, placesettingsRequired);
        UpdateProgress(centerpiecesObjective, centerpiecesPlaced, centerpiecesRequired);
        QueuePaScene("Phase2Scene");
        StartNormalWaves();
    }

    private void SendRobotToWork(RobotDatum robot)
    {
        // The Add result deduplicates, so each robot earns at most one point. Points never exceed
        // rewardPointsMax.
        if (robot is null || !sentRobots.Add(robot.Alias))
            return;
        rewardPoints = Math.Min(rewardPointsMax, rewardPoints + 1);
        // When the sent-to-work alias defines AI packages, they are given to the robot and merged
        // without duplicates into its spawn packages. The robot is tagged with this quest and the
        // activity stage, and its AI then re-evaluates its packages.
        if (worldState.ActorManager.TryGetActor(robot.EntityId, out var npc)
            && getQuest.RefAliases.FirstOrDefault(value => value.Id == robotsSentToWorkAlias)?.Packages is { Count: > 0 } packages)
        {
            npc.QuestAliasPackages = packages.ToList();
            npc.SpawnPackages = (npc.SpawnPackages ?? []).Concat(packages).Distinct().ToList();
            npc.OwningQuestFormId = questFormID;
            npc.OwningQuestStage = activityStartStage;
            npc.AI?.ReevaluatePackages(npc.SpawnPackages);
        }
        StartRobotEncounter(robot);
        UpdateTextVariables();
        UpdateProgress(robotsObjective, sentRobots.Count, robots.Count);
        UpdateProgress(approvalObjective, rewardPoints, rewardPointsMax);
        RefreshRobotTargets();
        QueuePaScene("RobotArrivedScene");
        // Dead robots count toward finishing the robot objective. For example, with 3 robots, 2
        // sent and 1 dead, the objective completes.
        if (robots.Count > 0 && sentRobots.Count + deadRobots.Count >= robots.Count)
        {
            CompleteObjective(robotsObjective);
            RecordStage(robotStageDone);
            CheckPreparationComplete();
        }
    }

    /// <summary>
    /// Each table activation places one item. Place settings take priority, and centerpieces are
    /// placed only once the actor holds no place settings or all place settings are done. If
    /// neither item can be placed, nothing is updated.
    /// </summary>
    private void SetTable(Actor actor)
    {
        if (actor?.Inventory is null)
            return;
        if (placesettingsPlaced < placesettingsRequired && (actor.Inventory.GetItem(placesettingItem)?.Count ?? 0) > 0)
        {
            worldState.Inventories.RemoveSome(actor.EntityId, placesettingItem, 1);
            placesettingsPlaced++;
            rewardPoints = Math.Min(rewardPointsMax, rewardPoints + 1);
            // The n-th placed item reveals the n-th hidden static reference, so index placed minus
            // one maps to list positions starting at zero.
            EnablePlacedVisual(staticPlacesettings, placesettingsPlaced - 1);
            UpdateProgress(placesettingsObjective, placesettingsPlaced, placesettingsRequired);
            if (placesettingsPlaced >= placesettingsRequired)
            {
                CompleteObjective(placesettingsObjective);
                RecordStage(placesettingsDoneStage);
            }
        }
        else if (centerpiecesPlaced < centerpiecesRequired && (actor.Inventory.GetItem(centerpieceItem)?.Count ?? 0) > 0)
        {
            worldState.Inventories.RemoveSome(actor.EntityId, centerpieceItem, 1);
            centerpiecesPlaced++;
            rewardPoints = Math.Min(rewardPointsMax, rewardPoints + 1);
            EnablePlacedVisual(staticCenterpieces, centerpiecesPlaced - 1);
            UpdateProgress(centerpiecesObjective, centerpiecesPlaced, centerpiecesRequired);
            if (centerpiecesPlaced >= centerpiecesRequired)
            {
                CompleteObjective(centerpiecesObjective);
                RecordStage(centerpiecesDoneStage);
            }
        }
        else
            return;
        UpdateTextVariables();
        UpdateProgress(approvalObjective, rewardPoints, rewardPointsMax);
        QueuePaScene("TableSetScene");
        // The gather objective completes only when both counts reach their required totals.
        if (placesettingsPlaced >= placesettingsRequired && centerpiecesPlaced >= centerpiecesRequired)
            CompleteObjective(gatherObjective);
        CheckPreparationComplete();
    }

    /// <summary>
    /// Early completion needs every robot sent and every item placed. Dead robots are removed from
    /// sentRobots, so any robot death rules it out. The flag it sets stops the remaining normal
    /// waves and starts the wave whose id contains the term used here.
    /// </summary>
    private void CheckPreparationComplete()
    {
        if (earlyPreparationComplete || robots.Count == 0 || sentRobots.Count < robots.Count
            || placesettingsPlaced < placesettingsRequired || centerpiecesPlaced < centerpiecesRequired)
            return;
        earlyPreparationComplete = true;
        RecordStage(earlyCompletionStage);
        QueuePaScene("EarlyCompletionScene");
        StartWave(WaveContaining("Hard"), earlyCompletionStage);
    }

    /// <summary>
    /// Chains the three normal waves with nested callbacks. Each wave's completion records the
    /// in-between stage and schedules the next wave after the between-waves delay.
    /// </summary>
    private void StartNormalWaves()
    {
        StartTimedWave(WaveContaining("Wave1", "Wave 1"), wave1Stage, () =>
        {
            RecordStage(betweenWaves1Stage);
            DelayWave(() => StartTimedWave(WaveContaining("Wave2", "Wave 2"), wave2Stage, () =>
            {
                RecordStage(betweenWaves2Stage);
                DelayWave(() => StartTimedWave(WaveContaining("Wave3", "Wave 3"), wave3Stage));
            }));
        });
    }

    /// <summary>
    /// Starts a wave and calls completed exactly once, either when the wave is cleared or when its
    /// timer expires, whichever comes first. The local advanced flag blocks the second trigger.
    /// Nothing advances after the event starts ending or after early completion.
    /// </summary>
    private void StartTimedWave(QuestWave? wave, ushort stage, Action? completed = null)
    {
        if (wave is null || ending || ended || earlyPreparationComplete)
            return;
        var advanced = false;
        void Advance()
        {
            if (advanced || ending || ended || earlyPreparationComplete)
                return;
            advanced = true;
            completed?.Invoke();
        }
        // If the wave cannot start, for example because no wave id matched or no participant is
        // active, the chain advances immediately and the later waves still run.
        if (!StartWave(wave, stage, Advance))
        {
            Advance();
            return;
        }
        // A wave's own time takes precedence. Otherwise the script's wave timer is used,
        // defaulting to 90 seconds.
        var seconds = wave.WaveTimeSeconds > 0 ? wave.WaveTimeSeconds : FloatProperty("WaveTimerLength", 90f);
        worldState.TimerService.CreateTimer(seconds, _ => Advance());
    }

    /// <summary>
    /// Waits at least one second, then runs the next step only if the event is still running
    /// normally and has not completed early.
    /// </summary>
    private void DelayWave(Action action)
        => worldState.TimerService.CreateTimer(Math.Max(1f, betweenWavesSeconds), _ =>
        {
            if (IsRunning && !ending && !ended && !earlyPreparationComplete)
                action?.Invoke();
        });

    /// <summary>
    /// Waves are spawned through the first active participant. The stage is recorded before
    /// spawning. Spawned actors are tracked in activeEnemies so the room count and objective
    /// markers can find them. Returns false when there is nothing to spawn or the event is ending.
    /// </summary>
    private bool StartWave(QuestWave? wave, ushort stage, Action? onCleared = null)
    {
        var storyteller = SharedStory?.ActiveParticipants.FirstOrDefault();
        if (storyteller is null || wave is null || ending || ended)
            return false;
        RecordStage(stage);
        var started = storyteller.StartEncounterWave(wave.Id, 0, OnEnemyDied, onCleared, actors =>
        {
            activeEnemies.UnionWith(actors.Where(actor => actor is not null).Select(actor => actor!.EntityId));
            RefreshEnemyTargets();
        });
        return started;
    }

    private void StartRobotEncounter(RobotDatum robot)
    {
        var storyteller = SharedStory?.ActiveParticipants.FirstOrDefault();
        // A robot with no valid wave index, including the -1 default, yields no wave. Stage 0 is
        // passed, which RecordStage ignores.
        var wave = storyteller?.Plan.EncounterWaves.ElementAtOrDefault(robot.EncounterWave);
        if (wave is not null)
            StartWave(wave, 0);
    }

    /// <summary>
    /// Runs once. It shows the undesirables objective and tries to start a boss wave, recording the
    /// stage whose log mentions both terms.
    /// </summary>
    private void BeginTimeRunningOut()
    {
        if (timeRunningOut || ending || ended)
            return;
        timeRunningOut = true;
        RecordStage(timeRunningOutStage);
        DisplayObjective(undesirableObjective);
        QueuePaScene("TimeRunningOutScene");
        var bossWave = WaveContaining("Boss");
        if (StartWave(bossWave, StageMentioning("Boss", "spawning")))
            RefreshEnemyTargets();
    }

    private void UpdateUndesirablesInRoom()
    {
        // Counts the tracked enemies inside the room trigger. Reports and scenes change only when
        // the count changes, while the penalty timer advances on every poll.
        var current = CountEnemiesInRoom();
        if (current != undesirablesInRoom)
        {
            var entered = undesirablesInRoom == 0 && current > 0;
            var cleared = undesirablesInRoom > 0 && current == 0;
            undesirablesInRoom = current;
            UpdateTextVariables();
            if (entered && !currentObjective.Contains(undesirableObjective) && !completedObjective.Contains(undesirableObjective))
                DisplayObjective(undesirableObjective);
            // Progress falls as enemies enter. For example, 2 enemies give 3 of 5, which is about
            // 153 of 255. Five or more enemies give zero.
            UpdateProgress(undesirableObjective, Math.Max(0, 5 - current), 5);
            if (entered) QueuePaScene("UndesirableEnteredScene");
            else if (cleared) QueuePaScene("UndesirablesClearedScene");
        }
        // An empty room resets the penalty timer, so the penalty requires enemies to stay in the
        // room without a break.
        if (current == 0)
        {
            undesirablePenaltyElapsed = 0f;
            return;
        }
        // Each poll adds one second. With the default 20-second penalty, 20 consecutive occupied
        // polls cost one point, and the fifth penalty fails the event by default.
        undesirablePenaltyElapsed += 1f;
        var penaltySeconds = FloatProperty("UndesirablesBreachedPenaltyTimerLength", 20f);
        if (undesirablePenaltyElapsed < penaltySeconds)
            return;
        undesirablePenaltyElapsed = 0f;
        undesirablePenaltyCount++;
        rewardPoints = Math.Max(0, rewardPoints - 1);
        UpdateProgress(approvalObjective, rewardPoints, rewardPointsMax);
        QueuePaScene("UndesirableFailScene");
        if (undesirablePenaltyCount >= Math.Max(1, IntProperty("iUndesirablePenaltyMax", 5)))
            FailEvent(failureStage);
    }

    private int CountEnemiesInRoom()
    {
        // The room is the trigger entity filled for the first participant. If it is missing,
        // unknown or has zero bounds, the count is zero and no penalty can accrue.
        var roomEntity = SharedStory?.ActiveParticipants.FirstOrDefault()?.GetAliasEntityId(roomTriggerAlias) ?? 0;
        if (roomEntity == 0 || !worldState.ObjectManager.TryGet(roomEntity, out var room))
            return 0;
        room.EnsureBoundsAndTriggerRegistered();
        if (room.Bounds == System.Numerics.Vector3.Zero)
            return 0;
        var box = room.GetTriggerBox();
        return activeEnemies.Count(entity
            => worldState.ActorManager.TryGetActor(entity, out var actor) && !actor.IsDead && !actor.Deleted && box.Contains(actor.Position));
    }

    private void OnEnemyDied(Actor? actor)
    {
        if (actor is not null)
            activeEnemies.Remove(actor.EntityId);
        RefreshEnemyTargets();
    }

    /// <summary>
    /// Each robot's death is handled once. It is moved from sent to dead, costs one point, records
    /// the stage tied to that robot's bleedout objective and fails that objective.
    /// </summary>
    private void OnRobotDied(RobotDatum robot, Actor? actor)
    {
        if (robot is null || ended || ending || !deadRobots.Add(robot.Alias))
            return;
        sentRobots.Remove(robot.Alias);
        rewardPoints = Math.Max(0, rewardPoints - 1);
        var failureStage = getQuest.Objectives.FirstOrDefault(objective => objective.Index == robot.BleedoutObjective)?.StageToSet ?? 0;
        RecordStage(failureStage);
        FailObjective(robot.BleedoutObjective);
        QueuePaScene("RobotDeadScene");
        UpdateTextVariables();
        UpdateProgress(robotsObjective, sentRobots.Count, robots.Count);
        UpdateProgress(approvalObjective, rewardPoints, rewardPointsMax);
        RefreshRobotTargets();
        if (sentRobots.Count + deadRobots.Count >= robots.Count)
        {
            CompleteObjective(robotsObjective);
            RecordStage(robotStageDone);
            CheckPreparationComplete();
        }
    }

    /// <summary>
    /// Sets ending at once so Tick, activations and other paths stop. Every open objective is
    /// completed. Rewards, the success stage and quest completion follow after a 5-second timer,
    /// which rechecks that the event has not already ended.
    /// </summary>
    private void EndActivity()
    {
        if (ending || ended || SharedStory is null)
            return;
        ending = true;
        RecordStage(activityDoneStage);
        foreach (var objective in currentObjective.ToArray())
            CompleteObjective(objective);
        QueuePaScene("EndScene");
        CleanupPickups();
        worldState.TimerService.CreateTimer(5d, _ =>
        {
            if (ended || SharedStory is null)
                return;
            GrantCompletionRewards();
            RecordStage(successStage);
            SharedStory.CompleteQuest();
            ended = true;
            ending = false;
            IsRunning = false;
            ReadyForCleanUp = true;
        });
    }

    /// <summary>
    /// Fails immediately, with no delay. A zero stage, such as an unmatched StageMentioning result,
    /// falls back to failureStage. Every open objective is failed and spawned pickups are removed.
    /// </summary>
    private void FailEvent(ushort stage)
    {
        if (ended || ending || SharedStory is null)
            return;
        ending = true;
        RecordStage(stage != 0 ? stage : failureStage);
        foreach (var objective in currentObjective.ToArray())
            FailObjective(objective);
        CleanupPickups();
        SharedStory.FailQuest();
        ended = true;
        ending = false;
        IsRunning = false;
        ReadyForCleanUp = true;
    }

    /// <summary>
    /// Resolves each robot alias, then subscribes to the robot's death once per entity.
    /// monitoredRobots stops a second subscription if this runs again for the same entity.
    /// </summary>
    private void InitializeSite(StoryTeller.StoryTeller storyteller)
    {
        siteInitialized = true;
        foreach (var robot in robots)
        {
            if (!FillAndShare(storyteller, robot.Alias))
                continue;
            robot.EntityId = storyteller.GetAliasEntityId(robot.Alias);
            if (robot.EntityId != 0
                && worldState.ActorManager.TryGetActor(robot.EntityId, out var actor)
                && monitoredRobots.Add(robot.EntityId))
            {
                var captured = robot;
                actor.OnDeath += dead => OnRobotDied(captured, dead);
            }
        }
        // The static table visuals start hidden. SetTable reveals them one at a time as items are
        // placed.
        staticPlacesettings.AddRange(storyteller.LocationCollectionReferences(staticPlacesettingsAlias));
        staticCenterpieces.AddRange(storyteller.LocationCollectionReferences(staticCenterpiecesAlias));
        foreach (var reference in staticPlacesettings.Concat(staticCenterpieces))
            storyteller.SetPlacedReferenceEnabled(reference, false);
        SpawnPickups(storyteller, placesettingMarkersAlias, placesettingActivator, placesettingItem, placesettingsRequired);
        SpawnPickups(storyteller, centerpieceMarkersAlias, centerpieceActivator, centerpieceItem, centerpiecesRequired);
        UpdateTextVariables();
    }

    /// <summary>
    /// Spawns up to count pickups on randomly chosen markers from the collection. Markers without a
    /// position are skipped, so fewer pickups than required can appear. Each spawned entity is
    /// mapped to the item it grants in pickupItems.
    /// </summary>
    private void SpawnPickups(StoryTeller.StoryTeller storyteller, uint markerAlias, uint activatorForm, uint itemForm, int count)
    {
        if (markerAlias == uint.MaxValue || activatorForm == 0 || itemForm == 0 || count <= 0)
            return;
        var markers = storyteller.LocationCollectionReferences(markerAlias).OrderBy(_ => Random.Shared.Next()).Take(count);
        foreach (var marker in markers)
        {
            var location = worldState.DataService.Get<REFR>(marker);
            if (location?.Position is null)
                continue;
            var entity = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
            if (worldState.ObjectManager.CreateAndSpawnObject(
                    entity,
                    worldState.DataService.GetResourceIDByFormID(activatorForm),
                    activatorForm,
                    1f,
                    location.Rotation?.ToVector3() ?? System.Numerics.Vector3.Zero,
                    location.Position.ToVector3(),
                    WorldStateService.Appalachia,
                    questIndex: questIndex) is { } pickup)
            {
                pickup.IsQuestItem = true;
                pickupItems[pickup.EntityId] = itemForm;
            }
        }
    }

    /// <summary>
    /// Brings a joining participant up to date. It resends completed and current objectives with
    /// the same batch shapes used by CompleteObjective and DisplayObjective. The talk objective
    /// gets its remaining countdown and every other objective gets the remaining event time,
    /// followed by text variables, HUD and markers.
    /// </summary>
    private void ReplayState(StoryTeller.StoryTeller storyteller)
    {
        foreach (var objective in completedObjective)
            storyteller.SetObjectiveBatch([2], [objective], [2]);
        foreach (var objective in currentObjective)
            storyteller.SetObjectiveBatch(
                [4, 1],
                [objective, objective],
                [1, 1],
                timer: objective == speakObjective,
                time: objective == speakObjective ? ToMilliseconds(Math.Max(0f, ObjectiveTimer(speakObjective, 300f) - startElapsed)) : RemainingMilliseconds());
        ApplyTextVariables(storyteller);
        storyteller.RefreshHud(SharedStory?.CurrentStage ?? startStage, activityStarted ? RemainingMilliseconds() : 0);
        RefreshRobotTargets(storyteller);
        RefreshEnemyTargets(storyteller);
    }

    /// <summary>
    /// Re-adding the objective after removing it keeps only one entry, even if it is displayed
    /// twice. A completed objective shown again becomes current.
    /// </summary>
    private void DisplayObjective(short objective, float timerSeconds = 0f)
    {
        if (!ObjectiveExists(objective) || SharedStory is null)
            return;
        currentObjective.Remove(objective);
        currentObjective.Add(objective);
        completedObjective.Remove(objective);
        SharedStory.ObjectiveBatch([4, 1], [objective, objective], [1, 1], timer: timerSeconds > 0, time: ToMilliseconds(timerSeconds));
    }

    /// <summary>
    /// Does nothing for an objective that is already completed, so repeated completions send
    /// nothing.
    /// </summary>
    private void CompleteObjective(short objective)
    {
        if (!ObjectiveExists(objective) || completedObjective.Contains(objective) || SharedStory is null)
            return;
        currentObjective.Remove(objective);
        completedObjective.Add(objective);
        SharedStory.ObjectiveBatch([2], [objective], [2]);
    }

    /// <summary>
    /// Only removes the objective from the current set. It is not added to the completed set.
    /// </summary>
    private void FailObjective(short objective)
    {
        if (!ObjectiveExists(objective) || SharedStory is null)
            return;
        currentObjective.Remove(objective);
        SharedStory.FailObjective(objective);
    }

    /// <summary>
    /// Scales progress to the 0 to 255 range. For example, 3 of 4 gives 765 / 4 = 191. A required
    /// count of zero or less sends nothing, which avoids dividing by zero.
    /// </summary>
    private void UpdateProgress(short objective, int current, int required)
    {
        if (!ObjectiveExists(objective) || required <= 0 || SharedStory is null)
            return;
        var percent = (byte)Math.Clamp(current * 255 / required, 0, 255);
        SharedStory.ObjectiveBatch([3], [objective], [1], progressMeter: percent);
    }

    /// <summary>
    /// Marks robots that are not yet sent and still alive. With no participant given, every active
    /// participant is updated; otherwise only the one given.
    /// </summary>
    private void RefreshRobotTargets(StoryTeller.StoryTeller? storyteller = null)
    {
        var targets = robots.Where(robot => robot.EntityId != 0 && !sentRobots.Contains(robot.Alias) && !deadRobots.Contains(robot.Alias))
            .Select(robot => robot.EntityId);
        foreach (var participant in storyteller is null ? SharedStory?.ActiveParticipants ?? [] : [storyteller])
            participant.SetObjectiveTargetReferences(robotsObjective, targets);
    }

    /// <summary>
    /// Only enemies that still exist and are alive are marked.
    /// </summary>
    private void RefreshEnemyTargets(StoryTeller.StoryTeller? storyteller = null)
    {
        var targets = activeEnemies.Where(entity => worldState.ActorManager.TryGetActor(entity, out var actor) && !actor.IsDead && !actor.Deleted).ToList();
        foreach (var participant in storyteller is null ? SharedStory?.ActiveParticipants ?? [] : [storyteller])
            participant.SetObjectiveTargetReferences(undesirableObjective, targets);
    }

    private void UpdateTextVariables()
    {
        var values = TextVariables();
        SharedStory?.SetTextVariables(values);
        SharedStory?.RefreshHud(SharedStory.CurrentStage, activityStarted ? RemainingMilliseconds() : 0, values);
    }

    private void ApplyTextVariables(StoryTeller.StoryTeller storyteller)
        => storyteller?.SetTextVariables(TextVariables());

    /// <summary>
    /// Builds the values substituted into objective text. Names the quest does not declare are
    /// dropped by AddTextValue.
    /// </summary>
    private List<TextVarVal> TextVariables()
    {
        var values = new List<TextVarVal>();
        AddTextValue(values, "WorkingRobots", sentRobots.Count);
        AddTextValue(values, "AllRobots", robots.Count);
        AddTextValue(values, "UndesirablesInFunctionRoom", undesirablesInRoom);
        AddTextValue(values, "PlacesettingsToPlace", placesettingsRequired);
        AddTextValue(values, "PlacesettingsPlaced", placesettingsPlaced);
        AddTextValue(values, "CenterpiecesToPlace", centerpiecesRequired);
        AddTextValue(values, "CenterpiecesPlaced", centerpiecesPlaced);
        return values;
    }

    private void AddTextValue(List<TextVarVal> values, string name, float value)
    {
        // The variable's position in the quest's declared list, matched without regard to case,
        // becomes its id.
        var index = getQuest?.QTVR_Variables?.FindIndex(variable => string.Equals(variable, name, StringComparison.OrdinalIgnoreCase)) ?? -1;
        if (index >= 0)
            values.Add(new TextVarVal { Id = (uint)index, Value = value });
    }

    /// <summary>
    /// Queues the scene on the radio alias for every participant. Nothing is queued when that alias
    /// was not resolved.
    /// </summary>
    private void QueuePaScene(string term)
    {
        if (radioAlias == uint.MaxValue || string.IsNullOrWhiteSpace(term))
            return;
        foreach (var storyteller in SharedStory?.ActiveParticipants ?? [])
            storyteller.TryQueueSimpleScene(term, radioAlias);
    }

    /// <summary>
    /// Uses the first log entry at the success stage that carries any reward. Rewards are granted
    /// once per event, guarded by rewardsGranted. Participants without a session are skipped.
    /// </summary>
    private void GrantCompletionRewards()
    {
        if (rewardsGranted || SharedStory is null)
            return;
        var reward = getQuest?.Stages?.FirstOrDefault(stage => stage.StageIndex == successStage)?.LogEntries?.FirstOrDefault(entry =>
            entry.RewardForm > 0 || entry.RewardedItems.Count > 0 || entry.XpAmountGlobal > 0 || entry.XpAmount > 0 || entry.RewardCurrency > 0);
        if (reward is null)
            return;
        rewardsGranted = true;
        foreach (var storyteller in SharedStory.ActiveParticipants.ToList())
        {
            if (storyteller.OwnerActor is not { Session: { } session } actor)
                continue;
            // Snapshots item counts before granting. The reward report then lists only the
            // increase per item, for example a count going from 2 to 5 reports 3.
            var before = actor.Inventory!.GetAllItems().ToDictionary(item => item.SerializeID, item => item.Count);
            if (reward.RewardForm is > 0 and var leveledList && worldState.DataService.Get<LVLI>(leveledList) is { } list)
                worldState.Inventories.ProcessLeveledItemList(list, actor.EntityId, Actor.NormalizePlayerLevel(session.PlayerSession?.Level ?? 1));
            foreach (var item in reward.RewardedItems.Where(item => item.Item != 0 && item.Count != 0))
                worldState.Inventories.AddRewardedItem(actor, item.Item, (int)Math.Min(item.Count, int.MaxValue));
            var items = actor.Inventory.GetAllItems()
                .Where(item => item.Count > (before.TryGetValue(item.SerializeID, out var old) ? old : 0))
                .Select(item => new RewardItem
                {
                    itemHandle = item.SerializeID,
                    LeveledListFormID = reward.RewardForm ?? 0,
                    itemID = item.ItemFormID,
                    numOfRewardedItems = item.Count - (before.TryGetValue(item.SerializeID, out var old) ? old : 0)
                })
                .ToList();
            // XP is capped at 30000 and the currency amount at 16383, after rounding.
            var xp = ResolveAmount(reward.XpAmountGlobal, reward.XpAmount, 30000);
            var currencyForm = reward.RewardCurrency ?? 0;
            var capAmount = ResolveAmount(reward.CurrencyAmountGlobal, null, 16383);
            var currencies = new List<CurrencyItem>();
            if (xp > 0)
                worldState.Progression.ApplyXP(session, (int)xp, XPSource.Quest);
            if (currencyForm != 0 && capAmount > 0)
            {
                // That one currency form goes through ModifyCaps, after an entry with zero is
                // created if none exists. Any other currency form is added directly.
                if (currencyForm == 0xF)
                {
                    if (!worldState.Inventories.GetCurrencies(actor.EntityId).ContainsKey(currencyForm))
                        worldState.Inventories.AddCurrency(actor.EntityId, currencyForm, 0);
                    actor.Inventory.ModifyCaps(session, (int)capAmount);
                }
                else
                    worldState.Inventories.AddCurrency(actor.EntityId, currencyForm, capAmount);
                currencies.Add(new CurrencyItem { currencyID = currencyForm, currencyAmount = capAmount });
            }
            SharedStory.SendRewards(actor, items, currencies, xp);
        }
    }

    /// <summary>
    /// Out-of-range indexes are ignored. This happens when more items are placed than static
    /// references exist. The visual is enabled through the first participant only.
    /// </summary>
    private void EnablePlacedVisual(List<uint> references, int index)
    {
        if (index < 0 || index >= references.Count)
            return;
        foreach (var storyteller in SharedStory?.ActiveParticipants.Take(1) ?? [])
            storyteller.SetPlacedReferenceEnabled(references[index], true);
    }

    /// <summary>
    /// Removes any spawned pickups still in the world and forgets them all, so none are left behind
    /// or granted after the event ends.
    /// </summary>
    private void CleanupPickups()
    {
        foreach (var entity in pickupItems.Keys.ToArray())
        {
            if (worldState.ObjectManager.TryGet(entity, out var pickup))
                worldState.ObjectManager.RemoveObject(entity, pickup.ResourceId, pickup.ReferenceFormID);
        }
        pickupItems.Clear();
    }

    /// <summary>
    /// Each stage is recorded once. A stage above the current one advances the shared story. A
    /// lower or equal stage is only marked on each participant, so the story never moves backwards.
    /// </summary>
    private void RecordStage(ushort stage)
    {
        if (stage == 0 || SharedStory is null || !recordedStages.Add(stage))
            return;
        if (stage > SharedStory.CurrentStage)
            SharedStory.SetStage(stage);
        else
            foreach (var storyteller in SharedStory.ActiveParticipants)
                storyteller.MarkVirtualStage(stage);
        if (!currentStage.Contains(stage))
            currentStage.Add(stage);
    }

    /// <summary>
    /// Returns true only when the alias resolved to a real entity. Zero and uint.MaxValue count as
    /// unfilled.
    /// </summary>
    private bool FillAndShare(StoryTeller.StoryTeller storyteller, uint alias)
    {
        if (storyteller is null || alias == uint.MaxValue || !storyteller.TryFillAliasFromPlan(alias))
            return false;
        var filled = storyteller.AliasSnapshot().FirstOrDefault(value => value.AliasId == alias);
        if (filled?.EntityId is > 0 and not uint.MaxValue)
            SharedStory?.FillAlias(alias, filled.EntityId, filled.FormID, filled.RefDisplayMessageFormID);
        return filled?.EntityId is > 0 and not uint.MaxValue;
    }

    private StoryTeller.StoryTeller? Participant(Actor? actor) =>
        SharedStory?.ActiveParticipants.FirstOrDefault(value => value.OwningPlayer == actor?.EntityId);

    private static bool MatchesAlias(StoryTeller.StoryTeller storyteller, uint alias, uint entity) =>
        storyteller is not null && alias != uint.MaxValue && storyteller.GetAliasEntityId(alias) == entity;

    /// <summary>
    /// Terms are tried in order, and the first wave whose id contains a term wins. Spaces are
    /// stripped from both sides and case is ignored, so the term "Wave 1" matches the id "Wave1".
    /// </summary>
    private QuestWave? WaveContaining(params string[] terms)
    {
        var waves = SharedStory?.ActiveParticipants.FirstOrDefault()?.Plan.EncounterWaves;
        if (waves is null)
            return null;
        foreach (var term in terms.Where(term => !string.IsNullOrWhiteSpace(term)))
        {
            var wave = waves.FirstOrDefault(value => value.Id?.Replace(" ", string.Empty).Contains(term.Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase) == true);
            if (wave is not null)
                return wave;
        }
        return null;
    }

    /// <summary>
    /// Reads the RobotData array from the controller script. Entries without an alias are skipped.
    /// A missing wave index becomes -1 and a missing bleedout objective becomes 0.
    /// </summary>
    private void ReadRobotData()
    {
        foreach (var entry in controller?.Properties?.FirstOrDefault(value => string.Equals(value.Propertyname, "RobotData", StringComparison.OrdinalIgnoreCase))?.Data?.ScriptArray ?? [])
        {
            var alias = entry.Properties?.FirstOrDefault(value => string.Equals(value.Propertyname, "RobotAlias", StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.Alias ?? -1;
            var wave = entry.Properties?.FirstOrDefault(value => string.Equals(value.Propertyname, "RobotEncounterWave", StringComparison.OrdinalIgnoreCase))?.Data?.Int32Data ?? -1;
            var bleedout = entry.Properties?.FirstOrDefault(value => string.Equals(value.Propertyname, "BleedoutObjective", StringComparison.OrdinalIgnoreCase))?.Data?.Int32Data ?? 0;
            if (alias >= 0)
                robots.Add(new RobotDatum { Alias = (uint)alias, EncounterWave = wave, BleedoutObjective = (short)bleedout });
        }
    }

    private ScriptStruct? QuestScript(string name) =>
        getQuest?.Virtualmachineadapter?.Scripts?.FirstOrDefault(script => string.Equals(script.Scriptname, name, StringComparison.OrdinalIgnoreCase));

    private VmadPropertyStruct? Property(string name) =>
        controller?.Properties?.FirstOrDefault(value => string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase));

    private int IntProperty(string name, int fallback = 0) => Property(name)?.Data?.Int32Data ?? fallback;
    private float FloatProperty(string name, float fallback = 0f) => Property(name)?.Data?.FloatData ?? fallback;
    private uint FormProperty(string name) => Property(name)?.Data?.ObjectData?.FormID ?? 0;
    /// <summary>
    /// A script property pointing at an alias takes precedence. Otherwise the alias is found by
    /// name. uint.MaxValue means unresolved, and every alias consumer checks for it.
    /// </summary>
    private uint AliasProperty(string name)
    {
        if (Property(name)?.Data?.ObjectData?.Alias is >= 0 and var alias)
            return (uint)alias;
        return getQuest?.RefAliases?.FirstOrDefault(value => string.Equals(value.Name, name, StringComparison.OrdinalIgnoreCase))?.Id ?? uint.MaxValue;
    }

    /// <summary>
    /// Returns the collection's maximum initial fill count. This count defines how many items of
    /// each kind must be placed.
    /// </summary>
    private int CollectionInitialCount(uint @alias) =>
        @alias == uint.MaxValue ? 0 : getQuest?.RefCollectionAliases?.FirstOrDefault(value => value.Id == alias)?.MaxInitialFillCount ?? 0;

    private float ObjectiveTimer(short objective, float fallback)
    {
        var global = getQuest?.Objectives?.FirstOrDefault(value => value.Index == objective)?.QOTM_Glob ?? 0;
        return GlobalValue(global, fallback);
    }

    /// <summary>
    /// A missing, zero or negative global yields the fallback.
    /// </summary>
    private float GlobalValue(uint form, float fallback)
    {
        var value = form == 0 ? 0f : worldState.DataService.Get<GLOB>(form)?.Fltv ?? 0f;
        return value > 0 ? value : fallback;
    }

    /// <summary>
    /// The literal is used unless a global is given and found, in which case the global overrides
    /// it. The result is rounded and clamped to the range 0 to maximum. For example, 2.6 becomes 3.
    /// </summary>
    private uint ResolveAmount(uint? globalForm, float? literal, int maximum)
    {
        var amount = literal ?? 0f;
        if (globalForm is > 0 and var form)
            amount = worldState.DataService.Get<GLOB>(form)?.Fltv ?? amount;
        return (uint)Math.Clamp(MathF.Round(amount), 0, maximum);
    }

    /// <summary>
    /// Returns the first stage having a log entry whose note, comments and text together contain
    /// every term, ignoring case. Returns 0 when no stage matches.
    /// </summary>
    private ushort StageMentioning(params string[] terms)
    {
        var stage = getQuest?.Stages?
            .Where(stage => stage.LogEntries.Any(entry => terms.All(term =>
                string.Join(" ", entry.Note, entry.Comments, entry.LogEntry).Contains(term, StringComparison.OrdinalIgnoreCase))))
            .Select(stage => stage.StageIndex)
            .FirstOrDefault();
        return stage ?? 0;
    }

    /// <summary>
    /// Zero and negative indexes, which are the defaults for unread properties, never count as
    /// existing.
    /// </summary>
    private bool ObjectiveExists(short objective) =>
        objective > 0 && getQuest?.Objectives?.Any(value => value.Index == objective) == true;

    private uint RemainingMilliseconds() => ToMilliseconds(Math.Max(0f, eventDurationSeconds - eventElapsed));

    /// <summary>
    /// Negative values become 0, and the result is rounded and clamped to the uint range. For
    /// example, 1.2345 seconds becomes 1235.
    /// </summary>
    private static uint ToMilliseconds(float seconds) =>
        (uint)Math.Clamp(MathF.Round(Math.Max(0f, seconds) * 1000f), 0f, uint.MaxValue);

    /// <summary>
    /// Spawned pickups are removed before the base class cleans up.
    /// </summary>
    public override void Dispose()
    {
        CleanupPickups();
        base.Dispose();
    }

    private ScriptStruct? controller;
    private uint placesettingActivator;
    private uint centerpieceActivator;
    private uint placesettingItem;
    private uint centerpieceItem;
    private uint rewardPointsGlobal;
    private short speakObjective;
    private short approvalObjective;
    private short robotsObjective;
    private short gatherObjective;
    private short placesettingsObjective;
    private short centerpiecesObjective;
    private short undesirableObjective;
    private ushort activityStartStage;
    private ushort robotStageDone;
    private ushort placesettingsDoneStage;
    private ushort centerpiecesDoneStage;
    private ushort wave1Stage;
    private ushort betweenWaves1Stage;
    private ushort wave2Stage;
    private ushort betweenWaves2Stage;
    private ushort wave3Stage;
    private ushort earlyCompletionStage;
    private ushort timeRunningOutStage;
    private ushort activityDoneStage;
    private ushort successStage;
    private ushort failureStage;
    private int placesettingsRequired;
    private int centerpiecesRequired;
    private int placesettingsPlaced;
    private int centerpiecesPlaced;
    private int rewardPoints;
    private int rewardPointsMax;
    private int undesirablePenaltyCount;
    private int undesirablesInRoom;
    private float eventDurationSeconds;
    private float phase2DelaySeconds;
    private float timeRunningOutSeconds;
    private float betweenWavesSeconds;
    private float eventElapsed;
    private float startElapsed;
    private float roomPollElapsed;
    private float undesirablePenaltyElapsed;
    private bool activityStarted;
    private bool phase2Started;
    private bool earlyPreparationComplete;
    private bool timeRunningOut;
    private bool siteInitialized;
    private bool rewardsGranted;
    private bool ending;
    private bool ended;

    private readonly List<RobotDatum> robots = [];
    /// <summary>
    /// Holds the aliases of robots currently working. A robot that dies is moved from here to
    /// deadRobots.
    /// </summary>
    private readonly HashSet<uint> sentRobots = [];
    private readonly HashSet<uint> deadRobots = [];
    /// <summary>
    /// Holds the entity ids that already have a death handler attached, so none is attached twice.
    /// </summary>
    private readonly HashSet<uint> monitoredRobots = [];
    private readonly HashSet<uint> activeEnemies = [];
    /// <summary>
    /// Maps each spawned pickup entity to the item form it grants.
    /// </summary>
    private readonly Dictionary<uint, uint> pickupItems = [];
    private readonly List<uint> staticPlacesettings = [];
    private readonly List<uint> staticCenterpieces = [];
    /// <summary>
    /// Stages already recorded. RecordStage uses this set so no stage is set twice.
    /// </summary>
    private readonly HashSet<ushort> recordedStages = [];

    /// <summary>
    /// uint.MaxValue marks an alias that has not been resolved.
    /// </summary>
    private uint billingsleyAlias = uint.MaxValue;
    private uint radioAlias = uint.MaxValue;
    private uint roomTriggerAlias = uint.MaxValue;
    private uint tablesAlias = uint.MaxValue;
    private uint placesettingMarkersAlias = uint.MaxValue;
    private uint centerpieceMarkersAlias = uint.MaxValue;
    private uint staticPlacesettingsAlias = uint.MaxValue;
    private uint staticCenterpiecesAlias = uint.MaxValue;
    private uint robotsSentToWorkAlias = uint.MaxValue;

    /// <summary>
    /// Holds one robot from the controller's RobotData. EntityId stays 0 until InitializeSite
    /// resolves the robot's alias.
    /// </summary>
    private sealed class RobotDatum
    {
        public uint Alias { get; init; }
        public int EncounterWave { get; init; }
        public short BleedoutObjective { get; init; }
        public uint EntityId { get; set; }
    }
}
