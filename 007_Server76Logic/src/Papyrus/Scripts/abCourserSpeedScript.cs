/*
 * Grants a spell once to an actor that has been hit while below a health fraction, for as long as
 * the effect lasts. State lives in two static dictionaries that every instance shares, keyed by
 * the target's entity id and the effect host's reference form id. OnHit only queues a 0.01-second
 * timer, and TryPowerUp does the health check when it fires. OnEffectStart and OnEffectFinish
 * clear both entries, so a new application of the effect can power up again.
 */
using System.Collections.Concurrent;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public sealed class AbCourserSpeedScript : ScriptBase
{
    /// <summary>
    /// Holds the pairs that already received the spell; while a pair is here, further hits on it
    /// are ignored.
    /// </summary>
    private static readonly ConcurrentDictionary<(uint Target, uint Host), byte> poweredUp = new();
    /// <summary>
    /// Marks the pairs with a check already queued. A burst of hits before the timer fires queues
    /// only one check, because TryAdd fails for the rest.
    /// </summary>
    private static readonly ConcurrentDictionary<(uint Target, uint Host), byte> pending = new();

    public override void OnEffectStart(Actor target, TesObject effectHost,
        Actor caster, float magnitude, uint duration)
    {
        var key = Key(target, effectHost);
        poweredUp.TryRemove(key, out _);
        pending.TryRemove(key, out _);
    }

    public override void OnHit(Actor target, TesObject effectHost, Actor attacker,
        uint sourceFormId, bool isMeleeHit, bool wasBlocked)
    {
        if (target == null || target.IsDead)
            return;

        var key = Key(target, effectHost);
        if (poweredUp.ContainsKey(key) || !pending.TryAdd(key, 0))
            return;

        // The pending mark is removed before TryPowerUp runs. If this check finds health still too
        // high, a later hit can queue a fresh one.
        worldStateService.TimerService.CreateTimer(0.01f,
            timerId =>
            {
                pending.TryRemove(key, out _);
                TryPowerUp(target, key);
            }, false, true, false, 0);
    }

    public override void OnEffectFinish(Actor target, TesObject effectHost)
    {
        var key = Key(target, effectHost);
        pending.TryRemove(key, out _);
        poweredUp.TryRemove(key, out _);
    }

    private void TryPowerUp(Actor target, (uint Target, uint Host) key)
    {
        if (target == null || target.IsDead || poweredUp.ContainsKey(key))
            return;

        var core = target.GetComponent<ActorCoreSnapshotComponent>();
        // HealthThreshhold is a fraction of base health and defaults to 0.5. With base 200, 80 HP
        // gives 0.4 and passes; 100 HP gives exactly 0.5 and does not.
        float health = GetFloatProperty("HealthThreshhold", 0.5f);
        // A missing core component or a base health of 0 or less stops here, which also keeps the
        // division from using a zero divisor.
        if (core == null || core.BaseHealth <= 0f ||
            target.GetCurrentHP() / core.BaseHealth >= health)
            return;

        uint spell = GetObjectProperty("CourserPowerUp");
        // TryAdd marks the pair before the spell is applied, so a second check that also passed
        // gets false and does not apply it again.
        if (spell == 0 || !poweredUp.TryAdd(key, 0))
            return;

        worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(target, spell,
            target, 1f, 0);
    }

    /// <summary>
    /// A null target or host puts 0 in its slot of the key.
    /// </summary>
    private static (uint Target, uint Host) Key(Actor target, TesObject effectHost)
        => (target?.EntityId ?? 0, effectHost?.ReferenceFormID ?? 0);

    public override void Dispose()
    {
    }

    public AbCourserSpeedScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
