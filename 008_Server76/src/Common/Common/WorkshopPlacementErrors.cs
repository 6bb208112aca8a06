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
    /// UNSPECIFIED_MAXERROR is 55, the last value.
    /// </summary>
    UNSPECIFIED_MAXERROR
}
