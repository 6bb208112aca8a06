/*
 * Runs a per-stage countdown for timed training quests: stages 10 and 20 each get an
 * EN05TrainingClock and a repeating timer whose OnClockTick feeds the measured elapsed time into
 * the clock. When the clock runs out, the tick cancels the timer and sets the stage the clock
 * returns (20 after 10, 120 after 20, or 100 when the subclass reports the exercise unresolvable).
 * Stages 99 and above cancel the clock; 99 and 150 stop the quest, 120 queues a failure scene and
 * 100 a success scene. The fields timer, lastTick and clock are shared between these paths, and
 * CancelClock clears them before any new clock and on Dispose.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using System;
using System.Diagnostics;
using Server76.Common.Common;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Common base for the timed training courses. Stage 10 and stage 20 each run an
/// <see cref="EN05TrainingClock"/> whose duration comes from a GLOB. A one-second timer
/// advances the clock, sets the next stage when it expires and repaints the objective's
/// remaining time.
/// </summary>
public abstract class EN05TimedTrainingCourseBase : EN05TrainingCourseBase
{
    private uint timer;
    private long lastTick;
    private EN05TrainingClock clock;

    /// <summary>True once the exercise stage's countdown is running; hits only count then.</summary>
    protected bool ExerciseRunning => Story.Active &&
        Story.CurrentStage is >= 20 and < 99 &&
        clock?.Stage == 20 && clock.Remaining > 0;

    /// <summary>Quest-specific start of the exercise stage (init targets, position script...).</summary>
    protected virtual void BeginExercise() { }

    /// <summary>True when the exercise can legitimately expire without an unresolvable
    /// reference — e.g. the target list plan filled to nothing.</summary>
    protected virtual bool ExerciseUnresolvable => false;

    internal override void OnStoryStarted()
    {
        base.OnStoryStarted();
        // Any stage from 10 to 98 rewinds to 10; only when already at 10 is the clock started
        // here, otherwise the method returns straight after SetStage(10).
        if (Story.CurrentStage is >= 10 and < 99)
        {
            if (Story.CurrentStage != 10)
            {
                Story.SetStage(10);
                return;
            }
            StartClock(10);
        }
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage is 10 or 20)
        {
            StartClock(stage);
        }
        else if (stage >= 99)
        {
            CancelClock();
            // Stages 99 and 150 return before base.OnStoryStage, while 120 still falls through to
            // it.
            if (stage is 99 or 150) { Story.StopQuest(); return; }
            if (stage == 120)
                Story.TryQueueSimpleScene("Failure", Story.AliasNamed("Loudspeaker"));
            if (stage == 100)
            {
                uint sayTo = Story.AliasNamed("Loudspeaker");
                // When the success scene cannot be queued, stage 105 is set directly.
                if (!Story.TryQueueSimpleScene("Success", sayTo, 105))
                    Story.SetStage(105);
                return;
            }
        }
        else if (ExerciseRunning) PublishClock();
        base.OnStoryStage(stage);
    }

    internal static uint TimerGlobal(uint quest, ushort stage)
    {
        if (stage == 10) return 0x00345AC3;
        // Stage 10 reads one shared global for every course; stage 20 uses a separate global for
        // the obstacle course's FormId.
        return quest == 0x0009C824 ? 0x00345AE9u : 0x00345AC4u;
    }

    private void StartClock(ushort stage)
    {
        // Re-entering the same stage while a timer exists keeps the remaining time and only
        // repaints it.
        if (clock?.Stage == stage && timer != 0)
        {
            PublishClock();
            return;
        }
        CancelClock();
        // Without the GLOB the duration falls back to 15 s for stage 10, 120 s for the obstacle
        // course's stage 20, and 30 s otherwise.
        float seconds = Story.World.DataService.Get<GLOB>(TimerGlobal(FormId, stage))?.Fltv ??
            (stage == 10 ? 15 : FormId == 0x0009C824 ? 120 : 30);
        clock = new EN05TrainingClock(stage, seconds);
        Logging.Write(LogLevel.Trace, "Training timer: quest 0x{0:X8} player 0x{1:X8} stage {2}, duration {3}s",
            FormId, Story.OwningPlayer, stage, seconds);
        // The start time is taken before the timer exists, so the first tick measures from clock
        // creation.
        lastTick = Stopwatch.GetTimestamp();
        timer = Story.World.TimerService.CreateTimer(
            1d, OnClockTick, true, true, false, 0);
        if (stage == 20) BeginExercise();
        PublishClock();
    }

    private void PublishClock()
    {
        if (clock is null) return;
        if (clock.Stage == 10)
            Story.SetObjective(20, QuestObjectiveState.Dormant, QuestObjectiveInstanceEvent.Removed, 0);
        else
            Story.SetObjective(10, QuestObjectiveState.CompletedDisplayed, QuestObjectiveInstanceEvent.Completed, 0);
        // Remaining time is sent in milliseconds, rounded up and never below 1: 14.2 s gives
        // 14200, and 0 s gives 1.
        Story.SetObjectiveBatch([4, 1],
            [(short)clock.Stage, (short)clock.Stage],
            [1, 1],
            0,
            true, (uint)Math.Max(1, Math.Ceiling(clock.Remaining * 1000)), 255, false);
    }

    private void CancelClock()
    {
        if (timer != 0) Story.World.TimerService.Delete(timer);
        timer = 0;
        clock = null;
    }

    public override void Dispose()
    {
        CancelClock();
        base.Dispose();
    }

    private void OnClockTick(uint _)
    {
        if (!Story.Active) { CancelClock(); return; }
        long now = Stopwatch.GetTimestamp();
        // Real elapsed time is subtracted, not a fixed second, so a tick arriving 1.3 s late still
        // removes 1.3 s.
        ushort next = clock.Advance(Stopwatch.GetElapsedTime(lastTick, now).TotalSeconds);
        lastTick = now;
        // An exercise with nothing to hit passes on time-out instead of failing.
        if (next == 120 && ExerciseUnresolvable)
        {
            Logging.Write(LogLevel.Warn, "Training: quest 0x{0:X8} has no targets/checkpoints for player 0x{1:X8} — passing the course on time-out",
                FormId, Story.OwningPlayer);
            next = 100;
        }
        if (next != 0)
        {
            // Clock and timer are cleared before SetStage, not after, so anything set up by the
            // stage change is not removed by this tick.
            CancelClock();
            Logging.Write(LogLevel.Trace, "Training timer: quest 0x{0:X8} player 0x{1:X8} expired; next stage {2}",
                FormId, Story.OwningPlayer, next);
            Story.SetStage(next);
        }
        else PublishClock();
    }
}
