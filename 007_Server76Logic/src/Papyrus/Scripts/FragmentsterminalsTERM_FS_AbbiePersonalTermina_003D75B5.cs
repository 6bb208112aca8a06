/*
 * On terminal menu item 1, makes sure the quest named by the BoS01 property exists for the player
 * and moves it to stage 200. If the player has no record yet, the BoS01_QuestStartKeyword story
 * event is fired to start the quest, and the record is fetched again.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

public sealed class FragmentsterminalsTERM_FS_AbbiePersonalTermina_003D75B5 : ScriptBase
{
	public FragmentsterminalsTERM_FS_AbbiePersonalTermina_003D75B5(VMAD esmData, WorldStateService worldStateService)
		: base(esmData, worldStateService)
	{
	}

	public override void OnMenuItemRun(AccountSession session, TesObject? terminalRef, uint menuItemId, uint terminalBaseId)
	{
		Actor actor = session?.ActiveActor;
		if (actor == null || menuItemId != 1)
		{
			return;
		}
		uint objectProperty = GetObjectProperty("BoS01");
		uint objectProperty2 = GetObjectProperty("BoS01_QuestStartKeyword");
		FormIndexLists.Quests result;
		// Stops if either property is 0 or if the BoS01 form cannot be resolved to a known quest.
		if (objectProperty == 0 || objectProperty2 == 0 || !worldStateService.StoryTellers.TryResolveQuest(objectProperty, out result))
		{
			return;
		}
		StoryTeller.StoryTeller storyTeller = worldStateService.StoryTellers.Get(actor.EntityId, result);
		if (storyTeller == null)
		{
			worldStateService.StoryManager.InvokeScriptEvent(new StoryManagerEventData
			{
				actor = actor,
				keywordID = objectProperty2,
				objectRefID1 = terminalRef?.EntityId ?? 0
			}, objectProperty2);
			storyTeller = worldStateService.StoryTellers.Get(actor.EntityId, result);
		}
		// Only moves forward. An inactive record, a stage already at or past 200, or a start that
		// produced no record leaves the quest untouched.
		if (storyTeller?.Active == true && storyTeller.CurrentStage < 200)
		{
			storyTeller.SetStage(200, true);
		}
	}
}
