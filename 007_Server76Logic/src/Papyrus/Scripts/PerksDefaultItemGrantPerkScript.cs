/*
 * Grants an item to an actor on a recurring schedule and tracks progress in an actor value. Run
 * starts a repeating timer for each actor and effect pair, stored in a static dictionary.
 * OnEffectFinish removes and deletes that timer, and Tick also ends it once the actor is no longer
 * session-bound or the entry is gone. Each Tick adds its tick length to the buildup value; when
 * buildup reaches the interval, it grants up to the configured amount, limited by how many the
 * actor already holds, then resets buildup to 0.
 */
using System.Collections.Concurrent;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Perks/PerksDefaultItemGrantPerkScript.c
/// While the perk effect is active, accumulates a hidden actor value; each time the value
/// reaches the grant interval, adds the item to Owner without exceeding the held-amount cap
/// and resets buildup. Uses one recurring TimerService tick of at most BuildupStepSeconds.
/// </summary>
public class PerksDefaultItemGrantPerkScript(VMAD esmData, WorldStateService worldStateService)
    : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// Upper bound on a tick. An interval of 300 seconds ticks every 60 seconds, so buildup moves
    /// in 60-second steps, while an interval of 20 ticks every 20 seconds.
    /// </summary>
    private const float BuildupStepSeconds = 60f;

    /// <summary>
    /// Static, so timers are shared across instances, with one timer per actor and effect pair.
    /// </summary>
    private static readonly ConcurrentDictionary<(uint OwnerId, uint EffectId), uint> timers = new();

    /// <summary>
    /// Both Run overloads start the same timer. The session overload uses the session's active
    /// actor.
    /// </summary>
    public override void Run(AccountSession? session, TesObject? tesObject)
        => Start(session?.ActiveActor, tesObject);

    public override void Run(Actor? actor, TesObject? tesObject)
        => Start(actor, tesObject);

    public override void OnEffectFinish(Actor? target, TesObject? effectHost)
    {
        if (target == null || effectHost == null)
            return;

        // Deletes the timer only if this pair still has one registered.
        if (timers.TryRemove((target.EntityId, effectHost.EntityId), out uint timer))
            worldStateService.TimerService.Delete(timer);
    }

    private void Start(Actor? actor, TesObject? effectHost)
    {
        if (actor?.IsSessionBound != true || effectHost == null)
            return;

        uint item = GetObjectProperty("GrantItem");
        uint buildupActorValue = GetObjectProperty("GrantItemBuildup");
        float interval = GetFloatProperty("Time");
        // Amount is at least 1, and the cap is at least the amount. For example, GrantItemAmount 3
        // with MaxGrantItems 2 gives a cap of 3.
        int amount = Math.Max(1, GetIntProperty("GrantItemAmount", 1));
        int maximum = Math.Max(amount, GetIntProperty("MaxGrantItems", amount));

        // Without an item, a buildup actor value or a positive Time, no timer is started.
        if (item == 0 || buildupActorValue == 0 || interval <= 0f)
            return;

        var key = (actor.EntityId, effectHost.EntityId);

        if (timers.ContainsKey(key))
            return;

        double tickSeconds = Math.Min(BuildupStepSeconds, interval);
        // All grant settings are passed into the callback now, so property changes after start do
        // not affect a running timer.
        uint timer = worldStateService.TimerService.CreateTimer(
            tickSeconds,
            _ => Tick(actor, key, item, buildupActorValue, interval, amount, maximum, (float)tickSeconds),
            repeat: true);

        // A concurrent start for the same key already added its timer, so this one is deleted.
        if (!timers.TryAdd(key, timer))
            worldStateService.TimerService.Delete(timer);
    }

    private void Tick(
        Actor actor,
        (uint OwnerId, uint EffectId) key,
        uint item,
        uint buildupActorValue,
        float interval,
        int amount,
        int maximum,
        float elapsed)
    {
        // Stops when the actor is no longer session-bound or OnEffectFinish has removed the entry.
        // TryRemove handles the first case, where the entry still exists.
        if (actor?.IsSessionBound != true || !timers.ContainsKey(key))
        {
            if (timers.TryRemove(key, out uint timer))
                worldStateService.TimerService.Delete(timer);

            return;
        }

        // Buildup starts from the actor value's display value, or 0 if it cannot be read, and
        // grows by one tick, capped at the interval. For example, with interval 90 and 60-second
        // ticks it goes 60, then min(90, 120) = 90, which grants.
        float buildup = actor.TryGetDisplayValue(buildupActorValue, out float value) ? value : 0f;
        buildup = Math.Min(interval, buildup + elapsed);

        if (buildup < interval)
        {
            SetBuildup(actor, buildupActorValue, buildup);
            return;
        }

        // Counts every stack of this form ID, clamping each stack count to int range before
        // summing.
        int held = actor.Inventory.GetAllItems()
            .Where(entry => entry.ItemFormID == item)
            .Sum(entry => (int)Math.Min(entry.Count, int.MaxValue));

        // Grants at most the amount and never past the cap. For example, amount 2, cap 5 and 4
        // held gives 1.
        int times = Math.Min(amount, Math.Max(0, maximum - held));

        // At the cap, buildup is held at the full interval, so the next tick that finds room
        // grants at once.
        if (times == 0)
        {
            SetBuildup(actor, buildupActorValue, interval);
            return;
        }

        ESMFormIDToSignature? signature = worldStateService.DataService.GetSignatureByFormID(item);

        // A leveled item list is rolled once per grant at the owner's normalized player level. Any
        // other form is added directly as that many copies.
        if (signature?.Signature == Server76.Common.Common.WorldSpaceSignature.LeveledItem)
        {
            // If the LVLI record cannot be loaded, nothing is granted and buildup is not reset, so
            // the next tick tries again.
            if (worldStateService.DataService.Get<LVLI>(item) is not { } leveledItem)
                return;

            for (int i = 0; i < times; ++i)
            {
                worldStateService.Inventories.ProcessLeveledItemList(
                    leveledItem, actor.EntityId, Actor.NormalizePlayerLevel(actor.Session.PlayerSession.Level),
                    false, 1f, actor);
            }
        }
        else
        {
            worldStateService.Inventories.AddItem(
                actor, item, times, -2, supressFanfare: false);
        }

        // Buildup resets only after a grant, so the next grant needs a full interval again.
        SetBuildup(actor, buildupActorValue, 0f);
        Logging.Write(LogLevel.Debug,
            "DefaultItemGrantPerkScript: granted {0}x {1} to {2} (cap {3}).",
            times, item.ToHex(), actor.EntityId.ToHex(), maximum);
    }

    /// <summary>
    /// Writes the value, a flag that is true for any nonzero value, and as the last argument the
    /// value truncated to an integer and clamped to short range.
    /// </summary>
    private static void SetBuildup(Actor actor, uint actorValue, float value)
        => actor.SetActorValue(
            actorValue, value, value != 0f,
            0f, 0f, 0f, (short)Math.Clamp((int)value, short.MinValue, short.MaxValue));

    public override void Run(TesObject? tesObject)
    {
    }

    public override void Dispose()
    {
    }
}
