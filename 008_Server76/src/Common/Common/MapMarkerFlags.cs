namespace Server76.Common.Common;

/// <summary>
/// Byte codes, not a Flags type; only 0, 1, 2 and 11 are named, and other byte values print as
/// numbers.
/// </summary>
public enum MapMarkerFlags : byte
{
    Unknown0 = 0,
    Unknown1 = 1,
    Unknown2 = 2,
    Discovered = 11
}
