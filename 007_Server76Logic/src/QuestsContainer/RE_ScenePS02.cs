/*
 * The storyIndex field drives the loop. Stages 200 and 300 each call TellNextStory, which queues
 * the next StoryNN scene leading back to stage 300. After the sixth story it queues
 * InterruptScene, which leads to stage 400, and that handler moves to the flagged stop stage or
 * completes the quest. A scene that fails to queue jumps straight to stage 400, ending the loop
 * early.
 */
using System.Linq;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using Server76.Common.Common;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

// Miss Nanny's six-story dialogue loop: each hub stage queues the next
// story scene until all six are told.
public sealed class RE_ScenePS02 : StoryTellerQuestBase
{
	private const ushort TellStage = 200;
	private const ushort HubStage = 300;
	private const ushort DoneStage = 400;
	private const int StoryCount = 6;
	/// <summary>
	/// Starts at 1 so the first scene is Story01Scene; it is incremented before queueing, so a
	/// failed queue still uses up the index.
	/// </summary>
	private int storyIndex = 1;

	public override void Init(StoryManagerEventData eventData)
	{
		QuestIndex = FormIndexLists.Quests.RESceneNode448;
		base.Init(eventData);
	}

	internal override void OnStoryStarted()
	{
		if (!Story.TryQueueSimpleScene("InitScene", Nanny(), TellStage))
		{
			Story.SetStage(TellStage, true);
		}
	}

	internal override void OnStoryStage(ushort stage)
	{
		if (stage == TellStage || stage == HubStage)
		{
			TellNextStory();
		}
		else if (stage == DoneStage)
		{
			Finish();
		}
		else if (stage == StopStage() && Story.Active)
		{
			Story.CompleteQuest();
		}
	}

	private void TellNextStory()
	{
		uint nanny = Nanny();
		if (storyIndex <= StoryCount)
		{
			// Index 3 gives Story03Scene; the index never exceeds 6 here, so the name stays
			// two-digit.
			string sceneName = $"Story0{storyIndex}Scene";
			storyIndex++;
			if (!Story.TryQueueSimpleScene(sceneName, nanny, HubStage))
			{
				Story.SetStage(DoneStage, true);
			}
		}
		else
		{
			// All six stories told: play the interrupt scene.
			if (!Story.TryQueueSimpleScene("InterruptScene", nanny, DoneStage))
			{
				Story.SetStage(DoneStage, true);
			}
		}
	}

	private uint Nanny() => Story.AliasNamed("MissNanny");

	private void Finish()
	{
		if (!Story.Active)
		{
			return;
		}
		ushort stopStage = StopStage();
		if (stopStage != 0 && Story.CurrentStage < stopStage)
		{
			Story.SetStage(stopStage, true);
		}
		else if (Story.Active)
		{
			Story.CompleteQuest();
		}
	}

	private ushort StopStage()
	{
		return Story.Definition.Stages
			.Where(s => s.Flags.HasFlag(StageIndexFlags.StopQuestStage))
			.Select(s => s.StageIndex)
			.FirstOrDefault();
	}
}
