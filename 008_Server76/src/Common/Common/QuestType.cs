namespace Server76.Common.Common;

/// <summary>
/// None is 0 and DailyOps is 9, in declaration order.
/// </summary>
public enum QuestType : int
{
    None,
    Primary,
    Secondary,
    SideQuest,
    Server,
    Daily,
    PublicEvent,
    Miscellaneous,
    Event,
    DailyOps
}
