/*
 * Sets off an explosion at an actor's position at random intervals for as long as a magic effect
 * stays on that actor. OnEffectStart creates one repeating timer per actor and effect-host pair
 * and stores it in a static map. Each Tick checks that the actor is alive and still holds the
 * effect, fires ExplosionForm, and reschedules its timer with a fresh cooldown. OnEffectFinish, or
 * a failed check in Tick, removes the pair and deletes its timer.
 */
using Server76.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System;
using System.Collections.Concurrent;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>Periodically sets off an explosion at the affected actor for the life of the host magic effect.</summary>
public class MeatSweatsScript : ScriptBase
{
    /// <summary>
    /// The map is static across instances and keyed by actor and effect host. Its value is the
    /// timer id.
    /// </summary>
    private static readonly ConcurrentDictionary<(uint ActorId, uint EffectId), uint> timers = new();

    public override void OnEffectStart(Actor? target, TesObject? effectHost, Actor? caster, float magnitude, uint duration)
    {
        if (target is null || effectHost is null) return;
        var key = (target.EntityId, effectHost.EntityId);
        // A second start for a pair that is already tracked is ignored.
        if (timers.ContainsKey(key)) return;

        // The first explosion waits a full cooldown; nothing explodes when the effect starts.
        uint timer = worldStateService.TimerService.CreateTimer(NextCooldown(), id => Tick(target, effectHost.EntityId, id), true, true, true, 0);
        // If a parallel start added the pair first, this timer is deleted.
        if (!timers.TryAdd(key, timer)) worldStateService.TimerService.Delete(timer);
    }

    public override void OnEffectFinish(Actor? target, TesObject? effectHost)
        => Stop(target?.EntityId ?? 0, effectHost?.EntityId ?? 0);

    private void Tick(Actor owner, uint effectId, uint timerId)
    {
        // A null or dead owner, or an effect no longer active, stops the pair. When the owner is
        // null the id is 0, so Stop does nothing.
        if (owner is null || owner.IsDead || !owner.ActiveActorEffects.ContainsKey(effectId)) { Stop(owner?.EntityId ?? 0, effectId); return; }
        uint explosionForm = GetObjectProperty("ExplosionForm");
        // An unset ExplosionForm skips the explosion but keeps the timer running.
        if (explosionForm != 0) worldStateService.CreateExplosion(owner.EntityId, owner.LocationId, explosionForm, owner.Position);
        // The interval is redrawn on every tick, so explosions are spaced unevenly.
        worldStateService.TimerService.UpdateTimer(timerId, NextCooldown());
    }

    private float NextCooldown()
    {
        // CooldownMin is raised to at least 1, and CooldownMax is raised to at least min. For
        // example, min 10 with max 5 gives a fixed 10, and the defaults give a fixed 300 without a
        // random draw.
        int min = Math.Max(1, GetIntProperty("CooldownMin", 300));
        int max = Math.Max(min, GetIntProperty("CooldownMax", min));
        return min == max ? min : MersenneRandom.Random(min, max + 1);
    }

    private void Stop(uint actorId, uint effectId)
    {
        // Zero ids come from a null target or host and are skipped. Calling this for a pair
        // already removed does nothing.
        if (actorId != 0 && effectId != 0 && timers.TryRemove((actorId, effectId), out var timer)) worldStateService.TimerService.Delete(timer);
    }

    public override void Dispose() { }
    public MeatSweatsScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
