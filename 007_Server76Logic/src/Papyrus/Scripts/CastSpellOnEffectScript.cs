/*
 * Applies the spell named by the OnEffectSpell property to an actor reached through the session or
 * actor Run overload. Both overloads go through Cast, which stops silently on a null actor, an
 * unset ApplyOnServer flag or a zero spell.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// When run, applies the configured spell (SPEL) to the target actor if ApplyOnServer is set.
/// </summary>
public class CastSpellOnEffectScript : ScriptBase
{
	public override void Run(AccountSession session, TesObject tesObject)
	{
		Cast(session?.ActiveActor);
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
		Cast(actor);
	}

	private void Cast(Actor target)
	{
		if (target == null)
		{
			return;
		}
		// ApplyOnServer defaults to false, so the property must be present and set to true before
		// anything is cast.
		if (!GetBooleanProperty("ApplyOnServer", false))
		{
			return;
		}
		uint spell = GetObjectProperty("OnEffectSpell");
		if (spell == 0)
		{
			return;
		}

		worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(target, spell, null);
		Logging.Write(LogLevel.Stub, "CastSpellOnEffectScript: cast spell {0} on {1}.",
			spell.ToHex(), target.EntityId.ToHex());
	}

	/// <summary>
	/// This overload has no actor to target, so it deliberately does nothing.
	/// </summary>
	public override void Run(TesObject tesObject)
	{
	}

	/// <inheritdoc/>
	public override void Dispose()
	{
	}

	public CastSpellOnEffectScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
	{
	}
}
