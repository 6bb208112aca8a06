namespace Server76.Common.Common;

/// <summary>
/// Values are implicit from Success 0, so each numeric suffix equals its position.
/// </summary>
public enum WorkshopPlacementErrors : uint
{
    Success,
    NoItem,
    Success2,
    Floating,
    FurnitureEntryBlocked,
    Intersecting,
    TerrainOnly,
    InWater,
    NotInWater,
    NavmeshOnly,
    SplineTooLong,
    OutsideBuildArea,
    RedundantSpline,
    AttachedSplineInvalid,
    PlacementTooManySplines,
    Unsupported,
    /// <summary>
    /// NoSnapping16 is 16 and NoSnappingFloor17 is 17.
    /// </summary>
    NoSnapping16,
    NoSnappingFloor17,
    RadiusOverlap,
    Timer,
    OutsidePlayableArea,
    /// <summary>
    /// PlacementOverlaps21 and 22 are 21 and 22, and PlacementOverlaps27 is 27.
    /// </summary>
    PlacementOverlaps21,
    PlacementOverlaps22,
    PlacementRestrictedArea,
    PlacementMovingObject,
    PlacementInCombatWithPlayer,
    LackCampKit,
    PlacementOverlaps27,
    TooManyObjectsInSpace,
    PlacementNeedsRepair,
    UnexpectedUpstairsConnection,
    NoValidNeighbors,
    NoSnapping32,
    NoSnappingFloor33,
    OrphanStairway,
    BadNavmeshPlacement,
    OnlyLevelExit,
    IsolatedPieces,
    MissingExtraData,
    NoPermission,
    ExceededBudget,
    ConditionsFailed,
    InsufficientComponents,
    ExceededMaxCount,
    ExceededMaxCountCompanion,
    /// <summary>
    /// Unspecified45, 48 and 49 are 45, 48 and 49.
    /// </summary>
    Unspecified45,
    RepairOnly,
    StackedItemRestricted,
    Unspecified48,
    Unspecified49,
    BlueprintDeleteFailed,
    BlurprintNotFound,
    BlueprintTooBig,
    BlueprintNameInvalid,
    Wait3DTimeout,
    /// <summary>
    /// UNSPECIFIED_MAXERROR is 55, the last placement error; the blueprint errors after it start
    /// at 56.
    /// </summary>
    UNSPECIFIED_MAXERROR,

    // Other spellings the callers use: the results they read as success, an overlap with
    // another workshop, and a placement that cannot be paid for.
    None = Success,
    NoError = Success,
    eNone = Success,
    eConnectWireSuccess = Success,
    TRIGGER_ASSIGNMENT_SUCESS = Success,
    RenameContinguousSave = Success2,
    NotEnoughRank = Success2,
    OVERLAPPING_WORKSHOP = RadiusOverlap,
    WORKSHOP_SETTLEMENT_IS_TOO_CLOSE = RadiusOverlap,
    INSUFFICIENT_FUNDS = InsufficientComponents,

    // Blueprint receipt errors the callers send that the values above do not name.
    eError = 56,
    eAlreadyExists = 57,
    eCantPlaceObject = 58,
    eDisconnectWireFailed = 59,
    eHardLock = 60,
    eMissingWorkshop = 61
}
