using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Wendigo effect: the first application seeds the Wendigo_CorpsesEaten counter and
/// the wendigo buff values and applies them to the target's actor values; each later
/// application adds one stack while the counter is at most 10. When the effect
/// finishes, the damage resist, heal rate, melee damage, speed and action point buffs
/// are removed and their tracking values reset.
/// </summary>
public class WendigoEffectScript(VMAD esmData, WorldStateService worldStateService)
	: ScriptBase(esmData, worldStateService)
{
	public override void Run(AccountSession session, TesObject tesObject) => Apply(session?.ActiveActor);
	public override void Run(Actor actor, TesObject tesObject) => Apply(actor);

	public override void OnEffectFinish(Actor target, TesObject effectHost) => ClearBuffs(target);

	private void Apply(Actor target)
	{
		if (target == null) return;

		uint corpsesEaten = GetObjectProperty("Wendigo_CorpsesEaten");
		// Without the counter property there is no actor value to track stacks in, so nothing is
		// applied.
		if (corpsesEaten == 0) return;

		// A counter at zero or below counts as a first application. So does a counter that cannot
		// be read, because Value returns 0.
		if (Value(target, corpsesEaten) <= 0)
		{
			// First application: seed the counter and the buff values, then apply them.
			Set(target, corpsesEaten, 1);
			Set(target, "Wendigo_DamageResist", 10);
			Set(target, "Wendigo_HealthRegen", 2.5f);
			Set(target, "Wendigo_MeleeDamage", 100);
			Set(target, "Wendigo_Speed", 50);
			Set(target, "Wendigo_ActionPoints", 120);
			Set(target, "Wendigo_ActionPointsRate", 10);
			// The seeded values are read back before being applied, so each buff starts equal to
			// its tracking value. A missing property reads as 0, and Modify skips zero amounts.
			Modify(target, "DamageResist", Value(target, GetObjectProperty("Wendigo_DamageResist")));
			Modify(target, "HealRate", Value(target, GetObjectProperty("Wendigo_HealthRegen")));
			Modify(target, "MeleeDamage", Value(target, GetObjectProperty("Wendigo_MeleeDamage")));
			Modify(target, "SpeedMult", Value(target, GetObjectProperty("Wendigo_Speed")));
			Modify(target, "ActionPoints", Value(target, GetObjectProperty("Wendigo_ActionPoints")));
			Modify(target, "ActionPointsRate", Value(target, GetObjectProperty("Wendigo_ActionPointsRate")));
		}
		else
		{
			// Later application: add one stack and its increments while the counter is at most 10.
			if (Value(target, corpsesEaten) > 10f) return;

			// Each game value and its Wendigo_ tracking value rise by the same step. This lets
			// ClearBuffs subtract the tracking value to undo the whole total. Seeding sets the
			// counter to 1, and stacks are added while it is at most 10, so there are up to 10
			// later stacks. For example, DamageResist reaches 10 + 10 × 2 = 30.
			Modify(target, corpsesEaten, 1);
			Modify(target, "DamageResist", 2);
			Modify(target, "Wendigo_DamageResist", 2);
			Modify(target, "HealRate", 0.25f);
			Modify(target, "Wendigo_HealthRegen", 0.25f);
			Modify(target, "MeleeDamage", 22);
			Modify(target, "Wendigo_MeleeDamage", 22);
			Modify(target, "SpeedMult", 10);
			Modify(target, "Wendigo_Speed", 10);
			Modify(target, "ActionPoints", 16);
			Modify(target, "Wendigo_ActionPoints", 16);
			Modify(target, "ActionPointsRate", 1);
			Modify(target, "Wendigo_ActionPointsRate", 1);
		}
	}

	private void ClearBuffs(Actor target)
	{
		if (target == null) return;

		// The buffs must be subtracted before their tracking values are zeroed. If the order is
		// reversed, zero is subtracted and the buffs stay.
		Set(target, "Wendigo_CorpsesEaten", 0);
		Modify(target, "DamageResist", -Value(target, GetObjectProperty("Wendigo_DamageResist")));
		Modify(target, "HealRate", -Value(target, GetObjectProperty("Wendigo_HealthRegen")));
		Modify(target, "MeleeDamage", -Value(target, GetObjectProperty("Wendigo_MeleeDamage")));
		Modify(target, "SpeedMult", -Value(target, GetObjectProperty("Wendigo_Speed")));
		Modify(target, "ActionPoints", -Value(target, GetObjectProperty("Wendigo_ActionPoints")));
		Modify(target, "ActionPointsRate", -Value(target, GetObjectProperty("Wendigo_ActionPointsRate")));
		Set(target, "Wendigo_DamageResist", 0);
		Set(target, "Wendigo_HealthRegen", 0);
		Set(target, "Wendigo_MeleeDamage", 0);
		Set(target, "Wendigo_Speed", 0);
		Set(target, "Wendigo_ActionPoints", 0);
		Set(target, "Wendigo_ActionPointsRate", 0);
	}

	private static float Value(Actor target, uint actorValue)
	{
		// An unset property (0) or an unreadable value reads as 0.
		return actorValue != 0 && target.TryGetDisplayValue(actorValue, out float value) ? value : 0;
	}

	private void Set(Actor target, string property, float value)
	{
		Set(target, GetObjectProperty(property), value);
	}

	private static void Set(Actor target, uint actorValue, float value)
	{
		// A zero property ID writes nothing. The short argument truncates, so 2.5 is passed as 2.
		if (actorValue != 0) target.SetActorValue(actorValue, value, value != 0, 0, 0, 0, (short)value);
	}

	private void Modify(Actor target, string property, float amount)
	{
		Modify(target, GetObjectProperty(property), amount);
	}

	private static void Modify(Actor target, uint actorValue, float amount)
	{
		// A zero property or a zero amount leaves the value untouched, so it is not rewritten.
		if (actorValue == 0 || amount == 0) return;

		float value = Value(target, actorValue) + amount;
		target.SetActorValue(actorValue, value, value != 0, 0, 0, 0, (short)value);
	}

	public override void Run(TesObject tesObject) { }
	public override void Dispose() { }
}
