namespace Server76.Common.Common;

/// <summary>
/// FailedUnknown is 0, so a zero code is itself a failure; no member means success.
/// </summary>
public enum SpawnError : uint
{
    FailedUnknown,
    FailedInvalidPlayer,
    FailedNoValidLocation,
    FailedDenyReason,
    FailedValidation,

    // Other spellings the callers use.
    CantSelectLocation = FailedNoValidLocation
}
