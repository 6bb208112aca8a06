/*
 * Runs a repeating timer for each owner and effect pair that heals nearby irradiated teammates.
 * OnEffectStart creates the timer and records it in a static dictionary shared by every instance
 * of the script. OnEffectFinish and a failing Tick both release it through Stop, which removes the
 * entry and deletes the timer. Each Tick reads the heal spell and radius properties again, and
 * reads the cooldown keyword property once for each candidate teammate.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Perks\PerkRadSpongeScript.c
/// Every ReadyCheckInterval seconds (or CooldownCheckInterval when that is not set) while the
/// effect is active, heals every living, irradiated (currentRads > 0) teammate within Radius
/// of Owner via the PerkRadSpongeHealSpell property, unless the teammate already carries an
/// effect with the PerkRadSpongeCooldownKeyword keyword.
/// </summary>
public class PerkRadSpongeScript(VMAD esmData, WorldStateService worldStateService)
    : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// Static, so every instance of the script shares it. The owner and effect key turns a second
    /// start for the same pair into a no-op instead of a second timer.
    /// </summary>
    private static readonly ConcurrentDictionary<(uint OwnerId, uint EffectId), uint> timers = new();

    public override void OnEffectStart(
        Actor target, TesObject? effectHost, Actor? caster, float magnitude, uint duration)
    {
        // Only session-bound actors get a timer. Without an effect host there is no effect ID to
        // key on or to check in Tick.
        if (target?.IsSessionBound != true || effectHost == null)
            return;

        var key = (target.EntityId, effectHost.EntityId);

        if (timers.ContainsKey(key))
            return;

        float interval = GetFloatProperty("ReadyCheckInterval");

        // ReadyCheckInterval is used when it is positive. Otherwise CooldownCheckInterval is used,
        // defaulting to 1 second.
        if (interval <= 0f)
            interval = GetFloatProperty("CooldownCheckInterval", 1.0f);

        // Clamps the interval to at least 0.1 seconds, so a configured 0.02 becomes 0.1 and a zero
        // or tiny value cannot produce a near-continuous timer.
        interval = Math.Max(0.1f, interval);

        // The callback captures the target Actor itself and the effect ID, not the key. Tick
        // re-checks the actor's state on every run.
        uint timer = worldStateService.TimerService.CreateTimer(
            interval,
            _ => Tick(target, effectHost.EntityId),
            repeat: true);

        // Another caller may have added the same key between the ContainsKey check and here. The
        // timer that loses is deleted so that only one runs.
        if (!timers.TryAdd(key, timer))
            worldStateService.TimerService.Delete(timer);
    }

    /// <summary>
    /// A missing target or host maps to ID 0, which Stop treats as nothing to remove.
    /// </summary>
    public override void OnEffectFinish(Actor? target, TesObject? effectHost)
        => Stop(target?.EntityId ?? 0, effectHost?.EntityId ?? 0);

    private void Tick(Actor owner, uint effectId)
    {
        // The tick stops its own timer once the owner dies or loses the effect. With no team
        // (TeamId 0 or uint.MaxValue) the tick is skipped but the timer is kept.
        if (owner == null || owner.IsDead || !owner.ActiveActorEffects.ContainsKey(effectId))
        {
            Stop(owner?.EntityId ?? 0, effectId);
            return;
        }

        if (owner.TeamId is 0 or uint.MaxValue)
            return;

        uint healSpell = GetObjectProperty("PerkRadSpongeHealSpell");
        float radius = GetRadius();

        // Without a heal spell or a positive radius the tick does nothing, but the timer is kept.
        if (healSpell == 0 || radius <= 0f)
            return;

        // A missing team yields an empty list, so the loop does not run.
        foreach (var member in worldStateService.TeamManager[owner.TeamId]?.GetTeamMembers()
                 ?? new List<TeamSnapshotComponent.TeamMember>())
        {
            if (member.EntityId == owner.EntityId)
                continue;

            Actor? teammate = worldStateService.ActorManager.GetPeerActor(member.EntityId);

            if (teammate == null || teammate.IsDead || teammate.currentRads <= 0f
                || teammate.LocationId != owner.LocationId
                || Vector3.Distance(teammate.Position, owner.Position) > radius
                || HasCooldown(teammate))
            {
                continue;
            }

            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(
                teammate, healSpell, owner, 1f, 0);
        }
    }

    private float GetRadius()
    {
        uint radiusGlob = GetObjectProperty("Radius");

        // Returns the current value of the Radius global, or 0 when the property is unset or names
        // no GLOB record, which makes Tick skip.
        return radiusGlob != 0 && worldStateService.DataService.Get<GLOB>(radiusGlob) != null
            ? worldStateService.GlobalValues.GetValue(
                (FormIndexLists.Globals)worldStateService.DataService.GetGLOBIndex(radiusGlob))
            : 0f;
    }

    private bool HasCooldown(Actor teammate)
    {
        uint cooldownKeyword = GetObjectProperty("PerkRadSpongeCooldownKeyword");
        // An unset keyword property means no teammate is ever on cooldown. Otherwise each active
        // effect of the teammate is checked for the keyword.
        return cooldownKeyword != 0
            && teammate.ActiveActorEffects.Keys.Any(effectId =>
                worldStateService.DataService.GetRawKeywords(effectId).Contains(cooldownKeyword));
    }

    private void Stop(uint actorId, uint effectId)
    {
        // Both IDs must be nonzero and the key still registered. TryRemove ensures that concurrent
        // stops delete the timer only once.
        if (actorId == 0 || effectId == 0
            || !timers.TryRemove((actorId, effectId), out uint timer))
        {
            return;
        }

        worldStateService.TimerService.Delete(timer);
    }

    public override void Dispose()
    {
    }
}
