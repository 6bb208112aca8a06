using System;

namespace Server76.Logic.QuestsContainer;

/// <summary>The countdown of one stage of a timed training course.</summary>
internal sealed class EN05TrainingClock(ushort stage, double seconds)
{
    private bool expired;
    internal ushort Stage { get; } = stage;
    internal double Remaining { get; private set; } = seconds;

    /// <summary>
    /// Advances the deadline. On the tick it reaches zero returns the next stage
    /// (20 after the intro, 120 otherwise); on every other tick returns zero.
    /// </summary>
    internal ushort Advance(double seconds)
    {
        // Ticks after expiry and zero, negative or non-finite elapsed times are ignored, so the
        // next stage is returned only once.
        if (expired || !double.IsFinite(seconds) || seconds <= 0) return 0;
        // Clamped at zero, e.g. 0.4s remaining advanced by 1.02s gives 0.
        Remaining = Math.Max(0, Remaining - seconds);
        if (Remaining > 0) return 0;
        expired = true;
        return Stage == 10
            ? (ushort)20
            : (ushort)120;
    }
}
