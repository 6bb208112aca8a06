/*
 * Links a story quest to its active event quest. A stage is entered only if it is new and that
 * event authorizes it. Rewards are granted by the quest itself, and every alias event is reported
 * as handled.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class E03A_Mischief : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests._5198;
        base.Init(eventData);
    }

    // This container is the QuestTriggers-fired QST2 enrollment.
    private EventQuestsContainer.E03A_Mischief Event
        => Story?.World.QuestManager.ActiveEventQuests.TryGetValue(FormIndexLists.Quests._5198, out var q) == true
            ? q as EventQuestsContainer.E03A_Mischief : null;

    /// <summary>
    /// Null-coalescing to false means a missing or mistyped event entry blocks every stage.
    /// </summary>
    internal override bool CanEnterStoryStage(ushort stage)
        => !Story.HasStage(stage) && (Event?.Authorizes(stage) ?? false);

    internal override bool GrantsOwnRewards => true;

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        => true;
}
