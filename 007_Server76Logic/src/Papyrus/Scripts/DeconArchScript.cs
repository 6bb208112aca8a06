/*
 * Casts a configured spell on actors that enter the object's footprint or activate it, with a
 * per-actor cooldown. Trigger entry, session activation and actor activation all call
 * Decontaminate. The object-only Run does nothing because it has no actor to affect. The spell
 * form id comes from the DeconArchSpell object property. The lastCast dictionary, keyed by actor
 * entity id, limits each actor to one cast per five seconds for this script instance.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System;
using System.Collections.Generic;

namespace Server76.Logic.Papyrus.Scripts
{
    public class DeconArchScript : ScriptBase
    {
        private const double RecastCooldownSeconds = 5;
        /// <summary>
        /// Per-instance map from actor entity id to last cast time in UTC. Entries are added per
        /// distinct actor and removed only by Dispose.
        /// </summary>
        private readonly Dictionary<uint, DateTime> lastCast = new Dictionary<uint, DateTime>();

        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        public override void Init()
        {
        }

        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            Decontaminate(actor);
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            // A null session gives a null actor, which Decontaminate ignores.
            Decontaminate(session?.ActiveActor);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Decontaminate(actor);
        }

        public override void Run(TesObject tesObject)
        {
        }

        private void Decontaminate(Actor actor)
        {
            if (actor == null || actor.IsDead)
            {
                return;
            }
            // Read on every contact, so a property change takes effect on the next pass.
            uint spellId = GetObjectProperty("DeconArchSpell");
            // Zero is treated as no spell configured, and nothing is cast.
            if (spellId == 0)
            {
                return;
            }
            if (lastCast.TryGetValue(actor.EntityId, out DateTime previousCast))
            {
                // Example: cast at 10.0 s, re-entry at 13.2 s gives 3.2 < 5 and is ignored. At
                // 15.1 s the actor is hit again and the window restarts.
                if ((DateTime.UtcNow - previousCast).TotalSeconds < RecastCooldownSeconds)
                {
                    return;
                }
            }
            // The time is recorded before the effects are applied, so the cooldown starts even if
            // applying them throws.
            lastCast[actor.EntityId] = DateTime.UtcNow;
            Logging.Write(LogLevel.Notice, "Decontamination arch cast {0} on {1}", spellId.ToHex(), actor.EntityId.ToHex());
            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(actor, spellId);
        }

        public override void Dispose()
        {
            // Drops every cooldown entry held by this instance.
            lastCast.Clear();
        }

        public DeconArchScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
