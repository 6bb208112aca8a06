namespace Server76.Common.Common;

/// <summary>
/// Trade is 0 and Trade2 is 3.
/// </summary>
public enum VivoxChannelType : uint
{
    Trade = 0,
    Area,
    Party,
    Trade2,

    // No channel; the wire carries values up to 4.
    None = 4
}
