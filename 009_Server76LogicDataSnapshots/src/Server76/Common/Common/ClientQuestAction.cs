namespace Server76.Common.Common;

/// <summary>
/// Quest action a client asks for, read in GetBitSizeForMaxValue(4) bits.
/// </summary>
public enum ClientQuestAction : uint
{
    Start,
    Confirm,
    Reject,
    Track,
}
