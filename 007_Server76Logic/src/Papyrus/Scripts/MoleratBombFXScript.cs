/*
 * When an actor is hit, schedules a near-immediate check that blows it up if its health has fallen
 * below a configured percentage. OnHit adds the actor's entity ID to a static set shared by every
 * instance of the script, then starts a 0.01-second timer. TryDetonate compares current to base
 * health, spawns the configured explosion at the actor's position and marks it dead. Each path
 * past its membership check removes the ID, so a later hit can queue a new check.
 */
using System.Collections.Concurrent;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class MoleratBombFXScript : ScriptBase
    {
        /// <summary>
        /// A failed TryAdd means a check is already pending, so repeated hits within the delay
        /// queue only one detonation.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, byte> pendingDetonations = new ConcurrentDictionary<uint, byte>();

        public override void OnHit(Actor target, TesObject hitHost, Actor attacker, uint sourceFormId, bool isMeleeHit, bool wasBlocked)
        {
            // The hit event comes before its damage, so only a target already dead (exploded or
            // killed earlier) is passed over; the killing hit still queues its check.
            if (target == null || target.IsDead || !pendingDetonations.TryAdd(target.EntityId, 0))
                return;

            // The delay lets the hit's damage land before health is read.
            worldStateService.TimerService.CreateTimer(0.01f, _ => TryDetonate(target), false, true, false, 0);
        }

        private void TryDetonate(Actor target)
        {
            uint explosionFormId;

            if (target == null || !pendingDetonations.ContainsKey(target.EntityId))
                return;

            // A base health of zero or less would make the percentage below divide by zero, so the
            // check is dropped instead.
            if (target.GetComponent<ActorCoreSnapshotComponent>() is { BaseHealth: <= 0f })
            {
                pendingDetonations.TryRemove(target.EntityId, out _);
                return;
            }

            // Example: 30 current of 200 base gives 15, which is below a minHealthPercent of 20,
            // so the actor detonates.
            if (target.GetCurrentHP() / target.GetComponent<ActorCoreSnapshotComponent>()!.BaseHealth * 100f >= GetFloatProperty("minHealthPercent"))
            {
                pendingDetonations.TryRemove(target.EntityId, out _);
                return;
            }

            explosionFormId = GetObjectProperty("moleratExplosion");
            // A zero form ID means no explosion is configured, so nothing detonates.
            if (explosionFormId == 0)
            {
                pendingDetonations.TryRemove(target.EntityId, out _);
                return;
            }

            worldStateService.CreateExplosion(target.EntityId, target.LocationId, explosionFormId, target.Position);
            target.SetDead("MoleratBomb", false, true, false, false);
            pendingDetonations.TryRemove(target.EntityId, out _);
        }

        public override void Run(Server76.Logic.NetworkHandling.AccountSession session, Server76.Logic.World.Classes.TesObject tesObject) { }
        public override void Run(Server76.Logic.World.Classes.TesObject tesObject) { }
        public override void Run(Server76.Logic.World.Classes.Actor actor, Server76.Logic.World.Classes.TesObject tesObject) { }

        public override void Dispose() { }
        public MoleratBombFXScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
