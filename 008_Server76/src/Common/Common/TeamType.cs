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
    Daily_Ops
};
