/*
 * Sets quest index RESceneNode1094 and, when the story starts, queues the BB03_Scene scene on the
 * Supermutant01 alias with stage 200. The queue result is ignored, so nothing else happens if the
 * scene fails.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class RE_SceneBB03 : StoryTellerQuestBase
{
	private const ushort SceneStage = 200;

	public override void Init(StoryManagerEventData eventData)
	{
		QuestIndex = FormIndexLists.Quests.RESceneNode1094;
		base.Init(eventData);
	}

	internal override void OnStoryStarted()
	{
		Story.TryQueueSimpleScene(
			"BB03_Scene",
			Story.AliasNamed("Supermutant01"),
			SceneStage,
			null,
			false);
	}
}
