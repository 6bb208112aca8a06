namespace Server76.Common.Common;

/// <summary>
/// None is 0, followed by Hidden 1 through Danger 4.
/// </summary>
public enum Sneak_Mode : int
{
    None,
    Hidden,
    Detected,
    Caution,
    Danger,

    // Other spellings the callers use; detection rises with the value (Hidden below 25, then
    // Detected, Caution, and Danger at 100).
    NotSneaking = None,
    Unspecified = None,
    Stop = None,
    Sneak_Mode_Idle = None,
    Not_Detected = Hidden,
    Sneak_Mode_Sneaking = Hidden,
    Eluded = Detected,
    Suspicious = Caution,
    Hostile = Danger,

    // Modes the callers test for that the values above do not name.
    SneakIdle = 5,
    SneakDetectedPeeking = 6,
    SneakDetectedHiding = 7
};
