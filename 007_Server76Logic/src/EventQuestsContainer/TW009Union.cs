using Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.EventQuestsContainer;

/// <summary>
/// TW009_UnionScheduleQuest: Union copy of the scheduled public event.
/// </summary>
public sealed class TW009Union : AuthoredSharedEventQuest
{
    protected override Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests GenericQuestIndex => Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests.TW009_UnionScheduleQuest;
    /// <summary>
    /// This matches TW009Confederate apart from the quest index and form ID. No waves or stage
    /// hooks are overridden.
    /// </summary>
    protected override uint GenericQuestFormId => 3449955u;
}
