/*
 * Adds elapsed time to one timer on each Tick and invokes its callback with Id once CurrentTime
 * reaches CallTime. Tick never checks Enabled or ShouldRemove; it only sets them.
 */
using System;

namespace Server76.Logic.World.Managers.Timers;

public class TimerEntry
{
    public uint Id { get; set; }
    public Action<uint> Callback { get; set; }
    public double CallTime { get; set; }
    public double CurrentTime { get; set; }
    public bool Enabled { get; set; }
    public bool Repeat { get; set; }
    public bool ShouldRemove { get; set; }
    public DateTime Created { get; set; }
    public bool IsLongRunning { get; set; }
    public bool NotifiedLongRunning { get; internal set; }
    public int TotalTicks { get; internal set; }

    public void Tick(double deltaSeconds)
    {
        CurrentTime += deltaSeconds;
        if (CurrentTime >= CallTime)
        {
            if (!Repeat)
            {
                Enabled = false;
                ShouldRemove = true;
            }
            else
            {
                // Overshoot is dropped on restart. With CallTime 1.0 and ticks of 0.6, the timer
                // fires at 1.2 and again at 2.4 elapsed, not at 2.0.
                CurrentTime = 0;
            }

            // Invoke the callback
            Callback?.Invoke(Id);

            // If TotalTicks is set, count down the ticks.
            if (TotalTicks == 0) return;
            // A TotalTicks of zero means no limit. A positive value counts down once per firing,
            // and the firing that reaches zero disables the timer and flags it for removal, even
            // when Repeat is set.
            TotalTicks--;
            if (TotalTicks != 0) return;
            ShouldRemove = true;
            Enabled = false;
        }
    }
}
