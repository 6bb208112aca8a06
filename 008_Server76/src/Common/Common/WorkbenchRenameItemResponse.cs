namespace Server76.Common.Common;

/// <summary>
/// Success is 0 and Success2 is 1; a test against Success alone does not match 1.
/// </summary>
public enum WorkbenchRenameItemResponse : uint
{
    Success,
    Success2,
    CantRenameItem,
    CustomNameLimit,

    // Other spellings the callers use.
    e_Success = Success
}
