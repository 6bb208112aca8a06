using Server76.Common;
using static Server76.Common.Extensions;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Quest.Base;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Quest.Quests.HouseOfScares;

/// <summary>
/// Scripted House of Scares quest: objective 100 across stages 100/200/1000,
/// the clown outfit dispenser, and the wendigo kill that sets the final stage.
/// </summary>
public sealed partial class POI061_HouseOfScares : StoryTellerQuestBase
{
	private const short Objective = 100;

	private const uint ClownOutfitDispenserRef = 0x004E4EE4;
	private const uint ClownOutfitDispenserBase = 0x0059E308;
	private const uint ClownOutfitArmo = 0x0010CF7A;

	/// <summary>
	/// The flag belongs to this quest instance, so only one outfit is handed out per instance,
	/// whoever activates.
	/// </summary>
	private bool dispensedClownOutfit;

	public override void Init(StoryManagerEventData eventData)
	{
		QuestIndex = FormIDRemapper.FormIndexLists.Quests.POI061_HouseOfScares;
		base.Init(eventData);
	}

	/// <summary>
	/// Gives the activating player one clown outfit the first time either
	/// dispenser is activated while the quest is active.
	/// </summary>
	internal override bool HandleStoryRefActivated(Actor? actor, uint refEntityId, uint baseFormId)
	{
		// Matches either the placed reference or any reference of the dispenser base form.
		if (refEntityId != ClownOutfitDispenserRef && baseFormId != ClownOutfitDispenserBase)
			return false;
		// Repeat or inactive-quest activations give nothing, yet they are still consumed below.
		if (!dispensedClownOutfit && actor != null && Story?.World != null && Story.Active)
		{
			dispensedClownOutfit = true;
			Story.World.Inventories.AddItem(actor, ClownOutfitArmo, 1, -2,
				transferReason: ItemTransferReason.Dispenser);
			// Raises the pickup event so item-driven quest logic sees the outfit as it would a
			// normal pickup.
			Story.NotifyItemPickedUp(0u, ClownOutfitArmo, actor);
			Logging.Write(LogLevel.Information,
				"POI061_HouseOfScares: dispensed clown outfit (ARMO 0x{0:X8}) to player 0x{1:X8}.",
				ClownOutfitArmo, actor.EntityId);
		}
		return true; // activations of the dispensers are always handled here
	}
}
