/*
 * Toggleable arc trap: the polling Run reads the on/off state, where the object is in its firing
 * cycle and a per-object cooldown, then casts the arc spell on every living player in range. The
 * activation Run flips the on/off state. Both methods share two static dictionaries keyed by
 * EntityId, so state is shared across script instances. Whichever handler sees an object first
 * seeds its state from StartsOn.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Electrical hazard that is switched on and off by activation.
///
/// While on, casts the TrapElectricArcSpell on every living player within range,
/// at most once per second.
///
/// firingTime and firingPauseTime are given in seconds; zero or missing means 3s each.
/// A negative firingTime keeps the hazard firing all the time.
/// </summary>
public class CyclicElectricalHazard : ScriptBase
{
    private const float DefaultFiringMs = 3000f;
    private const float DefaultPauseMs  = 3000f;
    private const float DefaultTargetDistance = 256f;
    private const double ShotCooldownMs = 1000;

    // Per-device state
    private static readonly ConcurrentDictionary<uint, bool>   turnedOn = new();
    /// <summary>
    /// Holds the timestamp of the last poll that hit at least one player. Polls that hit nobody
    /// leave it unchanged, so the cooldown counts only from real hits.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, double> lastShot = new();

    public override bool PollsOnUpdate => true;

    public override void Run(TesObject tesObject)
    {
        if (tesObject == null || tesObject.Deleted || tesObject.Disabled) return;
        // Objects with default Bounds are skipped before any on/off state is seeded.
        if (tesObject.Bounds == default) return;

        bool isOn = turnedOn.GetOrAdd(tesObject.EntityId, _ => GetBooleanProperty("StartsOn", true));
        if (!isOn) return;

        uint spellId = GetObjectProperty("TrapElectricArcSpell");
        if (spellId == 0) return;

        double now = worldStateService.Timestamp;

        // Firing window: hazard only fires within that window of each cycle
        float firingMs = PropMs("firingTime", DefaultFiringMs);
        // A negative firingTime skips the window test entirely, so only the cooldown limits
        // firing.
        if (firingMs >= 0)
        {
            float pauseMs = PropMs("firingPauseTime", DefaultPauseMs);
            double cyclePeriod = firingMs + pauseMs;
            if (cyclePeriod <= 0) return;
            // The phase comes from the shared timestamp, not from when the hazard was switched on.
            // With 3000 ms firing and 3000 ms pause the period is 6000: now = 7500 gives 1500 and
            // fires, while now = 10000 gives 4000 and returns.
            if (now % cyclePeriod >= firingMs) return;
        }

        // Cooldown
        if (lastShot.TryGetValue(tesObject.EntityId, out double prev) && now - prev < ShotCooldownMs)
            return;

        // Range scales with the object: a TargetDistance of 256 at Scale 2 gives 512. A missing or
        // non-positive distance falls back to 256, and a non-positive scale falls back to 1.
        float rangeScale = PropDistance("TargetDistance", DefaultTargetDistance)
                         * (tesObject.Scale <= 0f ? 1f : tesObject.Scale);
        // Outside Appalachia, player positions are compared with CurrentCellSpace instead of
        // Position.
        Vector3 deviceSpace = tesObject.LocationId == WorldStateService.Appalachia
            ? tesObject.Position
            : tesObject.CurrentCellSpace;

        bool anyHit = false;
        foreach (var session in worldStateService.ActorManager.GetPeers())
        {
            var actor = session?.ActiveActor;
            if (actor == null || actor.Disabled || actor.IsDead) continue;
            if (Vector3.Distance(actor.Position, deviceSpace) > rangeScale) continue;

            // Cast on the player.
            worldStateService.AddInstantEffect(
                actor,
                tesObject.EntityId,
                spellId,
                tesObject.EntityId,
                Server76.Common.Common.CastingSource.Instant,
                0f,
                0,
                null,
                0);
            anyHit = true;
        }

        if (anyHit)
        {
            lastShot[tesObject.EntityId] = now;
            Logging.Write(LogLevel.Info,
                "CyclicElectricalHazard {0} arced spell {1}",
                tesObject.EntityId.ToHex(), spellId.ToHex());
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (tesObject == null || !tesObject.IsActivated) return;
        // The flag is cleared first so that one activation toggles the state only once.
        tesObject.IsActivated = false;

        // Toggle on/off.
        bool wasOn = turnedOn.GetOrAdd(tesObject.EntityId, _ => GetBooleanProperty("StartsOn", true));
        turnedOn[tesObject.EntityId] = !wasOn;

        Logging.Write(LogLevel.Info,
            "CyclicElectricalHazard {0} toggled {1}",
            tesObject.EntityId.ToHex(), !wasOn ? "ON" : "OFF");
    }

    /// <summary>
    /// Converts seconds to milliseconds: 1.5 gives 1500, and 0 gives the default. A value of -1
    /// gives -1000, which keeps the negative always-firing case.
    /// </summary>
    private float PropMs(string name, float defaultMs)
    {
        float v = GetFloatProperty(name);
        // Papyrus stores seconds; if zero/missing, use default ms.
        return v == 0f ? defaultMs : v * 1000f;
    }

    private float PropDistance(string name, float def)
    {
        float v = GetFloatProperty(name);
        return v > 0f ? v : def;
    }

    public override void Dispose() {}

    public CyclicElectricalHazard(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService) {}
}
