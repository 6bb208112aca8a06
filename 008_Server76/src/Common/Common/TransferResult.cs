namespace Server76.Common.Common;

/// <summary>
/// Failed is 0, so a default value reads as Failed.
/// </summary>
public enum TransferResult : uint
{
    Failed,
    Success,
    CannotTransferQuestItems,

    // Other spellings the callers use.
    TRANSFER_SUCCESS = Success,
    TRANSFER_NOT_ENOUGH_SPACE_IN_DESTINATION = Failed
}
