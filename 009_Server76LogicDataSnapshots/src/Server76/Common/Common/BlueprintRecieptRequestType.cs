namespace Server76.Common.Common;

/// <summary>
/// Kind of blueprint receipt; Error receipts carry a placement error code instead of a success flag.
/// </summary>
public enum BlueprintRecieptRequestType : uint
{
    Create,
    Place,
    Delete,
    ReconnectCable,
    Error,
}
