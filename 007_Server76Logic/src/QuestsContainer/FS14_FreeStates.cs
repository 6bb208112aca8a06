/*
 * Lets FreeStates quests play recorded scenes that set a stage when they finish, and runs the FS01
 * quest on that base. PlayRecording stores each scene and speaker under its completion stage and
 * tries to queue it at once. Entries that could not be queued are retried by a repeating timer
 * until their stage is set or the quest stops, and Dispose cancels both the timer and the entries.
 * FS01_MQ_Warn raises a checkpoint actor value as stages are reached, gives the password and
 * stocks fan motors and heating coils into alias containers. It turns coil pickups, a terminal
 * choice and chained stages into later stages.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Shared FreeStates recording dispatch for real player-aware SCRO runners.
/// </summary>
public abstract class FreeStatesQuestBase : StoryTellerQuestBase
{
    /// <summary>
    /// Pending recordings keyed by the stage their scene sets when it finishes; a later call for
    /// the same stage replaces the scene.
    /// </summary>
    private readonly Dictionary<ushort, (string Scene, string Speaker)> pendingRecordings = new();
    /// <summary>
    /// Stages whose scene is queued now; a stage leaves this set when it is reached or when its
    /// queue attempt fails.
    /// </summary>
    private readonly HashSet<ushort> queuedRecordings = new();
    /// <summary>
    /// Id of the retry timer; 0 means no timer is running.
    /// </summary>
    private uint recordingRetry;

    protected void PlayRecording(string scene, string speaker, ushort next)
    {
        // Nothing is stored for an inactive quest or for a stage already reached.
        if (!Story.Active || Story.HasStage(next)) return;
        pendingRecordings[next] = (scene, speaker);
        RetryRecordings();
        // A timer is created only when entries are still pending after the first try and no timer
        // exists yet.
        if (pendingRecordings.Count > 0 && recordingRetry == 0)
            recordingRetry = Story.World.TimerService.CreateTimer(1, _ => RetryRecordings(), true, true, true);
    }

    private void RetryRecordings()
    {
        if (!Story.Active)
        {
            CancelRecordings();
            return;
        }

        // ToArray copies the entries because the loop removes finished ones from the dictionary.
        foreach (var item in pendingRecordings.ToArray())
        {
            ushort next = item.Key;
            if (Story.HasStage(next))
            {
                pendingRecordings.Remove(next);
                queuedRecordings.Remove(next);
                continue;
            }
            // Queue at most once per stage.
            if (!queuedRecordings.Add(next)) continue;
            // A failed queue attempt drops the stage from the queued set, so the next timer tick
            // tries again.
            if (!Story.TryQueueSimpleScene(item.Value.Scene, Story.AliasNamed(item.Value.Speaker), next))
                queuedRecordings.Remove(next);
        }
        // The timer is deleted once nothing is pending.
        if (pendingRecordings.Count > 0) return;
        if (recordingRetry != 0) Story.World.TimerService.Delete(recordingRetry);
        recordingRetry = 0;
    }

    private void CancelRecordings()
    {
        if (recordingRetry != 0) Story.World.TimerService.Delete(recordingRetry);
        recordingRetry = 0;
        pendingRecordings.Clear();
        queuedRecordings.Clear();
    }

    public override void Dispose()
    {
        // Stops the retry timer and drops the pending and queued entries before base cleanup.
        CancelRecordings();
        base.Dispose();
    }
}

/// <summary>
/// FS01_MQ_Warn: local Abbie runners plus SCRO failure/access stages.
/// </summary>
public sealed class FS01_MQ_Warn : FreeStatesQuestBase
{
    private const uint CheckpointValue = 5_442_357;
    private const uint FanMotor = 1_488_081;
    private const uint HeatingCoil = 1_488_090;
    private const uint RaleighPassword = 650_850;
    /// <summary>
    /// Fan motor stocking tops the player's carried count up to this number.
    /// </summary>
    private const int FanMotorsNeeded = 5;

    /// <summary>
    /// The highest of these stages that has been reached is written to the checkpoint actor value.
    /// </summary>
    private static readonly ushort[] CheckpointStages = [50, 100, 150, 200, 250, 500, 600, 700];
    /// <summary>
    /// Each amplifier container, the stages its heating coils complete, and the objective shown for
    /// it; the Abbie container needs two coils.
    /// </summary>
    private static readonly (string Container, ushort[] Stages, short Objective)[] AmplifierSources =
    [
        ("AmplifierContainerRaleigh", [540], 500),
        ("AmplifierContainerElla", [530], 501),
        ("AmplifierContainerRelayTower", [550], 502),
        ("AmplifierContainerAbbie", [510, 520], 503)
    ];
    /// <summary>
    /// Containers that this quest stocks itself; StoryContainerItems returns an empty list for
    /// them.
    /// </summary>
    private static readonly string[] StockedContainers =
    [
        .. AmplifierSources.Select(source => source.Container),
        "RaleighTransmitterContainer"
    ];

    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.FS01_MQ_Warn;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        // On start, each setup step runs only within its stage window: the password from stage 60
        // until 300, fan motors from 400 until 405, and coils from 405 or 500 until 560.
        RecordCheckpoint();
        if (Story.HasStage(60) && !Story.HasStage(300)) GivePassword();
        if (Story.HasStage(400) && !Story.HasStage(405)) StockFanMotors();
        if ((Story.HasStage(405) || Story.HasStage(500)) && !Story.HasStage(560)) StockHeatingCoils();
        // On resume, replays the stages whose handler only queues a scene or sets the next stage.
        if (Story.Resuming)
        {
            ushort restored = Story.CurrentStage;
            if (restored is 50 or 220 or 300 or 405 or 560 or 570 or 575) OnStoryStage(Story.CurrentStage);
        }
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (!Story.Active || Story.CurrentStage != stage) return;
        // The checkpoint is refreshed before the stage handler runs.
        RecordCheckpoint();
        switch (stage)
        {
            case 50:
                Scene("AbbieIntroScene", "AbbieBunkerTalkingActivator", 100);
                return;
            case 60:
                GivePassword();
                return;
            // Stage 100 jumps to 150 only when the player holds this item; otherwise stage 100
            // does nothing here.
            case 100 when Has(3_764_737):
                Story.SetStage(150, true);
                return;
            case 220:
                Scene("AbbieNextStepScene", "AbbieBunkerTalkingActivator", 250);
                return;
            case 300:
                Scene("AbbieRaleighBunkerScene", "RaleighBunkerTalkingActivator", 400);
                return;
            case 400:
                StockFanMotors();
                return;
            case 405:
                Story.SetStage(500, true);
                return;
            case 500:
                StockHeatingCoils();
                foreach (var source in AmplifierSources)
                    if (!source.Stages.All(Story.HasStage)) Story.DisplayObjective(source.Objective, 0);
                return;
            case 510 or 520 or 530 or 540 or 550:
                // Completes a source's objective only when all of its stages are set. Example:
                // stage 510 alone leaves objective 503 open until 520 is also set.
                foreach (var source in AmplifierSources.Where(s => s.Stages.Contains(stage) && s.Stages.All(Story.HasStage)))
                    Story.SetObjective(source.Objective, QuestObjectiveState.Completed,
                        Server76.Common.Common.QuestObjectiveInstanceEvent.CURRENT_LIST_NO_GLOBAL);
                return;
            case 560:
                Story.SetStage(570, true);
                return;
            case 570:
                Scene("AbbieReturnScene", "AbbieBunkerTalkingActivator", 575);
                return;
            case 575:
                Story.SetStage(600, true);
                return;
        }
    }

    internal override IEnumerable<uint>? StoryContainerItems(short objective, uint aliasId) =>
        StockedContainers.Any(name => Story.AliasNamed(name) == aliasId) ? Array.Empty<uint>() : null;

    internal override bool HandleStoryItemPickedUp(Actor? actor, uint itemRefId, uint itemBaseFormId)
    {
        // Only coil pickups by the owner between stages 500 and 560 count; the method returns
        // false in every case.
        if (actor?.EntityId != Story.OwningPlayer || itemBaseFormId != HeatingCoil || !Story.HasStage(500) || Story.HasStage(560)) return false;
        // Each coil missing from a source container completes one of its unfinished stages.
        foreach (var source in AmplifierSources)
        {
            uint container = Container(source.Container);
            if (container == 0) continue;
            var candidates = source.Stages.Where(stage => !Story.HasStage(stage)).ToList();
            uint current = Story.World.Inventories.OwnerScopedContainerItemCount(container, actor, HeatingCoil);
            // Example: the Abbie container with 510 and 520 unfinished and one coil left sets only
            // 510; with no coils left it sets both.
            foreach (var stage in candidates.Take(Math.Max(0, candidates.Count - (int)current)))
            {
                Common.Logging.Write(Common.LogLevel.Information, "FS01_MQ_Warn: heating coil from {0} -> stage {1}", source.Container, stage);
                Story.SetStage(stage, true);
            }
        }
        return false;
    }

    internal override bool WatchesStoryAliasEvent(uint aliasId, string kind) =>
        kind == "terminal" && aliasId == Story.AliasNamed("SDSTerminal");

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
    {
        if (kind != "terminal" || aliasId != Story.AliasNamed("SDSTerminal") || actorEntityId != Story.OwningPlayer) return false;
        StoryTellerTerminalSelection? selection = Story.LastAliasEvents.TryGetValue(aliasId, out var evt)
            ? evt.TerminalSelection
            : null;
        // Only menu item 2 of the last terminal event on this alias counts.
        if (selection?.MenuItemId != 2u) return false;
        // Between stages 700 and 800, the choice queues the detector scene, which sets stage 800.
        if (Story.HasStage(700) && !Story.HasStage(800))
        {
            Scene("DetectorScene", "AbbieBunkerTalkingActivator", 800);
            return true;
        }
        return false;
    }

    private void Scene(string scene, string speaker, ushort completion) => PlayRecording(scene, speaker, completion);

    private void RecordCheckpoint()
    {
        Actor? actor = Story.OwnerActor;
        // DefaultIfEmpty makes the result 0 when no checkpoint stage has been reached, which
        // returns early. Example: with stages 50, 100 and 500 reached, the checkpoint is 500.
        int checkpoint = CheckpointStages.Where(Story.HasStage).Select(stage => (int)stage).DefaultIfEmpty().Max();
        if (actor is null || checkpoint <= 0) return;
        float current = actor.TryGetDisplayValue(CheckpointValue, out float value) ? value : 0;
        // The checkpoint value is only ever raised, not lowered.
        if (current < checkpoint)
            actor.SetActorValue(CheckpointValue, checkpoint, true, 0, 0, 0, (short)checkpoint);
    }

    private void GivePassword()
    {
        if (!Has(RaleighPassword))
            Story.World.Inventories.AddItem(Story.OwningPlayer, RaleighPassword, 1);
    }

    private void StockFanMotors()
    {
        // Stocks the transmitter container with the shortfall against the motors the player
        // carries. Example: a player carrying 2 motors gets 3 added.
        uint transmitter = Container("RaleighTransmitterContainer");
        int current = Count(FanMotor);
        if (transmitter != 0 && current < FanMotorsNeeded)
            Story.World.Inventories.AddOwnerScopedContainerItem(transmitter, Story.OwnerActor!, FanMotor, FanMotorsNeeded - current);
    }

    private void StockHeatingCoils()
    {
        foreach (var source in AmplifierSources)
        {
            uint container = Container(source.Container);
            // Adds one coil per unfinished stage of that source.
            int needed = source.Stages.Count(stage => !Story.HasStage(stage));
            if (container != 0 && needed > 0)
                Story.World.Inventories.AddOwnerScopedContainerItem(container, Story.OwnerActor!, HeatingCoil, needed);
        }
    }

    /// <summary>
    /// Resolves the alias to its entity and creates a container on it; 0 means the alias or the
    /// entity is missing.
    /// </summary>
    private uint Container(string aliasName)
    {
        uint alias = Story.AliasNamed(aliasName);
        if (alias == uint.MaxValue || !Story.TryFillAliasFromPlan(alias)) return 0;
        uint entity = Story.GetAliasEntityId(alias);
        if (entity == 0 || entity == uint.MaxValue) return 0;
        Story.World.Inventories.CreateContainer(entity);
        return entity;
    }

    private bool Has(uint form) => Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, form);

    private int Count(uint form)
    {
        // If GetQuantity throws, the count falls back to 1 or 0 from a presence check.
        try
        { return unchecked((int)Story.World.Inventories.GetQuantity(Story.OwningPlayer, form)); }
        catch { return Has(form) ? 1 : 0; }
    }
}
