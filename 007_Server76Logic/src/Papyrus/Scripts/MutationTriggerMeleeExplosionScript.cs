/*
 * Handles the melee-hit explosion. OnHit filters for melee hits that pass MatchesMeleeWeapon,
 * skips the hit while the pair's cooldown is running, and rolls a chance read from a GLOB record.
 * On success it detonates the configured explosion at the target, optionally damages the target,
 * and arms the success cooldown; on failure it arms the fail cooldown. OnEffectFinish drops the
 * pair's entry. All tuning values are object properties naming GLOB records, with defaults when a
 * property or record is absent.
 */
using System.Collections.Concurrent;
using Server76.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// When the holder (actor) is hit with a matching melee attack, roll
/// ExplosionChance; on success detonate ExplosionForm at the holder.
/// ExplosionForm holds the explosion FormID.
/// </summary>
public partial class MutationTriggerMeleeExplosionScript : ScriptBase
{
    // Cooldown keyed by (target entity, holder entity) so mutations on
    // different actors do not block each other
    private static readonly ConcurrentDictionary<(uint, uint), uint> cooldowns = new();

    public override void OnHit(Actor target, TesObject hitHost, Actor attacker,
        uint sourceFormId, bool isMeleeHit, bool wasBlocked)
    {
        if (target == null || attacker == null || !isMeleeHit || !MatchesMeleeWeapon(sourceFormId))
            return;

        // A null host maps to 0, so all host-less hits on one target share a single cooldown
        // entry.
        var key = (target.EntityId, hitHost?.EntityId ?? 0u);
        uint now = worldStateService.Timestamp;
        // Expired entries are never removed here; they stay until ArmCooldown overwrites them or
        // OnEffectFinish removes them.
        if (cooldowns.TryGetValue(key, out uint readyAt) && now < readyAt)
            return;

        float chance = Global("ExplosionChance", 1f);

        // A chance of 0 or less always fails, 1 or more always succeeds without rolling, and in
        // between a roll above the chance fails. For example, chance 0.25 with a roll of 0.6 fails
        // and arms FailCooldown; with no ExplosionChance global the default 1 always explodes.
        if (chance <= 0f || chance < 1f && MersenneRandom.RandomFloat() > chance)
        {
            ArmCooldown(key, now, Global("FailCooldown", 0f));
            return;
        }

        // A zero form returns without arming any cooldown, so the next matching hit rolls again.
        uint explosion = GetObjectProperty("ExplosionForm");
        if (explosion == 0)
            return;

        worldStateService.Projectiles.DetonateExplosion(explosion, target.Position, target.LocationId, target, 0);

        // Self damage uses the target as its own source, and is applied only after the explosion.
        float self = Global("SelfDamage", 0f);
        if (self > 0f)
            target.ApplyDamage(self, target, 0f, 1);

        ArmCooldown(key, now, Global("ExplosionCooldown", 0f));
    }

    /// <summary>
    /// Clears the pair's cooldown so that a re-applied effect starts fresh; this matches the OnHit
    /// key only when effectHost is the same object that arrived as hitHost.
    /// </summary>
    public override void OnEffectFinish(Actor target, TesObject effectHost)
    {
        if (target != null && effectHost != null)
            cooldowns.TryRemove((target.EntityId, effectHost.EntityId), out _);
    }

    /// <summary>
    /// The property holds a GLOB FormID. A zero id, a missing record or a null Fltv all yield the
    /// fallback.
    /// </summary>
    private float Global(string property, float fallback)
    {
        uint globalRef = GetObjectProperty(property);
        return globalRef == 0
            ? fallback
            : worldStateService.DataService.Get<GLOB>(globalRef)?.Fltv ?? fallback;
    }

    /// <summary>
    /// Converts seconds to Timestamp units by multiplying by 1000; for example, now 50000 plus 2.5
    /// seconds gives readyAt 52500. Zero or negative seconds leave any existing entry unchanged.
    /// </summary>
    private static void ArmCooldown((uint, uint) key, uint now, float seconds)
    {
        if (seconds > 0f)
            cooldowns[key] = now + (uint)(seconds * 1000f);
    }

    /// <summary>
    /// These Run overloads are empty: the script acts only through the hit and effect-finish
    /// callbacks.
    /// </summary>
    public override void Run(AccountSession session, TesObject tesObject) { }
    public override void Run(TesObject tesObject) { }
    public override void Run(Actor actor, TesObject tesObject) { }
    public override void Dispose() { }

    public MutationTriggerMeleeExplosionScript(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService) { }
}
