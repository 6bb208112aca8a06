/*
 * Condition functions for VATS as a uint, numbered in order from WeaponIs (0); Unknown is 22,
 * after IsSyncedAnim at 21.
 */
namespace Server76.Common.Common;

public enum VatsValueFunction : uint
{
    WeaponIs,
    WeaponInList,
    TargetIs,
    TargetInList,
    TargetDistance,
    TargetedPart,
    VatsAction,
    IsSuccess,
    IsCritical,
    CritEffectIs,
    CritEffectInList,
    IsFatal,
    ExplodePart,
    DismemberPart,
    CripplePart,
    WeaponTypeIs,
    IsStranger,
    IsParalyzingPalm,
    ProjectileTypeIs,
    DeliveryTypeIs,
    CastingTypeIs,
    IsSyncedAnim,
    Unknown
}
