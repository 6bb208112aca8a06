using System;

namespace Server76.Logic.Quest.Base;

/// <summary>
/// Schedules a stage's completion after a real delay, for events (music,
/// recordings) that play for a fixed duration. The wait is only started
/// when the start stage is done and the end stage is not; Cancel discards
/// any pending wait.
/// </summary>
internal sealed class QuestStageWait
{
    private bool pending;
    /// <summary>
    /// Bumped by every new wait and by Cancel; a callback whose captured token is stale does
    /// nothing.
    /// </summary>
    private int generation;

    internal void Restore(Func<ushort, bool> done, ushort start, ushort end,
        float seconds, Action<float, Action> schedule, Action complete)
    {
        if (pending || !done(start) || done(end))
        {
            return;
        }

        pending = true;
        int token = ++generation;
        schedule(seconds, () =>
        {
            if (!pending || token != generation)
            {
                return;
            }

            pending = false;
            // Stages may change during the delay, so they are checked again before completing.
            if (done(start) && !done(end))
            {
                complete();
            }
        });
    }

    internal void Cancel()
    {
        pending = false;
        ++generation;
    }
}
