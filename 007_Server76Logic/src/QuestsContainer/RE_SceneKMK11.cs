/*
 * Ends the quest once a stage of 200 or more fires. StopStage picks the first stage flagged
 * StopQuestStage; if the quest is still below it, the quest moves forward to it, and when that
 * stop stage fires the quest completes. With no flagged stage, StopStage gives 0 and the quest
 * completes directly. The stop-stage check runs first, so it applies even below 200.
 */
using System.Linq;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using Server76.Common.Common;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class RE_SceneKMK11 : StoryTellerQuestBase
{
	private const ushort LastBeatStage = 200;

	public override void Init(StoryManagerEventData eventData)
	{
		QuestIndex = FormIndexLists.Quests.RESceneNode637;
		base.Init(eventData);
	}

	internal override void OnStoryStage(ushort stage)
	{
		ushort stopStage = StopStage();
		if (stage == stopStage)
		{
			if (Story.Active)
			{
				Story.CompleteQuest();
			}
			return;
		}
		if (stage < LastBeatStage || !Story.Active)
		{
			return;
		}
		if (stopStage != 0 && Story.CurrentStage < stopStage)
		{
			Story.SetStage(stopStage, true);
			return;
		}
		Story.CompleteQuest();
	}

	private ushort StopStage()
	{
		return Story.Definition.Stages
			.Where(stage => stage.Flags.HasFlag(StageIndexFlags.StopQuestStage))
			.Select(stage => stage.StageIndex)
			.FirstOrDefault();
	}
}
