/*
 * Tracks one entry per actor and effect-host pair in a static map that every instance shares. Each
 * entry holds a repeating timer, the actor's position when the effect began, and an expiry
 * timestamp. OnEffectStart creates the timer and the entry. Each tick either drops the entry, when
 * the actor has died or lost the effect, or expires the effect, once the actor has moved the
 * configured distance or the deadline has passed. Stop removes the entry and deletes its timer,
 * and both OnEffectFinish and Tick call it.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System;
using System.Collections.Concurrent;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Tracks a session-bound actor's load-in effect and expires it once the player moves far enough from where it started or after the configured removal time (30 seconds by default).
/// </summary>
public class LoadIntoNukeZoneEffect : ScriptBase
{
   /// <summary>
   /// ExpiresAt is in the same units as worldStateService.Timestamp, because OnEffectStart adds
   /// removalTime × 1000 to that timestamp.
   /// </summary>
   private sealed record State(uint TimerId, System.Numerics.Vector3 Origin, uint ExpiresAt);
   /// <summary>
   /// The map is static, so every script instance sees the same entries. The key includes the
   /// effect host, so one actor can hold separate entries for different hosts.
   /// </summary>
   private static readonly ConcurrentDictionary<(uint ActorId, uint EffectId), State> states = new();

   public override void OnEffectStart(Actor? target, TesObject? effectHost, Actor? caster, float magnitude, uint duration)
   {
      // Only session-bound actors with a known effect host are tracked.
      if (target?.IsSessionBound != true || effectHost is null) return;
      var key = (target.EntityId, effectHost.EntityId);
      // A second start for a pair that is already tracked is ignored, which keeps one timer per
      // pair.
      if (states.ContainsKey(key)) return;

      // The interval is at least 0.1 seconds. The removal time is never shorter than one interval,
      // so RemoveSpellTime 0.05 with interval 1 gives 1 second.
      float interval = Math.Max(0.1f, GetFloatProperty("PlayerMovementCheckInterval", 1f));
      float removalTime = Math.Max(interval, GetFloatProperty("RemoveSpellTime", 30f));
      uint timer = worldStateService.TimerService.CreateTimer(interval, _ =>
      {
         Tick(target, effectHost.EntityId);
      }, true, true, true, 0);
      // With the default properties and a Timestamp of 10000, ExpiresAt is 40000.
      var state = new State(timer, target.Position, worldStateService.Timestamp + (uint)(removalTime * 1000f));
      // If another call added the same pair between the ContainsKey check and here, the timer just
      // created is deleted and that call's entry is kept.
      if (!states.TryAdd(key, state)) worldStateService.TimerService.Delete(timer);
   }

   public override void OnEffectFinish(Actor? target, TesObject? effectHost)
      => Stop(target?.EntityId ?? 0, effectHost?.EntityId ?? 0);

   private void Tick(Actor target, uint effectId)
   {
      var key = (target?.EntityId ?? 0u, effectId);
      // A missing entry means the pair was already stopped, so the tick does nothing.
      if (target is null || !states.TryGetValue(key, out var state)) return;
      if (target.IsDead || !target.ActiveActorEffects.ContainsKey(effectId))
      {
         Stop(key.Item1, effectId);
         return;
      }

      // A negative distance is clamped to 0. The distance check below can then never hold, so the
      // effect expires on the first tick.
      float removeDistance = Math.Max(0, GetFloatProperty("PlayerRemoveSpellDistance", 2f));
      // The effect is kept only while both conditions hold: the deadline is not reached and the
      // actor is within the distance. For example, with the default of 2, a player 2.5 units from
      // the origin loses the effect on this tick.
      if (worldStateService.Timestamp < state.ExpiresAt && System.Numerics.Vector3.Distance(target.Position, state.Origin) < removeDistance) return;
      worldStateService.EffectsManager.ExpireActiveEffect(target, effectId);
      Stop(target.EntityId, effectId);
   }

   private void Stop(uint actorId, uint effectId)
   {
      // Zero ids come from a null target or host in OnEffectFinish and are skipped. Calling this
      // for a pair already removed does nothing.
      if (actorId != 0 && effectId != 0 && states.TryRemove((actorId, effectId), out var state)) worldStateService.TimerService.Delete(state.TimerId);
   }

   public override void Dispose()
   {
   }

   public LoadIntoNukeZoneEffect(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
   {
   }
}
