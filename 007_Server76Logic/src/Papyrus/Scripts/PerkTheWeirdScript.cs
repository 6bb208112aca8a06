/*
 * Runs a repeating timer for each owner and effect pair that casts a rank-dependent team spell on
 * nearby teammates. OnEffectStart registers the timer in a static dictionary shared by all
 * instances, and OnEffectFinish and Tick release it through Stop. Each Tick picks the spell from
 * the highest perk rank the owner holds, reads the Radius global, and applies the spell to every
 * qualifying teammate.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Server76.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Perks/PerkTheWeirdScript.c
/// Every Interval seconds (1 by default) while the perk is active, applies the team spell for
/// the owner's highest ranked perk to living teammates within Radius.
/// </summary>
public class PerkTheWeirdScript(VMAD esmData, WorldStateService worldStateService)
    : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// Static and keyed by owner and effect IDs, so repeated starts for the same pair keep a single
    /// timer.
    /// </summary>
    private static readonly ConcurrentDictionary<(uint OwnerId, uint EffectId), uint> timers = new();

    public override void OnEffectStart(
        Actor target, TesObject? effectHost, Actor? caster, float magnitude, uint duration)
    {
        if (target?.IsSessionBound != true || effectHost == null)
            return;

        var key = (target.EntityId, effectHost.EntityId);

        if (timers.ContainsKey(key))
            return;

        // Interval defaults to 1 second and is clamped to at least 0.1 seconds.
        float interval = Math.Max(0.1f, GetFloatProperty("Interval", 1f));
        // The callback keeps the target Actor and the effect ID. Tick checks on every run whether
        // they are still valid.
        uint timer = worldStateService.TimerService.CreateTimer(
            interval,
            _ => Tick(target, effectHost.EntityId),
            repeat: true);

        // This start lost a race with a concurrent start for the same key, so its timer is
        // deleted.
        if (!timers.TryAdd(key, timer))
            worldStateService.TimerService.Delete(timer);
    }

    /// <summary>
    /// A null target or host becomes ID 0, which Stop ignores.
    /// </summary>
    public override void OnEffectFinish(Actor? target, TesObject? effectHost)
        => Stop(target?.EntityId ?? 0, effectHost?.EntityId ?? 0);

    private void Tick(Actor owner, uint effectId)
    {
        // The tick ends its own timer when the owner is dead or no longer has the effect. With no
        // team (TeamId 0 or uint.MaxValue) the tick is skipped but the timer is kept.
        if (owner == null || owner.IsDead || !owner.ActiveActorEffects.ContainsKey(effectId))
        {
            Stop(owner?.EntityId ?? 0, effectId);
            return;
        }

        if (owner.TeamId is 0 or uint.MaxValue)
            return;

        uint teamSpell = GetTeamSpell(owner);
        float radius = GetRadius();

        // If no rank is owned or the radius is not positive, nothing is cast this tick, but the
        // timer stays.
        if (teamSpell == 0 || radius <= 0f)
            return;

        // A missing team gives an empty list.
        foreach (var member in worldStateService.TeamManager[owner.TeamId]?.GetTeamMembers()
                 ?? new List<Data.Snapshots.Components.TeamSnapshotComponent.TeamMember>())
        {
            if (member.EntityId == owner.EntityId)
                continue;

            Actor? teammate = worldStateService.ActorManager.GetPeerActor(member.EntityId);

            // There is no rads or cooldown test here: any living teammate in the same location
            // within the radius receives the spell on every tick.
            if (teammate == null || teammate.IsDead || teammate.LocationId != owner.LocationId
                || Vector3.Distance(teammate.Position, owner.Position) > radius)
            {
                continue;
            }

            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(
                teammate, teamSpell, owner, 1f, 0);
        }
    }

    /// <summary>
    /// Walks ranks from 3 down to 1 and returns the team spell of the first rank whose perk the
    /// owner holds. For example, owning Rank1 and Rank2 returns Rank2TeamSpell. An unset Rank
    /// property is skipped, and 0 means no rank is owned.
    /// </summary>
    private uint GetTeamSpell(Actor owner)
    {
        for (int rank = 3; rank >= 1; --rank)
        {
            uint perk = GetObjectProperty($"Rank{rank}");

            // The perk form ID is converted to its index for the current world type before it is
            // looked up in the owner's perk indexes.
            if (perk != 0 && owner.ActorPerkIndexes.Contains(
                    worldStateService.DataService.GetPERKIndex(perk, worldStateService.WorldType)))
            {
                return GetObjectProperty($"Rank{rank}TeamSpell");
            }
        }

        return 0;
    }

    private float GetRadius()
    {
        uint radiusGlob = GetObjectProperty("Radius");

        // Uses the Radius global's value, or 0 if the property is unset or is not a GLOB record.
        return radiusGlob != 0 && worldStateService.DataService.Get<GLOB>(radiusGlob) != null
            ? worldStateService.GlobalValues.GetValue(
                (Common.FormIDRemapper.FormIndexLists.Globals)worldStateService.DataService.GetGLOBIndex(radiusGlob))
            : 0f;
    }

    private void Stop(uint actorId, uint effectId)
    {
        // Removes only a registered pair with nonzero IDs. TryRemove ensures the timer is deleted
        // once.
        if (actorId != 0 && effectId != 0 && timers.TryRemove((actorId, effectId), out uint timer))
            worldStateService.TimerService.Delete(timer);
    }

    public override void Dispose()
    {
    }
}
