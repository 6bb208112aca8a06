/*
 * Tagged with an RESceneNode attribute and its FormId constant, this quest only sets quest index
 * RESceneNode1065 and then passes the event data to the base initializer.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

[StoryManagerQuestNode("RESceneNode", FormId)]
public sealed class RE_SceneKMK08 : StoryTellerQuestBase
{
	public const uint FormId = 0x528CF1;

	public override void Init(StoryManagerEventData eventData)
	{
		QuestIndex = FormIndexLists.Quests.RESceneNode1065;
		base.Init(eventData);
	}
}
