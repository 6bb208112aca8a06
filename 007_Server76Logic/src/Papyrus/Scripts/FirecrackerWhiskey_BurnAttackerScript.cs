/*
 * Burns both sides of a qualifying melee hit: the attacker gets the BurnAttackerSpell effects and
 * the target gets the BurnSelfSpell effects. A per-pair cooldown taken from SpellCooldown then
 * blocks repeats until it expires or the effect finishes.
 */
using System.Collections.Concurrent;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

public class FirecrackerWhiskey_BurnAttackerScript : ScriptBase
{
	/// <summary>
	/// Maps (target id, hit host id or 0) to the world timestamp at which that pair may burn again.
	/// It is static, so every instance shares it.
	/// </summary>
	private static readonly ConcurrentDictionary<(uint, uint), uint> cooldowns = new();

	public override void OnHit(Actor? target, TesObject? hitHost, Actor? attacker, uint sourceFormId, bool isMeleeHit, bool wasBlocked)
	{
		if (target == null || attacker == null || !isMeleeHit || !MatchesMeleeWeapon(sourceFormId))
		{
			return;
		}
		(uint, uint) key = (target.EntityId, hitHost?.EntityId ?? 0u);
		uint timestamp = worldStateService.Timestamp;
		// Blocks only while the timestamp is strictly below the stored value. At equality the burn
		// fires again.
		if (cooldowns.TryGetValue(key, out var ready) && timestamp < ready)
		{
			return;
		}
		uint objectProperty = GetObjectProperty("BurnAttackerSpell");
		uint objectProperty2 = GetObjectProperty("BurnSelfSpell");
		// Each spell property is applied independently, and one set to 0 is skipped without
		// stopping the other.
		if (objectProperty != 0)
		{
			worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(attacker, objectProperty);
		}
		if (objectProperty2 != 0)
		{
			worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(target, objectProperty2);
		}
		float floatProperty = GetFloatProperty("SpellCooldown");
		if (floatProperty > 0f)
		{
			// SpellCooldown is scaled by 1000: a value of 2.5 at timestamp 10000 stores 12500. A
			// zero or negative value stores nothing, so hits go unthrottled.
			cooldowns[key] = timestamp + (uint)(floatProperty * 1000f);
		}
	}

	public override void OnEffectFinish(Actor? target, TesObject? effectHost)
	{
		if (target != null && effectHost != null)
		{
			// Clears the cooldown for this target and effect host early, so the next matching hit
			// can burn again at once.
			cooldowns.TryRemove((target.EntityId, effectHost.EntityId), out _);
		}
	}

	public override void Run(AccountSession session, TesObject tesObject)
	{
	}

	public override void Run(TesObject tesObject)
	{
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
	}

	public override void Dispose()
	{
	}

	public FirecrackerWhiskey_BurnAttackerScript(VMAD esmData, WorldStateService worldStateService)
		: base(esmData, worldStateService)
	{
	}
}
