/*
 * Runs each scripted plant as a three-state machine. Run(TesObject) throttles per plant, then
 * finds the nearest player actor in the plant's location and moves between Dormant, Warn and
 * Attack by distance and timers. Attack spawns an FX object at the target, schedules its deletion
 * and triggers a hazard at the same point. Per-plant timers and state live in a static dictionary
 * keyed by entity id, shared by all instances of this class. SetState is the only place
 * Plant.State is written, and it sends the visual state only when it changes.
 */
using System;
using System.Collections.Concurrent;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

// Sundew (carnivorous plant): tracks a visual state per plant. When a player comes within the warn
// radius it winds up; once the player is within AttackDistance and the warn time has passed, it
// attacks, spawns the FX at the target and triggers DiseaseHazard there. States:
//   Dormant    – idle, nobody near
//   Warn       – target noticed, winding up
//   Attack     – attack animation playing
public class CranberrySundewScript : ScriptBase
{
    // Visual states sent for the plant
    private const uint StateDormant = 2;   // idle/open
    private const uint StateWarn    = 3;   // Windup: plant has noticed a target
    private const uint StateAttack  = 1;   // Active spines

    /// <summary>
    /// This is the minimum gap between two evaluations of one plant. The code treats
    /// worldStateService.Timestamp as milliseconds and multiplies all seconds values by 1000.
    /// </summary>
    private const double CheckIntervalMs  = 250;
    /// <summary>
    /// This value is in seconds. It becomes the Attack state length in ms (5250) and is also passed
    /// unscaled to CreateTimer for the FX cleanup.
    /// </summary>
    private const float  FXAnimationLength = 5.25f;
    /// <summary>
    /// The warn radius is AttackDistance times 1.5. With the default 1024, a plant winds up at 1536
    /// units and strikes at 1024.
    /// </summary>
    private const float  WarnRadiusScale   = 1.5f;

    /// <summary>
    /// Entries are added on a plant's first Run and are not removed in this class.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, Plant> plants = new();

    private sealed class Plant
    {
        public double NextCheck;
        public double WarnSince;
        public double NextAttack;
        public double AttackEnds;
        /// <summary>
        /// uint.MaxValue marks a plant whose visual state has not been sent yet. The first Run
        /// replaces it with Dormant.
        /// </summary>
        public uint   State     = uint.MaxValue;
        public Plant() { }
    }

    public override bool PollsOnUpdate => true;

    public override void Init()
    {
    }

    public override void Run(TesObject tesObject)
    {
        if (tesObject == null || tesObject.Deleted || tesObject.Disabled)
            return;

        Plant plant = plants.GetOrAdd(tesObject.EntityId, _ => new Plant());
        double now = worldStateService.Timestamp;

        // The first call for a plant sends Dormant before the throttle and distance checks.
        if (plant.State == uint.MaxValue)
            SetState(tesObject, plant, StateDormant);

        if (now < plant.NextCheck)
            return;

        // After an evaluation at 1000, calls before 1250 return early.
        plant.NextCheck = now + CheckIntervalMs;
        float attack = GetFloatProperty("AttackDistance", 1024f);
        float warn   = attack * WarnRadiusScale;

        // When no peer qualifies, actor is null and distance stays float.MaxValue.
        Actor actor = Nearest(tesObject, out float distance);

        switch (plant.State)
        {
            case StateDormant:
                if (actor != null && distance <= warn)
                {
                    plant.WarnSince = now;
                    SetState(tesObject, plant, StateWarn);
                }
                break;

            case StateWarn:
                if (actor == null || distance > warn)
                {
                    SetState(tesObject, plant, StateDormant);
                    break;
                }

                double warnMs = GetFloatProperty("WarnTime", 4f) * 1000d;
                // Three conditions must all hold: the target is within AttackDistance, the plant
                // has been winding up for at least WarnTime, and the last attack's cooldown has
                // passed. Example: warned at 10000, now 14000, distance 900, NextAttack 0 gives an
                // attack with the defaults.
                if (distance <= attack && now - plant.WarnSince >= warnMs && now >= plant.NextAttack)
                    Attack(tesObject, plant, actor, now);
                break;

            case StateAttack:
                // Distance is not checked here. The plant stays in Attack until AttackEnds, even
                // if the target leaves.
                if (now >= plant.AttackEnds)
                {
                    // Animation finished: back to warning; the next check closes up if nobody is near.
                    plant.WarnSince = now;
                    // Resetting WarnSince means the next strike needs another full WarnTime, on
                    // top of the NextAttack cooldown.
                    SetState(tesObject, plant, StateWarn);
                }
                break;
        }
    }

    private void Attack(TesObject plantRef, Plant plant, Actor target, double now)
    {
        SetState(plantRef, plant, StateAttack);
        plant.AttackEnds = now + FXAnimationLength * 1000d;
        float low  = GetFloatProperty("AttackDelayLowBound", 5f);
        float high = GetFloatProperty("AttackDelayHighBound", 8f);
        // The cooldown is low plus a random share of (high − low) seconds. Math.Max holds it at
        // low when high is below low. With the defaults of 5 and 8, NextAttack falls between 5000
        // and 8000 ms after now.
        plant.NextAttack = now + (low + Random.Shared.NextSingle() * Math.Max(0f, high - low)) * 1000d;

        // Position is read once, so the FX and the hazard share the spot where the target stood at
        // the strike.
        Vector3 pos = target.Position;

        // FX splash at the target.
        uint fxBase = GetObjectProperty("FX");
        // A zero FX property skips the spawn only; the hazard below is handled separately.
        if (fxBase != 0)
        {
            var fxRef = worldStateService.ObjectManager.CreateAndSpawnObject(
                worldStateService.PoolService.GetFreeID(PoolTypes.ENTITY), fxBase, fxBase, 1f, plantRef.Rotation, pos, plantRef.LocationId, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false, LockLevel.None, false, false, false, 0u, WorldSpaceSignature.REFR, null, null, Common.FormIDRemapper.FormIndexLists.Quests.None);

            // The FX is deleted after FXAnimationLength unless it was already deleted.
            if (fxRef != null)
                worldStateService.TimerService.CreateTimer(FXAnimationLength, _ => { if (!fxRef.Deleted) fxRef.Delete(); });
        }

        // Disease hazard at the target's position.
        uint hazardId = GetObjectProperty("DiseaseHazard");
        if (hazardId != 0)
            worldStateService.CellManager.TriggerHazard(hazardId, pos, plantRef.LocationId);

        Logging.Write(LogLevel.DEBUG, "Sundew {0} attacked {1} at {2}", plantRef.EntityId.ToHex(), target.EntityId.ToHex(), pos);
    }

    private Actor Nearest(TesObject plantRef, out float best)
    {
        best = float.MaxValue;
        Actor result = null;

        foreach (AccountSession session in worldStateService.ActorManager.GetPeers())
        {
            Actor actor = session?.ActiveActor;
            if (actor == null || actor.Disabled || actor.LocationId != plantRef.LocationId)
                continue;

            float d = Vector3.Distance(actor.Position, plantRef.Position);
            // Because the comparison is strict, the first peer found wins a tie.
            if (d >= best)
                continue;

            best = d;
            result = actor;
        }

        return result;
    }

    private void SetState(TesObject plantRef, Plant plant, uint state)
    {
        // Returning on an unchanged state avoids resending the same visual state on every check.
        if (plant.State == state)
            return;

        plant.State = state;
        TrapDamageHelper.SetVisualState(worldStateService, plantRef, state);
    }

    /// <summary>
    /// The session and actor entry points do nothing; this script acts only through Run(TesObject).
    /// </summary>
    public override void Run(AccountSession session, TesObject tesObject) { }
    public override void Run(Actor actor, TesObject tesObject) { }
    public override void Dispose() { }

    public CranberrySundewScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
