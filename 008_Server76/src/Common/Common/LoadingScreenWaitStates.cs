/*
 * Steps a loading screen waits through, as a uint numbered from WaitingOnBaseLine (0) to Complete
 * (10), with Invalid at 11; the many names after them each equal one of these twelve values, so a
 * value converted to text may print as any of its spellings.
 */
namespace Server76.Common.Common;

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
    /// <summary>
    /// Complete is 10, so every alias set to it, such as InWorld or LoadingFinished, compares equal
    /// to it.
    /// </summary>
    Complete,
    Invalid,

    // Other spellings the callers use: the WillRequest names step through the same states, and
    // the rest name the start (0) or the end (Complete) of loading.
    None = WaitingOnBaseLine,
    INITIATED = WaitingOnBaseLine,
    LoadWaitInit = WaitingOnBaseLine,
    ExpeditionLifecycle_Unlocked = WaitingOnBaseLine,
    WillRequestAppearance = WaitingOnCharGen,
    LoadWaitChargen = WaitingOnCharGen,
    WillRequestSkeletonVariablesPackage = WaitingOnCustomData,
    WillRequestInventory = WaitingOnEquipment,
    WillRequestCameraAttach = WaitingOnQuickplay,
    WillRequestCellAttach = WaitingOnTargetArea,
    WillRequestWeather = WaitingOnSky,
    WillRequestAttach = WaitingOnFinalTransportPosition,
    WillRequestFadeIn = WaitingCompleteShowFader,
    WillRequestCellTransfer = WaitingOnInstancedCell,
    /// <summary>
    /// WillRequestValid equals Invalid, 11, which comes after Complete.
    /// </summary>
    WillRequestValid = Invalid,
    LoadingCompleted = Complete,
    Completed = Complete,
    LoadingComplete = Complete,
    LoadingFinished = Complete,
    LoadingScreenIsFinished = Complete,
    LoadingScreen_LoadingScreen_IndicatingPlayerControl = Complete,
    ExteriorCellLoaded = Complete,
    InWorld = Complete,
    SCRIPTS_SETUP = Complete,
    Through = Complete,
    MainMenu2nd = Complete
}
