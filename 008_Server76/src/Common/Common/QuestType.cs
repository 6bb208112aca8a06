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
    DailyOps,

    // Other spellings the callers use.
    PublicEvents = PublicEvent,
    WorldEvent = PublicEvent,
    ShareableEvent = Event,

    // Types the callers test for that the values above do not name; 10 to 13 are types the
    // plugin stores (Expedition, Module, Caravan, Raid), so these start at 14.
    Script = 14,
    DialogueC1 = 15,
    DialogueC2 = 16,
    DialogueC3 = 17,
    Repeatable = 18
}
