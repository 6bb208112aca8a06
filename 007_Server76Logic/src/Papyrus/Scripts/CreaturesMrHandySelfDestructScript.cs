/*
 * Arms a delayed self-destruct for a robot actor. When the delay runs out, this spawns an
 * explosion effect at the actor and deals damage greater than its health. Arming comes either from
 * OnLimbCrippled, once both arms are crippled and no ranged weapon is held, or from Run(Actor,
 * TesObject), when the activator matches RobotSelfDestructerREF. StartSelfDestruct stores the
 * target and schedules a timer that calls Detonate, and the target's death calls Detonate early.
 * All fields are guarded by gate, and once a detonation has finished or Dispose has run, the
 * script never arms again.
 */
using System;

using Server76.Common.Common;

using Server76.Logic.AI;

using Server76.Logic.Common;

using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;

using Server76.Logic.ESM.SubSignatures;

using Server76.Logic.NetworkHandling;

using Server76.Logic.Services.ServiceClasses;

using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class CreaturesMrHandySelfDestructScript : ScriptBase
{
    /// <summary>
    /// This is the TimerService handle, where 0 means no pending timer. Detonate and Dispose delete
    /// the timer and reset this to 0.
    /// </summary>
    private uint timer;
    private bool armed;
    /// <summary>
    /// Set once by Detonate. After that the script never re-arms, so the explosion happens at most
    /// once per instance.
    /// </summary>
    private bool finished;
    private bool disposed;
    private Actor target;
    private readonly object gate = new object();

    public CreaturesMrHandySelfDestructScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void Run(AccountSession session, TesObject host)
    {
    }

    public override void Run(TesObject host)
    {
    }

    public override void OnLimbCrippled(Actor actor, LimbType limb)
    {
        // Arming needs a living actor with AI and at least two crippled arms. A single crippled
        // arm does nothing.
        if (actor?.AI == null || actor.IsDead || actor.AI.CrippledArms < 2)
        {
            return;
        }
        if (actor.Inventory != null)
        {
            var equipped = actor.Inventory.GetEquippedWeapon().Item1;
            var melee = actor.Inventory.GetMeleeWeapon().Item1;
            // If the equipped weapon is not the melee weapon, the bot is skipped. If no weapon is
            // equipped, arming goes on.
            if (equipped != null && !ReferenceEquals(equipped, melee))
            {
                return;
            }
        }
        uint hand = this.GetObjectProperty("bot_HasHandMiddle");
        // The property value is turned into a hex keyword string; for example, 0x1F becomes
        // "0x0000001F". If the actor has that keyword, it arms only when attackconditionalt1 is
        // set and that actor value is a float of 0 or less. For example, 0.5 returns without
        // arming, while 0 arms.
        if (hand != 0 && actor.HasKeyword($"0x{hand:X8}"))
        {
            uint attackCondition = this.GetObjectProperty("attackconditionalt1");
            if (attackCondition == 0 || actor.GetActorValue(attackCondition) is not FloatActorValue condition || condition.Value > 0f)
            {
                return;
            }
        }
        this.StartSelfDestruct(actor);
    }

    public override void Run(Actor activator, TesObject host)
    {
        uint selfDestructRef = this.GetObjectProperty("RobotSelfDestructerREF");
        // The property is matched against either the original form id or the entity id, and a
        // property of 0 never matches. If host is not an Actor, null is passed and
        // StartSelfDestruct refuses it.
        if (activator != null && selfDestructRef != 0 && (activator.originalFormID == selfDestructRef || activator.EntityId == selfDestructRef))
        {
            this.StartSelfDestruct(host as Actor);
        }
    }

    public void StartSelfDestruct(Actor actor)
    {
        lock (this.gate)
        {
            // This refuses to re-arm while a countdown is pending, after a detonation, or after
            // Dispose.
            if (this.disposed || this.armed || this.finished || actor == null || actor.IsDead)
            {
                return;
            }
            // The delay defaults to 10. NaN, infinity or a negative value aborts arming, and 0 is
            // raised to 0.01.
            float time = this.GetFloatProperty("timeTilDestruct", 10f);
            if (!float.IsFinite(time) || time < 0f)
            {
                return;
            }
            this.target = actor;
            this.armed = true;
            this.timer = this.worldStateService.TimerService.CreateTimer(Math.Max(0.01f, time), _ => this.Detonate(), false, false, false, 0);
        }
    }

    private void Detonate()
    {
        lock (this.gate)
        {
            if (this.disposed || !this.armed || this.finished)
            {
                return;
            }
            // finished is set first, so a second trigger (timer and death together) returns at the
            // guard above.
            this.finished = true;
            this.armed = false;
            // On the death path the timer may still be pending, so it is deleted here.
            if (this.timer != 0)
            {
                this.worldStateService.TimerService.Delete(this.timer);
            }
            this.timer = 0;
            uint effect = this.GetObjectProperty("selfDestructExplosionFX");
            if (effect != 0)
            {
                this.worldStateService.CreateExplosion(this.target.EntityId, this.target.LocationId, effect, this.target.Position);
            }
            if (!this.target.IsDead)
            {
                // The damage is current HP plus 1000, so the total is always more than the
                // remaining health. For example, 250 HP takes 1250.
                this.target.ApplyDamage((this.target.GetCurrentHP() + 1000f), null, 0, 1, false, null, 0, null, false, false);
            }
        }
    }

    public override void OnActorDeath(Actor deadActor, TesObject host)
    {
        // This is a reference comparison, so only the armed target triggers an early detonation.
        // Before arming, the target is null and Detonate returns because armed is false.
        if (ReferenceEquals(deadActor, this.target))
        {
            this.Detonate();
        }
    }

    public override void Dispose()
    {
        lock (this.gate)
        {
            // Setting disposed makes any later StartSelfDestruct or Detonate, including a timer
            // callback that is already queued, return without acting.
            this.disposed = true;
            if (this.timer != 0)
            {
                this.worldStateService.TimerService.Delete(this.timer);
            }
            this.timer = 0;
            this.target = null;
        }
    }
}
