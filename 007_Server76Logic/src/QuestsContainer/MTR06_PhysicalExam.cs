/*
 * Runs the timed objectives of a physical exam quest. Stages 10 and 20 each arm a countdown whose
 * length and expiry stage come from the objective's global and stage-to-set data, with fallbacks.
 * When the timer expires it sets the expiry stage, unless the quest is inactive, the objective has
 * changed, or stage 100 is recorded. Stages 100 to 150 cancel any timer, then pass, complete, fail
 * or stop the quest. A quest resumed at stages 10..99 is sent to 150, which stops it.
 */
using System;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using static Server76.Logic.Common.Logging;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class MTR06_PhysicalExam : MTRQuestBase
{
    private const short CountdownObjective = 10;
    private const short RaceObjective = 15;
    /// <summary>
    /// A timer value of 0 means no timer is live. timedObjective lets a callback detect that its
    /// timer was replaced or cancelled.
    /// </summary>
    private uint timer;
    private short timedObjective;

    protected override FormIndexLists.Quests MTRQuestIndex => FormIndexLists.Quests.MTR06_PhysicalExam;

    internal override void OnStoryStarted()
    {
        base.OnStoryStarted();
        if (Story.CurrentStage == 10)
        {
            // This arms the countdown when the quest starts already at stage 10, the same way the
            // stage-10 branch does.
            StartObjectiveTimer(CountdownObjective, 15, 20);
        }
    }

    internal override void OnStoryResumed()
    {
        ushort stage = Story.CurrentStage;
        if (stage is >= 10 and < 100)
        {
            Story.SetStage(150, true);
        }
    }

    internal override void OnStoryStage(ushort stage)
    {
        if (stage == 10)
        {
            StartObjectiveTimer(CountdownObjective, 15, 20);
        }
        else if (stage == 20)
        {
            StartObjectiveTimer(RaceObjective, 180, 120);
        }
        else if (stage == 100)
        {
            CancelTimer();
            SetStage(110);
        }
        else if (stage == 110)
        {
            CancelTimer();
            Story.CompleteQuest();
        }
        else if (stage == 120)
        {
            CancelTimer();
            Story.FailQuest();
        }
        else if (stage == 150)
        {
            CancelTimer();
            Story.StopQuest();
        }
    }

    private void StartObjectiveTimer(short objective, float fallbackSeconds, ushort fallbackStage)
    {
        // Cancelling first leaves at most one timer live per quest.
        CancelTimer();
        var qotm = Story.Definition.Objectives?
            .FirstOrDefault(value => value.Index == objective);
        uint glob = qotm?.QOTM_Glob ?? 0;
        // A missing global or one with no value uses the fallback, and so does a value of 0 or
        // less.
        float seconds = glob == 0
            ? fallbackSeconds
            : Story.World.DataService.Get<ESM.Signatures.GLOB>(glob)?.Fltv ?? fallbackSeconds;
        if (seconds <= 0)
        {
            seconds = fallbackSeconds;
        }
        // A StageToSet that is null or 0 uses the fallback. For example, the countdown with no
        // stage data expires to stage 20.
        ushort expiryStage = qotm?.StageToSet is > 0 ? qotm.StageToSet!.Value : fallbackStage;

        ushort armedAt = Story.CurrentStage;

        timedObjective = objective;
        // The duration is converted to milliseconds, rounded up, with a minimum of 1. For example,
        // 15 s becomes 15000 and 0.0004 s becomes 1.
        Story.SetObjectiveBatch(
            [4, 1],
            [objective, objective],
            [1, 1],
            0,
            true,
            (uint)Math.Max(1, Math.Ceiling(seconds * 1000)));
        timer = Story.World.TimerService.CreateTimer(seconds, _ =>
        {
            timer = 0;
            // Ignore a firing that raced a timer we already deleted or a
            // relaunch, and never expire an exam this player has cleanly
            // finished (stage 100).
            if (!Story.Active || timedObjective != objective || Story.HasStage(100))
            {
                return;
            }
            Write(LogLevel.Debug, "MTR06_PhysicalExam: player 0x{0:X8} objective {1} timer ({2}s, armed at stage {3}) expired -> stage {4}",
                Story.OwningPlayer, objective, seconds, armedAt, expiryStage);
            Story.SetStage(expiryStage, true);
        });
    }

    private void CancelTimer()
    {
        if (timer != 0)
        {
            Story.World.TimerService.Delete(timer);
        }
        // Both fields are cleared even when no timer existed, so a late callback sees a mismatched
        // objective.
        timer = 0;
        timedObjective = 0;
    }
}
