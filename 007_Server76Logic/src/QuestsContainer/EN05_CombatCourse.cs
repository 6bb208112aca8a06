/*
 * Runs a per-player live-fire course of three robot waves. Stages 10, 30 and 40 each start a
 * countdown whose expiry sets the next stage (20, 32 or 42), and that stage spawns a wave through
 * StartEncounterWave. A 300-second timer then kills any robots still standing and sets the wave's
 * end stage (30, 40 or 100) if it has not been reached. A generation counter makes a stale timeout
 * do nothing, and CancelTimers runs from stage 100 onward and on Dispose. Loudspeaker scenes play
 * at stages 10, 30 and 40, stage 150 stops the quest, and a successful finish sets a completion
 * actor value.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.World.Classes;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Live Fire: a countdown before each of three robot waves, cooldown scenes
/// between them, and a timeout that clears stragglers and advances the
/// course when a wave is not finished in time.
/// </summary>
public sealed class EN05_CombatCourse : EN05TrainingCourseBase
{
    /// <summary>
    /// Script whose iCountdownTimerLength setting gives the countdown length.
    /// </summary>
    private const string QuestScript = "en05_combatcoursescript";
    private const uint CompletedValue = 0x0034_5AEE;
    private const double WaveTimeoutSeconds = 300;
    /// <summary>
    /// Countdown timer handle; 0 means none.
    /// </summary>
    private uint countdownTimer;
    /// <summary>
    /// Wave timeout handle; 0 means none.
    /// </summary>
    private uint waveTimer;
    /// <summary>
    /// Bumped for each wave and by CancelTimers; a timeout captures its value and does nothing if
    /// it has changed.
    /// </summary>
    private int waveGeneration;
    /// <summary>
    /// Robots from the latest spawn callback; replaced at each wave start.
    /// </summary>
    private List<Actor> currentWave = [];

    // (start stage, wave, stage when every robot is down)
    private static readonly (ushort Start, string Wave, ushort EndStage)[] Waves =
    [
        (20, "First Wave", 30),
        (32, "Second Wave", 40),
        (42, "Third Wave", 100),
    ];

    /// <summary>Countdown stages: when the stage's countdown expires the
    /// next stage starts and its wave spawns.</summary>
    private static readonly IReadOnlyDictionary<ushort, ushort> Countdowns =
        new Dictionary<ushort, ushort>
        {
            [10] = 20,
            [30] = 32,
            [40] = 42,
        };

    protected override uint FormId => 0x0005_2A62;

    /// <summary>
    /// Defaults to 30 and is at least 1, so a configured 0 or negative length becomes 1 second.
    /// </summary>
    private int CountdownSeconds => Math.Max(1,
        ScriptInt(QuestScript, "iCountdownTimerLength", 30));

    internal override void OnStoryStarted()
    {
        base.OnStoryStarted();
        // A quest saved mid-course resumes from the first countdown.
        ushort stage = Story.CurrentStage;
        // A saved stage from 11 to 99 sends the course back to stage 10; stage 100 or later is
        // left as is.
        if (stage > 10 && stage < 100)
        {
            Story.SetStage(10, true);
            return;
        }
        // Already at stage 10 with no stage change, so the countdown must be started directly.
        if (Story.CurrentStage == 10)
        {
            StartCountdown(10);
        }
    }

    internal override void OnStoryStage(ushort stage)
    {
        // Countdown stages and wave start stages do not overlap, so each stage starts at most one
        // of the two.
        if (Countdowns.ContainsKey(stage))
        {
            StartCountdown(stage);
        }
        foreach ((ushort start, string wave, ushort endStage) in Waves)
        {
            if (stage == start)
            {
                StartWave(wave, endStage);
            }
        }
        if (stage == 10)
        {
            Story.TryQueueSimpleScene("Intro",
                Story.AliasNamed("Loudspeaker"));
        }
        if (stage == 30 || stage == 40)
        {
            Story.TryQueueSimpleScene(
                stage == 30 ? "Cooldown" : "CooldownTwo",
                Story.AliasNamed("Loudspeaker"));
        }
        // From stage 100 on, neither a countdown nor a wave timeout may fire.
        if (stage >= 100)
        {
            // The course is over; no countdown or wave timeout may fire.
            CancelTimers();
        }
        if (stage == 150)
        {
            Story.StopQuest();
            return;
        }

        // The base handler runs for every stage except 150.
        base.OnStoryStage(stage);
    }

    private void StartCountdown(ushort stage)
    {
        if (!Countdowns.TryGetValue(stage, out ushort next))
        {
            return;
        }
        // Replaces any running countdown so that only one can fire.
        if (countdownTimer != 0)
        {
            Story.World.TimerService.Delete(countdownTimer);
        }
        int duration = CountdownSeconds;
        // The objective receives the duration in milliseconds, e.g. 30 seconds gives 30000.
        Story.SetObjectiveBatch(
            [4, 1],
            [(short)stage, (short)stage],
            [1, 1],
            0,
            true,
            (uint)(duration * 1000),
            255);
        countdownTimer = Story.World.TimerService.CreateTimer(duration, _ =>
        {
            countdownTimer = 0;
            // Advances only if the quest is still on the countdown's stage, so a stale expiry
            // after a reset does nothing.
            if (Story.Active && Story.CurrentStage == stage)
            {
                Story.SetStage(next, true);
            }
        }, dontLog: true);
        Logging.Write(LogLevel.Debug,
            "Live Fire: player 0x{0:X8} countdown at stage {1} ({2}s) -> {3}",
            Story.OwningPlayer, stage, duration, next);
    }

    private void StartWave(string wave, ushort endStage)
    {
        // Captured by the timeout closure and compared with the current generation when it fires.
        int generation = ++waveGeneration;
        currentWave = [];
        // A failed or empty spawn jumps straight to the end stage instead of waiting for the
        // timeout.
        if (!Story.StartEncounterWave(wave, onWaveSpawned: actors =>
            currentWave = actors.ToList()) || currentWave.Count == 0)
        {
            Logging.Write(LogLevel.Error,
                "Live Fire: wave '{0}' spawned nothing for player 0x{1:X8} — advancing to {2}",
                wave,
                Story.OwningPlayer,
                endStage);
            Story.SetStage(endStage, true);
            return;
        }
        Logging.Write(LogLevel.Debug,
            "Live Fire: player 0x{0:X8} '{1}' — {2} robot(s)",
            Story.OwningPlayer,
            wave,
            currentWave.Count);
        if (waveTimer != 0)
        {
            Story.World.TimerService.Delete(waveTimer);
        }
        waveTimer = Story.World.TimerService.CreateTimer(WaveTimeoutSeconds, _ =>
        {
            waveTimer = 0;
            // Returns if a newer wave started, timers were cancelled, or the end stage is already
            // recorded.
            if (!Story.Active || generation != waveGeneration ||
                Story.StageHistory.Contains(endStage))
            {
                return;
            }
            // Only robots still alive and not deleted are killed.
            List<Actor> stragglers = currentWave
                .Where(actor => actor is not null && !actor.IsDead &&
                    !actor.Deleted)
                .ToList();
            Logging.Write(LogLevel.Debug,
                "Live Fire: '{0}' not finished after {1}s — clearing {2} straggler(s)",
                wave,
                WaveTimeoutSeconds,
                stragglers.Count);
            foreach (Actor actor in stragglers)
            {
                actor.SetDead("Live Fire wave timeout");
            }
            // Checked again after the kills before setting the end stage.
            if (Story.Active && !Story.StageHistory.Contains(endStage))
            {
                Story.SetStage(endStage, true);
            }
        }, dontLog: true);
    }

    private void CancelTimers()
    {
        if (countdownTimer != 0)
        {
            Story.World.TimerService.Delete(countdownTimer);
        }
        if (waveTimer != 0)
        {
            Story.World.TimerService.Delete(waveTimer);
        }
        countdownTimer = waveTimer = 0;
        // Invalidates any wave timeout callback that is already scheduled.
        waveGeneration++;
    }

    internal override void OnStoryFinished(bool failed)
    {
        base.OnStoryFinished(failed);
        if (!failed)
        {
            Story.OwnerActor?.SetActorValue(
                CompletedValue,
                1,
                true,
                0,
                0,
                0,
                1);
        }
    }

    public override void Dispose()
    {
        // Stops both timers before base disposal so that no callback runs against a disposed
        // instance.
        CancelTimers();
        base.Dispose();
    }
}
