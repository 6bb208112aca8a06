namespace Server76.Common.Common;

/// <summary>
/// Values follow declaration order, from WaitingOnBaseLine 0 to Complete 10 and Invalid 11.
/// </summary>
public enum LoadingScreenWaitStates : uint
{
    WaitingOnBaseLine,
    WaitingOnCharGen,
    WaitingOnCustomData,
    WaitingOnEquipment,
    WaitingOnQuickplay,
    WaitingOnTargetArea,
    WaitingOnSky,
    WaitingOnFinalTransportPosition,
    WaitingCompleteShowFader,
    WaitingOnInstancedCell,
    Complete,
    Invalid
}
