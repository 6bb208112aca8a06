/*
 * Tagged with an REObjectNode attribute and its FormId constant, this quest only sets quest index
 * REObjectNode516 and then passes the event data to the base initializer.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

[StoryManagerQuestNode("REObjectNode", FormId)]
public sealed class RE_ObjectMP09 : StoryTellerQuestBase
{
	public const uint FormId = 0x35EC0F;

	public override void Init(StoryManagerEventData eventData)
	{
		QuestIndex = FormIndexLists.Quests.REObjectNode516;
		base.Init(eventData);
	}
}
