namespace Server76.Common.Common;

/// <summary>
/// Invalid is 11, yet Daily_Ops follows it as 12.
/// </summary>
public enum TeamType : uint
{
    Private = 0,
    Hunters,
    Roleplay,
    Event,
    Exploration,
    Workshop,
    Casual,
    Special_Event,
    ExtraTeam,
    Trading,
    Workshop_Raid,
    Invalid,
    Daily_Ops,

    // Other spellings the callers use, and Fallout1st, the last value the wire carries (13).
    None = Invalid,
    Fallout1st = 13
};
