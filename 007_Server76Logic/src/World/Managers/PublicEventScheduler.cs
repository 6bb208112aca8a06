using System;
using Server76.Logic.Common;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.World.Managers;

/// <summary>
/// Fires a public event every <see cref="SlotMinutes"/> on the wall clock (xx:00, xx:20, xx:40), and
/// tries the top-of-hour events on the xx:00 slot. The events themselves are started by the world's
/// story manager; this only picks the cadence.
/// </summary>
public sealed class PublicEventScheduler
{
    public const int SlotMinutes = 20;
    private const double PollSeconds = 5;   // low-frequency — just tells us when a new 20-minute slot begins

    private readonly WorldStateService world;
    private DateTime lastSlot;
    private bool started;

    public PublicEventScheduler(WorldStateService world)
    {
        this.world = world;
    }

    /// <summary>The most recent slot boundary at or before <paramref name="now"/> (xx:00/xx:20/xx:40).</summary>
    public static DateTime SlotStart(DateTime now)
    {
        return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute - now.Minute % SlotMinutes, 0, now.Kind);
    }

    public static DateTime NextSlot(DateTime now) => SlotStart(now).AddMinutes(SlotMinutes);

    public static bool IsTopOfHour(DateTime slot) => slot.Minute == 0;

    public void Start()
    {
        if (started || world?.TimerService == null) return;
        started = true;
        lastSlot = SlotStart(DateTime.Now);

        world.TimerService.CreateTimer(PollSeconds, _ => Poll(), true, true, true, 0);
        Logging.Write(LogLevel.Warning, "PUBLIC EVENTS - Scheduler running; next public event slot at {0:HH:mm}.", NextSlot(DateTime.Now));
    }

    public DateTime NextSlotTime => NextSlot(DateTime.Now);

    private void Poll()
    {
        var slot = SlotStart(DateTime.Now);
        if (slot == lastSlot) return;
        lastSlot = slot;
        try { RunSlot(IsTopOfHour(slot), slot.ToString("HH:mm")); }
        catch (Exception ex) { Logging.Write(LogLevel.Error, "PUBLIC EVENTS - Slot {0:HH:mm} failed: {1}", slot, ex); }
    }

    /// <summary>
    /// Runs one slot: at the top of the hour this tries the top-of-hour events first and, if nothing
    /// could start, falls through to a scheduled public event. Returns a log-friendly outcome description.
    /// </summary>
    public string RunSlot(bool topOfHour, string label = "now")
    {
        if (world.ActorManager.PeerCount == 0)
        {
            Logging.Write(LogLevel.Trace, "PUBLIC EVENTS - Slot {0}: nobody online, skipped.", label);
            return $"Slot {label}: nobody online, skipped";
        }

        if (topOfHour)
        {
            string chained = world.StoryManager.StartTopOfHourEvents();
            if (chained != null)
            {
                Logging.Write(LogLevel.Warning, "PUBLIC EVENTS - Slot {0}: {1}.", label, chained);
                return $"Slot {label}: {chained}";
            }
        }

        string random = world.StoryManager.StartScheduledPublicEvent();
        string outcome = random ?? "no public event could start (all on cooldown, conditions unmet, or PublicEventsOnCD is set)";
        Logging.Write(LogLevel.Warning, "PUBLIC EVENTS - Slot {0}: {1}.", label, outcome);
        return $"Slot {label}: {outcome}";
    }
}
