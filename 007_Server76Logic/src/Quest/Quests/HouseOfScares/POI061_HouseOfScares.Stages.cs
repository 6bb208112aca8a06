/*
 * Drives this quest's single objective from story stages and a kill trigger.
 * ApplyStoryStageObjectives sets the objective state for stages 100, 200 and 1000. OnStoryStage
 * also refreshes the objective's targets at 200. HandleStoryActorDeath advances the story through
 * SetStage once all its checks pass.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Quest.Quests.HouseOfScares;

public sealed partial class POI061_HouseOfScares
{
	/// <summary>
	/// Any stage other than 100, 200 or 1000 returns false and leaves the objective untouched.
	/// </summary>
	internal override bool ApplyStoryStageObjectives(ushort stage)
	{
		switch (stage)
		{
			case 100:
				Story.SetObjective(Objective, QuestObjectiveState.Displayed,
					QuestObjectiveInstanceEvent.Initial);
				return true;
			case 200:
				Story.SetObjective(Objective, QuestObjectiveState.Displayed,
					QuestObjectiveInstanceEvent.Complete);
				return true;
			case 1000:
				Story.SetObjective(Objective, QuestObjectiveState.Completed,
					QuestObjectiveInstanceEvent.Complete);
				return true;
			default:
				return false;
		}
	}

	// Stage 200 refreshes the objective's targets.
	internal override void OnStoryStage(ushort stage)
	{
		if (stage == 200)
			Story.RefreshObjectiveTargets(Objective);
	}

	// The owning player killing a wendigo while carrying an item with the outfit
	// keyword sets the StageToSet stage (1000 by default).
	internal override bool HandleStoryActorDeath(Actor actor, Actor? attacker)
	{
		// With no attacker, EntityId is null and the comparison fails, so such deaths return
		// false.
		if (attacker?.EntityId != Story.OwningPlayer
			|| Story.OwnerActor == null)
			return false;
		uint wendigoRace = Story.BoundForm("WendigoRace");
		uint outfitKeyword = Story.BoundForm("HouseOfScaresOutfit");
		// A zero form means the binding is absent, so the check stops here and returns false.
		if (wendigoRace == 0
			|| outfitKeyword == 0
			|| actor.Race.GetFormID() != wendigoRace)
			return false;
		// One matching item anywhere in the owner's inventory is enough.
		if (!System.Linq.Enumerable.Any(Story.OwnerActor.Inventory.GetAllItems(true), item =>
				Story.World.DataService.GetRawKeywords(item.ItemFormID).Contains(outfitKeyword)))
			return false;
		int target = Story.BoundInt("StageToSet", 1000);
		Logging.Write(LogLevel.Information,
			"POI061_HouseOfScares: player 0x{0:X8} killed race 0x{1:X8} while wearing keyword 0x{2:X8}; setting stage {3}",
			attacker.EntityId,
			wendigoRace,
			outfitKeyword,
			target);
		Story.SetStage((ushort)target);
		return true;
	}
}
