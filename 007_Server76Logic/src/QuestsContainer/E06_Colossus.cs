/*
 * Ties a story quest to the active event quest found under the same index. A stage is entered only
 * once and only if that event authorizes it. Rewards come from this quest, and every alias event
 * is accepted as handled.
 */
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public sealed class E06_Colossus : StoryTellerQuestBase
{
    public override void Init(StoryManagerEventData eventData)
    {
        QuestIndex = FormIndexLists.Quests._5008;
        base.Init(eventData);
    }

    // This container is the QuestTriggers-fired QST2 enrollment.
    private EventQuestsContainer.E06_Colossus Event
        => Story?.World.QuestManager.ActiveEventQuests.TryGetValue(FormIndexLists.Quests._5008, out var q) == true
            ? q as EventQuestsContainer.E06_Colossus : null;

    /// <summary>
    /// Any stage is refused while no event of this type is active.
    /// </summary>
    internal override bool CanEnterStoryStage(ushort stage)
        => !Story.HasStage(stage) && (Event?.Authorizes(stage) ?? false);

    internal override bool GrantsOwnRewards => true;

    internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        => true;
}
