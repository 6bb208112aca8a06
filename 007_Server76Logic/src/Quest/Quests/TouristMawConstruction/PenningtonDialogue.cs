/*
 * TryApply checks IsHandoff and gives the tape only on the later line. It then finds or starts the
 * matching quest for the player and advances it according to ShouldAdvance. The intro line also
 * runs CompleteReferral. The method returns true for any recognized handoff by a player with a
 * session, even when the quest is already completed or fails to start.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;
using System;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Quest.Quests.TouristMawConstruction;

/// <summary>
/// Pennington dialogue handoffs. The introduction line starts or advances the
/// referral quest and completes its referral objective; the later line hands
/// over a vault tape and starts or advances its own quest.
/// </summary>
internal static class PenningtonDialogue
{
	internal const uint VaultTape = 0x004E49F6;

	internal static bool IsHandoff(uint info, uint quest, int stage)
		=> (info == 0x0058526F && quest == 0x00405E14 && stage == 105) // PenningtonIntro
		|| (info == 0x005852B7 && quest == 0x003C4C22 && stage == 150); // PenningtonMaw

	internal static bool TryApply(Services.ServiceClasses.WorldStateService world, uint info, uint quest, int stage,
		Actor? player)
	{
		if (!IsHandoff(info, quest, stage) || player?.Session == null)
			return false;

		bool intro = stage == 105;
		var definition = intro ? FormIDRemapper.FormIndexLists.Quests.Misc2
			: FormIDRemapper.FormIndexLists.Quests.ZPipboyMaw;
		// The tape is given before the completion check, so a player who finished the quest still
		// receives it if they do not already hold one.
		if (!intro)
			GiveTape(world, player);
		if (player.completedQuestIndexes.Contains((uint)definition))
			return true;

		var story = world.StoryTellers.Get(player.EntityId, definition);
		// A missing or inactive story is started for the player at stage 10.
		if (story?.Active != true)
			story = world.StoryTellers.StartQuest(player.Session, definition, 10,
				new StoryManagerEventData { actor = player }, null);
		if (story?.Active != true)
			return true;

		if (ShouldAdvance(stage, story.CurrentStage, story.HasStage((ushort)stage)))
			story.SetStage((ushort)stage);
		if (intro)
			CompleteReferral(story);
		return true;
	}

	/// <summary>
	/// Requested 105 advances while the current stage is below 200, and requested 150 while it is
	/// below 160; for 150, a current stage of 155 advances and 160 does not.
	/// </summary>
	internal static bool ShouldAdvance(int requested, int current, bool alreadyDone)
		=> !alreadyDone && current < (requested == 105 ? 200 : 160);

	internal static void CompleteReferral(Server76.Logic.StoryTeller.StoryTeller story)
	{
		// Conditions make this vanilla no-op when the stage skipped past it.
		story.SetObjective(100, QuestObjectiveState.Completed, QuestObjectiveInstanceEvent.Complete);
		// Objective 200 appears only when none of stages 300, 302, 310 or 400 has been reached and
		// the current stage is below 300.
		if (!story.HasStage(300) && !story.HasStage(302) && !story.HasStage(310) && !story.HasStage(400)
			&& story.CurrentStage < 300)
			story.DisplayObjective(200);
	}

	internal static void GiveTape(Services.ServiceClasses.WorldStateService world, Actor player)
	{
		// Nothing is added without an inventory or when the tape is already held, which limits the
		// player to one copy.
		if (player?.Inventory == null || player.Inventory.GetItem(VaultTape) != null)
			return;
		world.Inventories.AddItem(player.EntityId, VaultTape, 1, -2,
			transferReason: ItemTransferReason.Dispenser);
	}
}
