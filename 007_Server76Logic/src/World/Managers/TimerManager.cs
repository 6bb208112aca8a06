/*
 * Keeps a thread-safe table of timer entries keyed by an increasing id and drives them from the
 * service tick. Init must run before any timer is created, because it builds the table and
 * registers the service for update ticks. Callers add entries through CreateTimer or its wrappers
 * and get back the id, which they later pass to Delete or UpdateTimer. Each tick walks a snapshot
 * of the table, ticks the entries that are enabled and drops the ones marked for removal.
 */
using Server76.Logic.Common;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers.Timers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Server76.Logic.World.Managers;

public class TimerManager : ServiceBase
{
    private ConcurrentDictionary<uint, TimerEntry> callbacks;
    /// <summary>
    /// Interlocked.Increment returns the incremented value, so the first id handed out is 2, not 1.
    /// </summary>
    private uint nextId = 1;

    public override void Dispose()
    {
        // Once the table is null, Tick returns at once and does nothing.
        callbacks.Clear();
        callbacks = null;
    }

    public override void Tick(float deltaSeconds)
    {
        // Snapshot keys to avoid enumerate errors on other threads
        if (callbacks == null)
        {
            return;
        }

        // Entries added or removed while this loop runs do not disturb it; they are seen on the
        // next tick.
        var keys = callbacks.ToArray();

        foreach (var item in keys)
        {
            try
            {
                // Disabled entries that are not marked for removal are neither ticked nor removed;
                // they stay in the table.
                if (item.Value.Enabled && !item.Value.ShouldRemove)
                {
                    if (!item.Value.IsLongRunning)
                    {
                        // The age is measured from creation, not from the last reset.
                        // NotifiedLongRunning makes this error appear at most once per entry.
                        if ((DateTime.Now - item.Value.Created).TotalMinutes >= 5 &&
                            !item.Value.NotifiedLongRunning)
                        {
                            Logging.Write(LogLevel.Error, "Long running timer id detected w/o long running flag! - {0}",
                                          item.Value.Id);
                            item.Value.NotifiedLongRunning = true;
                        }
                    }

                    item.Value.Tick(deltaSeconds);
                }
                else if (item.Value.ShouldRemove)
                {
                    // Removal happens one tick after ShouldRemove is set, not inside the entry's
                    // own tick.
                    callbacks.TryRemove(item.Key, out _);
                }
            }
            catch (Exception e)
            {
                Logging.Write(LogLevel.Error,
                              "TimerService Tick Error on callback: Error {0}", e);
            }
        }
    }

    public uint CreateTimer(double seconds, Action<uint> callback, bool repeat = false, bool dontLog = false,
                            bool isLongRunning = false, int amount = 0)
    {
        // Interlocked keeps ids unique when timers are created from several threads at once.
        uint newId = Interlocked.Increment(ref nextId);

        var timer = new TimerEntry
        {
            Created = DateTime.Now,
            Id = newId,
            Callback = callback,
            CallTime = seconds,
            CurrentTime = 0,
            Enabled = true,
            Repeat = repeat,
            ShouldRemove = false,
            IsLongRunning = isLongRunning,
            TotalTicks = amount,
        };

        callbacks.TryAdd(newId, timer);

        return newId;
    }

    public uint CreateAnimationTimer(TesObject obj, string sequenceName, Action<uint> callback,
                                     double fallbackSeconds = 0, double paddingSeconds = 0, bool dontLog = false)
    {
        double seconds = fallbackSeconds;
        ESMService esm = ServiceHost.GetService<ESMService>();

        if (esm != null && esm.TryGetObjectAnimationDuration(obj, sequenceName, out float duration))
        {
            seconds = duration;
        }

        // Padding is applied to either the looked-up duration or the fallback, and the result is
        // clamped at zero. For example, a duration of 1.2 with padding of -2 gives 0.
        seconds = Math.Max(0, seconds + paddingSeconds);

        if (!dontLog)
        {
            Logging.Write(LogLevel.Normal, "Animation timer for {0} sequence {1}: {2:0.###}s",
                          obj == null ? "null" : $"0x{obj.EntityId:X8}", sequenceName, seconds);
        }

        // Animation timers always fire once, because repeat is passed as false.
        return CreateTimer(seconds, callback, false, dontLog);
    }

    public uint CreateAnimationTimer(uint formId, string sequenceName, Action<uint> callback,
                                     double fallbackSeconds = 0, double paddingSeconds = 0, bool dontLog = false)
    {
        double seconds = fallbackSeconds;
        ESMService esm = ServiceHost.GetService<ESMService>();

        if (esm != null && esm.TryGetRawObjectAnimationDuration(formId, sequenceName, out float duration))
        {
            seconds = duration;
        }

        seconds = Math.Max(0, seconds + paddingSeconds);

        if (!dontLog)
        {
            Logging.Write(LogLevel.Normal, "Animation timer for form {0} sequence {1}: {2:0.###}s",
                          $"0x{formId:X8}", sequenceName, seconds);
        }

        return CreateTimer(seconds, callback, false, dontLog);
    }

    public void Delete(uint id)
    {
        callbacks.TryRemove(id, out _);
    }

    public void InvokeOnTrue(Func<uint, bool> value, Action callback)
    {
        // Polls the predicate every 0.5 seconds on a repeating, unlogged timer. The timer keeps
        // running until the predicate returns true or throws, and either case deletes it.
        CreateTimer(0.5, id =>
        {
            try
            {
                if (value.Invoke(id))
                {
                    Logging.Write(LogLevel.Normal, "InvokeOnTrue triggered true");

                    callback.Invoke();
                    Delete(id);
                }
            }
            catch (Exception e)
            {
                Logging.Write(LogLevel.Error, "Error during InvokeOnTrue - {0}", e);
                Delete(id);
            }
        }, true, true);
    }

    public void UpdateTimer(uint id, float nextUpdate)
    {
        // The indexer throws KeyNotFoundException for an unknown or already deleted id. Resetting
        // CurrentTime restarts the countdown with the new interval.
        callbacks[id].CurrentTime = 0;
        callbacks[id].CallTime = nextUpdate;
    }

    public override void Init()
    {
        callbacks = new ConcurrentDictionary<uint, TimerEntry>();
        ServiceHost.ToggleUpdateTick(this, true);
    }
}
