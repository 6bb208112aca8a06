/*
 * Automatically uses a stimpak from a session-bound actor's inventory, with an optional cooldown
 * kept in an actor value. Both actor-based Run overloads lead into TryUseStimpak. While on
 * cooldown it sets a timer to retry when the cooldown ends. Otherwise it picks a stimpak type,
 * applies its effects, consumes one and stores the next allowed time.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class UseStimpakEffectScript : ScriptBase
{
	public override void Run(AccountSession session, TesObject tesObject)
	{
		TryUseStimpak(session?.ActiveActor);
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
		TryUseStimpak(actor);
	}

	public override void Run(TesObject tesObject)
	{
	}

	private void TryUseStimpak(Actor actor)
	{
		if (actor?.IsSessionBound != true || actor.Inventory == null)
		{
			return;
		}
		// A negative Cooldown is clamped to 0, which turns off both the wait check and the stamp
		// write.
		float cooldown = Math.Max(0f, GetFloatProperty("Cooldown"));
		uint objectProperty = GetObjectProperty("CooldownTimeStamp");
		// The timestamp is divided by 1000 so it matches the now + cooldown values written below.
		float now = worldStateService.Timestamp / 1000f;
		float actorValue = ((objectProperty == 0) ? 0f : GetActorValue(actor, objectProperty));
		if (cooldown > 0f && now < actorValue)
		{
			// Example: stamp 12.0, now 11.98 gives a 0.05 retry rather than 0.02. The retry
			// repeats every check.
			worldStateService.TimerService.CreateTimer(Math.Max(0.05f, actorValue - now), delegate
			{
				TryUseStimpak(actor);
			});
			return;
		}
		uint stimpak = SelectAvailableStimpak(actor);
		if (stimpak != 0)
		{
			// Looks the stack up again for its SerializeID, skipping empty stacks.
			var inventoryItemNetworkData = Enumerable.FirstOrDefault(actor.Inventory.GetAllItems(), candidate => candidate.ItemFormID == stimpak && candidate.Count != 0);
			if (!(inventoryItemNetworkData == null))
			{
				worldStateService.PerkHandler.ApplyMagicEffectsFromALCH(actor, stimpak, inventoryItemNetworkData.SerializeID);
				worldStateService.Inventories.ConsumePredicted(actor.EntityId, inventoryItemNetworkData, 1u);
				if (cooldown > 0f && objectProperty != 0)
				{
					actor.SetActorValue(objectProperty, now + cooldown);
				}
				Logging.Write(LogLevel.DEBUG, "UseStimpakEffectScript: {0} automatically used {1}.", TypeHelpers.ToHex(actor.EntityId), TypeHelpers.ToHex(stimpak));
			}
		}
	}

	private uint SelectAvailableStimpak(Actor actor)
	{
		// The array order is the preference: the first type with a non-empty stack wins.
		string[] names = new string[3] { "Stimpak", "SuperStimpak", "StimpakDiluted" };
		foreach (string name in names)
		{
			uint objectProperty = GetObjectProperty(name);
			if (objectProperty != 0 && Enumerable.Any(actor.Inventory.GetAllItems(), item => item.ItemFormID == objectProperty && item.Count != 0))
			{
				return objectProperty;
			}
		}
		return 0u;
	}

	private static float GetActorValue(Actor actor, uint actorValue)
	{
		// A missing value reads as 0, so no cooldown applies.
		if (!actor.TryGetDisplayValue(actorValue, out var displayValue))
		{
			return 0f;
		}
		return displayValue;
	}

	public override void Dispose()
	{
	}

	public UseStimpakEffectScript(VMAD esmData, WorldStateService worldStateService)
		: base(esmData, worldStateService)
	{
	}
}
