namespace Server76.Common.Common;

/// <summary>
/// Result of a workbench craft request, read in GetBitSizeForMaxValue(3) bits.
/// </summary>
public enum CreateConstructibleObjectResponse : uint
{
    CREATE_CONSTRUCTIBLE_OBJECT_RESPONSE_OP,
    CREATE_CONSTRUCTIBLE_OBJECT_RESPONSE_FAILED,
}
