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
    Danger
};
