/*
 * Lets the story enter a stage only if it has not been reached and the active event quest filed
 * under the same index authorizes it; the quest grants its own rewards.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class E01B_Herd : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests._5064;
        base.Init(eventData);
    }

    // This container is the QuestTriggers-fired QST2 enrollment.
    private EventQuestsContainer.E01B_Herd Event
        => Story?.World.QuestManager.ActiveEventQuests.TryGetValue(QuestIndex, out var q) == true
            ? q as EventQuestsContainer.E01B_Herd : null;

    /// <summary>
    /// With no active event of this type, every stage is refused.
    /// </summary>
    internal override bool CanEnterStoryStage(ushort stage)
        => !Story.HasStage(stage) && (Event?.Authorizes(stage) ?? false);

    internal override bool GrantsOwnRewards => true;
}
