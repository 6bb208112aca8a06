namespace Server76.Common.Common;

/// <summary>
/// Byte range: 0 to 100 are graded levels, while 250 to 255 mark states that are not graded levels.
/// </summary>
public enum LockLevel : byte
{
    None = 0,
    OpensDoor = 1,
    Novice = 25,
    Advanced = 50,
    Expert = 75,
    Master = 100,
    Unknown = 250,
    Barred = 251,
    Chained = 252,
    RequiresTerminal = 253,
    Inaccessible = 254,
    /// <summary>
    /// RequiresKey is 255, the largest byte value, so no level can be added above it.
    /// </summary>
    RequiresKey = 255
}
