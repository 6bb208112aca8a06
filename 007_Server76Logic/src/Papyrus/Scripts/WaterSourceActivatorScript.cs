/*
 * Handles a water source. When a player activates it, the object's last activation choice decides
 * the outcome: choice 254 applies the spell named by the DrinkingSpell property, and any other
 * choice adds one WaterDirtyAlch to the drinker and notifies the story tellers. When the object
 * itself runs while activated, its synced script state is set to [4] at once. A timer then sets
 * [4, 1] after the DefaultAutoCloseDelay global's float value, or after 2 seconds.
 * GetDrinkingSpell reads the VMAD properties that both paths use.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Water source: the drinking choice applies the drinking spell to the drinker,
/// any other choice gives the drinker a dirty water.
/// </summary>
public class WaterSourceActivatorScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
	/// <summary>Activation choice that drinks from the source.</summary>
	public const byte DrinkChoiceIndex = 254;

	/// <summary>WaterDirtyAlch.</summary>
	public const uint WaterDirtyAlch = 0x0000EE1D;

	public override void Init()
	{
		Logging.Write(LogLevel.Wip, $"Init called but method is not yet present.");
	}

	/// <summary>Drinking applies the DrinkingSpell property to the drinker; collecting gives dirty water.</summary>
	public override void Run(AccountSession session, TesObject tesObject)
	{
		Actor drinker = session?.ActiveActor;
		// With no session or no active actor, nothing is drunk or collected.
		if (drinker == null) return;

		if (tesObject.LastActivationChoice == DrinkChoiceIndex)
		{
			uint spellId = GetDrinkingSpell();

			// A result of 0 means no usable DrinkingSpell property was found, so the choice is
			// only logged.
			if (spellId != 0)
				worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(drinker, spellId);
			else
				Logging.Write(LogLevel.Wip, "WaterSourceActivatorScript on {0} has no DrinkingSpell property", tesObject.EntityId.ToHex());
			// Drinking never also gives water.
			return;
		}

		Logging.Write(LogLevel.Trace, "Water-source collect: actor {0} choice {1} on {2}", drinker.EntityId.ToHex(), tesObject.LastActivationChoice, tesObject.EntityId.ToHex());
		// Every choice other than 254 lands here, so each such activation adds exactly one dirty
		// water.
		worldStateService.Inventories.AddItem(drinker.EntityId, WaterDirtyAlch, 1);

		// Story tellers are optional. Without them the item is still given.
		worldStateService.StoryTellers?.NotifyWaterCollected(drinker, tesObject.EntityId, WaterDirtyAlch);
	}

	public override void Run(TesObject tesObject)
	{
		if (tesObject.IsActivated)
		{
			uint autoCloseDelayGlobalFormID = 0;
			// With no ESMData, neither state update nor timer happens, even for an activated
			// object.
			if (ESMData != null)
			{
				foreach (VMAD.ScriptStruct script in ESMData.Scripts)
				{
					if (script.Scriptname == "WaterSourceActivatorScript")
					{
						foreach (VMAD.VmadPropertyStruct property in script.Properties)
						{
							//if this property is not set then lets just do the regular timer.
							if (property.Propertyname == "DefaultAutoCloseDelay")
							{
								// The loop does not stop at a match, so if several entries carry
								// the property, the last one read wins.
								autoCloseDelayGlobalFormID = property.Data.ObjectData.FormID;
							} 
						}
					}
				}
				tesObject.UpdateComponent<ScriptObjectSnapshotComponent>(item => { item.CurrentSyncedStates = [4u]; }, false);

				// A FormID of 0 skips the lookup, leaving the global null.
				Server76.Logic.ESM.Signatures.GLOB? autoCloseDelayGLOB = autoCloseDelayGlobalFormID != 0 ? worldStateService.DataService.Get<Server76.Logic.ESM.Signatures.GLOB>(autoCloseDelayGlobalFormID) : null;
				// The delay falls back to 2.0 when the property is absent or the global is not
				// found. For example, a global whose value is 5.0 gives a 5-second timer.
				worldStateService.TimerService.CreateTimer((autoCloseDelayGLOB?.Fltv) ?? 2.0f, (id) =>
				{
					tesObject.UpdateComponent<ScriptObjectSnapshotComponent>(item => { item.CurrentSyncedStates = [4u, 1u]; }, false);
				});
			}
		}
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
		// Needs at least one script entry in ESMData, because the first entry's name is logged on
		// every call.
		Logging.Write(LogLevel.Wip, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
	}

	private uint GetDrinkingSpell()
	{
		// Returns the first DrinkingSpell FormID found in a script entry named
		// WaterSourceActivatorScript, or 0 if there is none. Entries with other names or no
		// properties are skipped.
		if (this.ESMData?.Scripts == null) return 0;
		foreach (VMAD.ScriptStruct script in this.ESMData.Scripts)
		{
			if (script.Scriptname != "WaterSourceActivatorScript") continue;
			if (script.Properties == null) continue;
			foreach (VMAD.VmadPropertyStruct property in script.Properties)
			{
				// A property missing its data or object data yields 0, the same as having no
				// property.
				if (property.Propertyname == "DrinkingSpell") return property.Data?.ObjectData?.FormID ?? 0;
			}
		}
		return 0;
	}

	public override void Dispose()
	{

	}
}
