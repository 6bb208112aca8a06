using Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.EventQuestsContainer;

/// <summary>
/// TW009_ConfederateScheduleQuest: Confederate copy of the scheduled public
/// event.
/// </summary>
public sealed class TW009Confederate : AuthoredSharedEventQuest
{
    protected override Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests GenericQuestIndex => Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests.TW009_ConfederateScheduleQuest;
    /// <summary>
    /// This matches TW009Union apart from the quest index and form ID. No waves or stage hooks are
    /// overridden.
    /// </summary>
    protected override uint GenericQuestFormId => 3449956u;
}
