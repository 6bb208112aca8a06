/*
 * When the story starts, begins the parsed respawns and then copies the entity in the
 * SpawnedCreatures alias into the TargetCreature alias. The copy is skipped if either alias is
 * missing or the entity ID is 0 or uint.MaxValue.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class RE_SceneKMK07 : StoryTellerQuestBase
{
	public override void Init(StoryManagerEventData eventData)
	{
		QuestIndex = FormIndexLists.Quests.RESceneNode191;
		base.Init(eventData);
	}

	internal override void OnStoryStarted()
	{
		Story.StartParsedRespawns();
		uint targetCreature = Story.AliasNamed("TargetCreature");
		uint spawnedCreatures = Story.AliasNamed("SpawnedCreatures");
		if (targetCreature == uint.MaxValue || spawnedCreatures == uint.MaxValue)
		{
			return;
		}
		uint spawnedEntityId = Story.GetAliasEntityId(spawnedCreatures);
		if (spawnedEntityId != 0 && spawnedEntityId != uint.MaxValue)
		{
			Story.FillAlias(targetCreature, spawnedEntityId);
		}
	}
}
