/*
 * Teaches recipes when a player picks a terminal menu item. It scans every attached script entry
 * named after this class and reads that entry's "ValueSet" array, in which each row holds one
 * rule. A row applies only if its menu item id matches, its terminal filter matches and
 * RequirementsPass approves the active actor. Each applying row teaches its recipe through
 * MQ_Overseer_HolotapeScript.TeachRecipe and writes a log line. The Row* helpers read one typed
 * property from a row and fall back to a default when the name is missing or the stored type
 * differs.
 */
using Server76.Logic.Common;
namespace Server76.Logic.Papyrus.Scripts;

using System.Collections.Generic;
using System.Linq;
using ESM.SubSignatures;
using NetworkHandling;
using Server76.Common;
using Services.ServiceClasses;
using World.Classes;

public class DefaultTeachRecipeOnMenuItemRun : ScriptBase
{
	public override void OnMenuItemRun(AccountSession session, TesObject terminalRef, uint menuItemId, uint terminalBaseId)
	{
		// A null session or a session with no active actor ends the call before any rows are read.
		Actor? actor = session?.ActiveActor;
		if (actor is null)
			return;

		foreach (var script in ESMData?.Scripts ?? [])
		{
			if (!string.Equals(script.Scriptname, nameof(DefaultTeachRecipeOnMenuItemRun), System.StringComparison.OrdinalIgnoreCase))
				continue;

			// An entry without a "ValueSet" property gives no rows, so it teaches nothing.
			var rows = script.Properties?.FirstOrDefault(property => string.Equals(property.Propertyname, "ValueSet", System.StringComparison.OrdinalIgnoreCase))?.Data?.ScriptArray ?? [];
			foreach (var row in rows)
			{
				// A row without iMenuItemTarget reads as -1, which matches only a menu id of
				// uint.MaxValue after the cast.
				if (RowInt(row, "iMenuItemTarget", -1) != (int)menuItemId)
					continue;

				uint targetTerminal = RowForm(row, "TargetTerminal");
				// A TargetTerminal of 0, whether absent or not an object, lets the row apply on
				// any terminal.
				if (targetTerminal != 0 && targetTerminal != terminalBaseId)
					continue;

				uint recipe = RowForm(row, "RecipeToTeach");
				// Matching rows do not stop the loop, so one menu item can teach several recipes,
				// one for each row that passes.
				if (recipe == 0 || !RequirementsPass(actor, row))
					continue;

				MQ_Overseer_HolotapeScript.TeachRecipe(worldStateService, session!, recipe);
				Logging.Write(LogLevel.INFO, "DefaultTeachRecipeOnMenuItemRun: TERM {0} menu {1} taught COBJ {2} to actor {3}",
					TypeHelpers.ToHex(terminalBaseId), menuItemId, TypeHelpers.ToHex(recipe), TypeHelpers.ToHex(actor.EntityId));
			}
		}
	}

	/// <summary>
	/// Each requirement whose form id is non-zero adds one result, and a row with no requirements
	/// passes. For example, with a faction and a keyword set and an actor who has only the faction,
	/// AND gives false and OR gives true.
	/// </summary>
	private bool RequirementsPass(Actor actor, VMAD.ScriptpropertiesStruct row)
	{
		var results = new List<bool>();

		uint quest = RowForm(row, "CompletedQuest");
		if (quest != 0)
			results.Add(actor.completedQuestIndexes.Contains(worldStateService.DataService.GetQUSTIndex(quest)));

		uint requiredFaction = RowForm(row, "RequiredFaction");
		if (requiredFaction != 0)
			results.Add(actor.Factions?.Any(faction => faction.FormID == requiredFaction) == true);

		uint requiredKeyword = RowForm(row, "RequiredKeyword");
		if (requiredKeyword != 0)
			results.Add(actor.HasKeyword(TypeHelpers.ToHex(requiredKeyword)));

		uint requiredValue = RowForm(row, "RequiredActorValue");
		if (requiredValue != 0)
		{
			// A missing or non-Int32 amount defaults to 1, and the check fails when the actor has
			// no display value for that form.
			int requiredAmount = RowInt(row, "RequiredActorValueValue", 1);
			results.Add(actor.TryGetDisplayValue(requiredValue, out float actualAmount) && actualAmount >= requiredAmount);
		}

		if (results.Count == 0)
			return true;

		// An absent or non-Bool UseORConditions reads as false, so all results must hold.
		return RowBool(row, "UseORConditions")
			? results.Any(condition => condition)
			: results.All(condition => condition);
	}

	private static VMAD.VmadPropertyStruct? RowProperty(VMAD.ScriptpropertiesStruct? row, string name)
	{
		return row?.Properties?.FirstOrDefault(property => string.Equals(property.Propertyname, name, System.StringComparison.OrdinalIgnoreCase));
	}

	private static int RowInt(VMAD.ScriptpropertiesStruct? row, string name, int fallback)
	{
		var property = RowProperty(row, name);
		// Returns the fallback when the property is missing, is not Int32, or carries no Int32
		// data.
		return property?.Propertytype == VMADType.Int32 ? RowProperty(row, name)!.Data?.Int32Data ?? fallback : fallback;
	}

	private static uint RowForm(VMAD.ScriptpropertiesStruct? row, string name)
	{
		var property = RowProperty(row, name);
		// Returns 0 unless the property is an Object carrying a form id, which callers treat as
		// "not set".
		return property?.Propertytype == VMADType.Object ? RowProperty(row, name)!.Data?.ObjectData?.FormID ?? 0 : 0;
	}

	private static bool RowBool(VMAD.ScriptpropertiesStruct? row, string name)
	{
		var property = RowProperty(row, name);
		// True only for a Bool-typed property whose stored value is true.
		return property?.Propertytype == VMADType.Bool && (RowProperty(row, name)!.Data?.BooleanData ?? false);
	}

	public override void Dispose()
	{
	}

	public DefaultTeachRecipeOnMenuItemRun(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
	{
	}
}
