namespace Server76.Common.Common;

/// <summary>
/// Outcome of an activation request, also sent as a transport reason. The messages carry it in
/// GetBitSizeForMaxValue(23) bits, so every value stays below 32. Values follow declaration order.
/// </summary>
public enum ActivationResult : uint
{
    NoResult,
    Success,
    Ok,
    FailureUnknown,
    FailureNotActivateParent,
    ActivationaccessDenied,
    ForbiddenToUse,
    ForceFade,
    LockedDefault,
    HackingGame,
    HackingGameLockout,
    OpenPowerArmorMenu,
    StartCasino,
}
