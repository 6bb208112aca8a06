/*
 * Ends this quest right after it starts: the story-start hook registers a timer callback, with 0
 * as its first argument, that stops the quest if it is still active when the callback runs.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class FFG02_LC042_FaschnachtEvent : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.FFG02_LC042_FaschnachtEvent;
        base.Init(eventData);
    }

    internal override void OnStoryStarted()
    {
        Story.World.TimerService.CreateTimer(0, _ =>
        {
            if (Story.Active) Story.StopQuest();
        }, false, true, false);
    }
}
