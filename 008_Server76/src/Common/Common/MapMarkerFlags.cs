namespace Server76.Common.Common;

/// <summary>
/// Byte codes, not a Flags type; only 0, 1, 2, 8 and 11 are named, and other byte values print as
/// numbers.
/// </summary>
public enum MapMarkerFlags : byte
{
    Unknown0 = 0,
    Unknown1 = 1,
    Unknown2 = 2,
    Discovered = 11,

    // The callers treat the codes as bits: Discovered is visible (1), travel (2) and the bit
    // they call Completed (8).
    Completed = 8,

    // Other spellings the callers use.
    None = Unknown0,
    Unavailable = Unknown0,
    Visible = Unknown1,
    VISIBLE = Unknown1,
    MapMarkerVisible = Unknown1,
    Reveal = Unknown1,
    Plain = Unknown1,
    CanTravel = Unknown2,
    CanTravelTo = Unknown2,
    FAST_TRAVEL = Unknown2,
    MapMarkerCanTravelTo = Unknown2,
    RevealWithTravel = Unknown2,
    ShowAllHidden = Completed,
    IN_GAME_LOAD = Completed,
    PrewarActivator = Discovered,
    ReachableRemovable = Discovered
}
