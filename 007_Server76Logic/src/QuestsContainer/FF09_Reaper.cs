/*
 * Links the story-side Reaper quest to a live event quest of the same index, which decides which
 * stages may be entered and receives supervisor deaths. The story side grants its own rewards and
 * shows two objectives whose state depends on the event's mainframe flag and on stage 500.
 */
using Server76.Common;
using Server76.Common.Common;
using static Server76.Common.Extensions;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Managers;
using Server76.Logic.Quest.Base;
using Server76.Logic.EventQuestsContainer;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class FF09_Reaper : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests.FF09_Reaper_48;
        base.Init(eventData);
    }

    /// <summary>
    /// Resolves the active event quest registered under this quest's index. It is null when there
    /// is no story, no entry or an entry of another type.
    /// </summary>
    private EventQuestsContainer.FF09_Reaper Event => Story?.World.QuestManager.ActiveEventQuests
        .TryGetValue(FormIndexLists.Quests.FF09_Reaper_48, out var quest) == true
        ? quest as EventQuestsContainer.FF09_Reaper
        : null;

    /// <summary>
    /// A stage can be entered only once, and only when the event instance exists and authorizes it.
    /// </summary>
    internal override bool CanEnterStoryStage(ushort stage)
        => !Story.HasStage(stage) && Event?.Authorizes(stage) == true;

    internal override bool GrantsOwnRewards => true;

    internal override bool HandleStoryAliasEvent(
        uint aliasId,
        string kind,
        uint actorEntityId,
        uint targetEntityId)
    {
        // Death and dying events are forwarded with the target entity. Every alias event,
        // forwarded or not, is reported as handled.
        if (kind is "death" or "dying")
            Event?.HandleSupervisorAliasDeath(aliasId, targetEntityId);
        return true;
    }

    internal override bool ApplyStoryStageObjectives(ushort stage)
    {
        // Stage 8900 leaves objectives untouched.
        if (stage == 8900) return false;

        // Example: at stage 100 with the mainframe not ready, objective 300 is shown uncompleted
        // and objective 400 is not touched. At stage 500 both are shown completed.
        bool started = Event?.MainframeReady == true || stage == 500;
        Story.SetObjective(300,
            QuestObjectiveState.Displayed | (started
                ? QuestObjectiveState.Completed
                : QuestObjectiveState.NotSet),
            QuestObjectiveInstanceEvent.Completed);
        if (started)
        {
            Story.SetObjective(400,
                QuestObjectiveState.Displayed | (stage == 500
                    ? QuestObjectiveState.Completed
                    : QuestObjectiveState.NotSet),
                QuestObjectiveInstanceEvent.Completed);
        }
        return true;
    }
}
