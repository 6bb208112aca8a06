/*
 * Artillery helpers exposed as static methods so other scripts can call them without an instance.
 * FireBarrageAt schedules timed mortar launches around a point. Detonate spawns an explosion and
 * applies its damage directly to actors in range. The instance members do nothing of their own.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Numerics;

namespace Server76.Logic.Papyrus.Scripts;

// Artillery strike: a timed barrage of mortar rounds falling around a target,
// and explosion detonation that damages every actor inside the blast radius.
public class ArtilleryReferenceScript : ScriptBase
{
    /// <summary>
    /// Public so other code can refer to it by name.
    /// </summary>
    public const uint SmokeFlareWeapon = 0x0012E2CA;
    private const uint MortarProjectile = 0x0005DE32;
    /// <summary>
    /// Public because other scripts pass it to Detonate as the explosion id.
    /// </summary>
    public const uint ImpactExplosion = 0x003B4ADE;
    /// <summary>
    /// Each barrage fires this many rounds on separate timers.
    /// </summary>
    private const int BarrageRounds = 4;
    private const float FirstRoundDelaySeconds = 2.0f;
    // Each round falls from DropHeight above a point jittered within SpreadRadius
    // of the target, one round every RoundIntervalSeconds.
    private const float RoundIntervalSeconds = 0.8f;
    private const float SpreadRadius = 200f;
    private const float DropHeight = 6000f;

    /// <summary>
    /// Returns at once after scheduling. With 4 rounds, first delay 2.0 s and interval 0.8 s, the
    /// rounds land at 2.0, 2.8, 3.6 and 4.4 s. The log line is written at scheduling time, before
    /// any round lands.
    /// </summary>
    public static void FireBarrageAt(WorldStateService world, Vector3 targetPos, uint locationId, uint owner)
    {
        for (int i = 0; i < BarrageRounds; i++)
            world.TimerService.CreateTimer(FirstRoundDelaySeconds + (i * RoundIntervalSeconds), _ =>
            {
                // X and Y are jittered independently, so impacts fall in a 400×400 square centred
                // on the target, not a circle. Z keeps the target height.
                float ox = MersenneRandom.Random(-SpreadRadius, SpreadRadius);
                float oy = MersenneRandom.Random(-SpreadRadius, SpreadRadius);
                var impact = new Vector3(targetPos.X + ox, targetPos.Y + oy, targetPos.Z);
                // The spawn point is straight above the impact, so each round falls vertically
                // onto its jittered point.
                var spawn = new Vector3(impact.X, impact.Y, impact.Z + DropHeight);
                world.Projectiles.LaunchProjectileAt(MortarProjectile, spawn, impact, locationId, owner);
            });
        Logging.Write(LogLevel.INFO, "Artillery barrage ({0} rounds) called on {1} by {2}", BarrageRounds, targetPos, owner.ToHex());
    }

    /// <summary>
    /// An id of 0 returns before any explosion is created. Otherwise the explosion is created, and
    /// damage is applied only when the EXPL record has a damage value above 0.
    /// </summary>
    public static void Detonate(WorldStateService world, uint explId, Vector3 pos, uint locationId, uint owner)
    {
        if (explId == 0) return;
        world.CreateExplosion(owner, locationId, explId, pos);
        var expl = world.DataService.Get<EXPL>(explId);
        float damage = expl?.Data?.Damage ?? 0f;
        if (damage <= 0f) return;
        // Apply the blast damage to every living actor within the outer radius.
        float radius = expl?.Data?.Outerradius > 0f ? expl.Data.Outerradius : 256f;
        // Checks both NPC actors and player actors.
        foreach (var target in world.ActorManager.GetActors().Concat(world.ActorManager.GetPeerActors()))
        {
            // Distance is measured in full 3D. Dead actors and the actor whose entity id equals
            // owner are never hit.
            if (target == null || target.IsDead || target.EntityId == owner || Vector3.Distance(target.Position, pos) > radius)
                continue;
            target.ApplyDamage(damage);
            // Sends hit feedback with the same damage that was applied.
            world.Combat.SendHitFeedback(target, damage, owner, 1);
        }
    }

    public override void Dispose()
    {

    }

    public ArtilleryReferenceScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
