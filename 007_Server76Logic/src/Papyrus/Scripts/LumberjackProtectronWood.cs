/*
 * Makes a Protectron's wood value climb over time. Start runs on spawn, or on Run with an actor,
 * and reads the AVIF, the maximum and the interval from the script properties. It creates one
 * repeating timer per actor and stores it in a static map that all instances share. Each tick adds
 * 1 up to the maximum, and the timer is removed once the actor is disabled or dead.
 */
using System;
using System.Collections.Concurrent;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Raises a Protectron Sentry's tracked wood ActorValue by one each interval, up to the configured maximum.
/// </summary>
public class LumberjackProtectronWood : ScriptBase
{
   /// <summary>
   /// Maps an actor's entity id to its timer id.
   /// </summary>
   private static readonly ConcurrentDictionary<uint, uint> timers = new();

   public override void OnObjectSpawn(TesObject tesObject)
   {
      if (tesObject is Actor actor) Start(actor);
   }

   private void Start(Actor? actor)
   {
      uint woodValue = GetObjectProperty("LumberjackWoodAmount");
      int maximum = Math.Max(0, GetIntProperty("maximumWoodAmount"));
      float interval = GetFloatProperty("woodGainInverval");
      // A zero or negative maximum or interval, an unset AVIF, or an actor that is already tracked
      // starts nothing.
      if (actor is null || woodValue == 0 || maximum == 0 || interval <= 0 || timers.ContainsKey(actor.EntityId)) return;

      uint timer = worldStateService.TimerService.CreateTimer(interval, _ =>
      {
         if (actor.Disabled || actor.IsDead)
         {
            if (timers.TryRemove(actor.EntityId, out var expired)) worldStateService.TimerService.Delete(expired);
            return;
         }
         // An actor with no displayed value counts as 0.
         float current = actor.TryGetDisplayValue(woodValue, out float displayed) ? displayed : 0;
         // For example, with a maximum of 5, a value of 4 becomes 5. At 5 the value stays and no
         // update is sent, but the timer keeps ticking.
         float next = Math.Min(maximum, current + 1);
         if (next != current) actor.SetActorValue(woodValue, next, next != 0, 0, 0, 0, (short)next);
      }, true, true, true, 0);
      // If another Start registered the actor first, the new timer is deleted and the existing one
      // keeps running.
      if (!timers.TryAdd(actor.EntityId, timer)) worldStateService.TimerService.Delete(timer);
   }

   public override void Run(AccountSession session, TesObject tesObject)
   {
   }

   public override void Run(TesObject tesObject)
   {
   }

   public override void Run(Actor actor, TesObject tesObject)
   {
      Start(actor);
   }

   public override void Dispose()
   {
   }

   public LumberjackProtectronWood(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
   {
   }
}
