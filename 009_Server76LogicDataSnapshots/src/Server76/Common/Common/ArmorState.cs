namespace Server76.Common.Common;

/// <summary>
/// Power armor frame state, carried in GetBitSizeForMaxValue(10) bits. None is the resting value
/// a new frame starts with.
/// </summary>
public enum ArmorState : uint
{
    None,
    Deployed,
    Settled,
    ExteriorOnly,
    UpdatingExtras,
    Exiting,
    Exited,
}
