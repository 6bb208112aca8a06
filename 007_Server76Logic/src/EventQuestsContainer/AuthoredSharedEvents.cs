using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.StoryTeller;
using System;
using System.Collections.Generic;
using System.Linq;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer;

public abstract class AuthoredSharedEventQuest : GenericPublicEventQuest
{
    protected sealed record WaveStage(
        ushort Stage,
        ushort CompletionStage,
        bool Repeat,
        params string[] Waves);

    /// <summary>
    /// Each stage runs OnAuthoredStage and starts its wave groups at most once. A repeat comes only
    /// from CompleteWaveGroup.
    /// </summary>
    private readonly HashSet<ushort> handledStages = [];
    /// <summary>
    /// Wave names still alive, keyed by stage. Starting a stage again replaces its set.
    /// </summary>
    private readonly Dictionary<ushort, HashSet<string>> pendingWaveGroups = [];
    private uint stageTimer;

    protected virtual IReadOnlyList<WaveStage> WaveStages => [];

    protected override void ConfigurePublicEvent()
    {
        ApplyDefaultEventQuestRadii();
    }

    protected override void OnPublicEventStarted()
    {
        HandleStage(SharedStory?.CurrentStage ?? startStage);

        // Stage changes are picked up by polling every 0.25. The timer deletes itself once the
        // quest stops running.
        stageTimer = worldState.TimerService.CreateTimer(0.25, timerId =>
        {
            if (!IsRunning)
            {
                worldState.TimerService.Delete(timerId);
                stageTimer = 0;
                return;
            }

            HandleStage(SharedStory!.CurrentStage);
        }, true, true, true);
    }

    protected override void OnStoryTellerJoined(StoryTeller.StoryTeller storyteller)
    {
        foreach (RefAlias alias in storyteller.Definition.RefAliases)
        {
            if (!ShouldFillAlias(alias) || !storyteller.TryFillAliasFromPlan(alias.Id))
                continue;

            Data.Snapshots.Models.Alias state = storyteller.AliasSnapshot()
                .FirstOrDefault(value => value.AliasId == alias.Id);

            // Player aliases and R3 event-data aliases are not shared as this
            // quest's reference picture.
            if (alias.Name?.Contains("player", StringComparison.OrdinalIgnoreCase) == true ||
                string.Equals(alias.FromEventData, "R3", StringComparison.OrdinalIgnoreCase) ||
                state?.EntityId is not uint entityId ||
                entityId == 0 ||
                entityId == uint.MaxValue)
            {
                continue;
            }

            SharedStory?.FillAlias(
                alias.Id,
                entityId,
                state.FormID,
                state.RefDisplayMessageFormID);
        }

        // This runs again after the aliases are filled, so a wave stage that was held back for
        // lack of participants starts now.
        HandleStage(SharedStory?.CurrentStage ?? startStage);
    }

    protected virtual bool ShouldFillAlias(RefAlias alias) => true;

    /// <summary>
    /// Stage-specific side effects and completion rules once per authored stage.
    /// Wave spawning is deliberately declarative above: a stage may start more
    /// than one linked wave, or finish its parent wave with none.
    /// </summary>
    protected virtual void OnAuthoredStage(ushort stage)
    {
    }

    private void HandleStage(ushort stage)
    {
        // A server-owned quest may reach an authored stage before the first
        // appropriate personal player has participated. Do not consume that
        // stage invocation; the join callback will apply it automatically.
        if (WaveStages.Any(value => value.Stage == stage) &&
            SharedStory?.ActiveParticipants.Any() != true)
        {
            return;
        }

        if (!handledStages.Add(stage))
            return;

        OnAuthoredStage(stage);
        foreach (WaveStage entry in WaveStages.Where(value => value.Stage == stage))
        {
            StartWaveGroup(entry);
        }
    }

    protected void StartWaveGroup(WaveStage entry)
    {
        StoryTeller.StoryTeller? primary = SharedStory?.ActiveParticipants
            .FirstOrDefault(teller => teller.Active);

        // Returning here completes nothing, so the stage's CompletionStage is not set.
        if (primary == null || entry.Waves == null || entry.Waves.Length == 0)
            return;

        // Names are compared case-insensitively, so duplicate names in one entry count as a single
        // pending wave.
        HashSet<string> pending = new(entry.Waves, StringComparer.OrdinalIgnoreCase);
        pendingWaveGroups[entry.Stage] = pending;

        foreach (string wave in entry.Waves)
        {
            if (!primary.StartEncounterWave(wave, onWaveCleared: () => WaveCleared(entry, wave)))
            {
                pending.Remove(wave);
                Logging.Write(LogLevel.Warning,
                    "{0}: authored wave '{1}' could not start at stage {2}.",
                    GetType().Name, wave, entry.Stage);
            }
        }

        // The count is zero here only if every wave's onEmpty ran during StartEncounterWave or
        // failed to start.
        // Otherwise WaveCleared completes the group later.
        if (pending.Count == 0)
            CompleteWaveGroup(entry);
    }

    /// <summary>
    /// A wave group completes only once every wave of its stage has been cleared.
    /// </summary>
    private void WaveCleared(WaveStage entry, string wave)
    {
        // Unknown stages, names already removed and groups with waves still alive all return here.
        // A repeated onEmpty therefore cannot complete a group twice.
        if (!pendingWaveGroups.TryGetValue(entry.Stage, out HashSet<string>? pending) ||
            !pending.Remove(wave) ||
            pending.Count != 0)
        {
            return;
        }

        CompleteWaveGroup(entry);
    }

    private void CompleteWaveGroup(WaveStage entry)
    {
        // The stage is removed first, so late callbacks from this group are ignored.
        pendingWaveGroups.Remove(entry.Stage);

        if (entry.Repeat && IsRunning)
        {
            worldState.TimerService.CreateTimer(
                3,
                _ =>
                {
                    // The group restarts only while the quest is still at this stage. Leaving the
                    // stage ends the repeat.
                    if (IsRunning && SharedStory?.CurrentStage == entry.Stage)
                        StartWaveGroup(entry);
                },
                false,
                true);
        }
        else if (entry.CompletionStage != 0 &&
                 SharedStory?.CurrentStage == entry.Stage)
        {
            SharedStory.SetStage(entry.CompletionStage, runFragments: true);
        }
    }
}

/// <summary>CB06_ASAM: endless scorched waves at stages 10 and 500.</summary>
public sealed class CB06_ASAM : AuthoredSharedEventQuest
{
    protected override FormIndexLists.Quests GenericQuestIndex =>
        FormIndexLists.Quests._CB06_ASAM;

    protected override uint GenericQuestFormId => 0x0034608A;

    protected override IReadOnlyList<WaveStage> WaveStages =>
    [
        new WaveStage(10, 0, true, "Endless trickle of scorched"),
        new WaveStage(500, 0, true, "Endless trickle of scorched")
    ];

    protected override void OnPublicEventStarted()
    {
        base.OnPublicEventStarted();

        // After 150 seconds at stage 10, SetStage(500).
        worldState.TimerService.CreateTimer(150, _ =>
        {
            if (IsRunning && SharedStory?.CurrentStage == 10)
                SharedStory.SetStage(500, runFragments: true);
        }, false, true);

        // After 300 seconds at stage 10 or 500, move on to the final stage.
        worldState.TimerService.CreateTimer(300, _ =>
        {
            if (IsRunning && SharedStory?.CurrentStage is 10 or 500)
                SharedStory.SetStage(9000, runFragments: true);
        }, false, true);
    }
}

/// <summary>Outpost Census: one endless wave from stage 300.</summary>
public sealed class CBZ09_Census : AuthoredSharedEventQuest
{
    protected override FormIndexLists.Quests GenericQuestIndex =>
        FormIndexLists.Quests._CBZ09_Census;

    protected override uint GenericQuestFormId => 0x0052808B;

    protected override IReadOnlyList<WaveStage> WaveStages =>
    [
        new WaveStage(300, 0, true, "Endless")
    ];
}

/// <summary>Robot Rampage: three waves, each followed by its boss, then stage 9000.</summary>
public sealed class CBZ13_Robots : AuthoredSharedEventQuest
{
    protected override FormIndexLists.Quests GenericQuestIndex =>
        FormIndexLists.Quests._CBZ13_Robots;

    protected override uint GenericQuestFormId => 0x0052BDF7;

    /// <summary>
    /// Each entry's CompletionStage is the next entry's Stage, so clearing one group sets the stage
    /// that the poll then uses to start the next.
    /// </summary>
    protected override IReadOnlyList<WaveStage> WaveStages =>
    [
        new WaveStage(300, 350, false, "FirstWaveMinusBoss"),
        new WaveStage(350, 400, false, "FirstWaveBoss"),
        new WaveStage(400, 450, false, "SecondWaveMinusBoss"),
        new WaveStage(450, 500, false, "SecondWaveBoss"),
        new WaveStage(500, 550, false, "ThirdWaveMinusBoss"),
        new WaveStage(550, 9000, false, "ThirdWaveBoss")
    ];
}

/// <summary>Starts its child quest and completes at stage 950.</summary>
public sealed class BoSr02 : AuthoredSharedEventQuest
{
    protected override FormIndexLists.Quests GenericQuestIndex =>
        FormIndexLists.Quests._BoSr02;

    protected override uint GenericQuestFormId => 0x000044D0;

    protected override void OnPublicEventStarted()
    {
        base.OnPublicEventStarted();

        // The child quest starts only if its form id resolves.
        if (worldState.StoryTellers.TryResolveQuest(0x0034FB2D, out FormIndexLists.Quests childQuest))
            worldState.StoryTellers.StartServerOwnedQuest(childQuest);
    }

    protected override void OnAuthoredStage(ushort stage)
    {
        if (SharedStory == null)
            return;
        // BoSr02 has no WaveStages, so stage 950 is handled even with no active participants.
        if (stage == 950)
        {
            SharedStory.CompleteQuest();
            ReadyForCleanUp = true;
            IsRunning = false;
        }
    }
}
