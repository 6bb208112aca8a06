/*
 * Race data flags: None is 0 and one name stands for each of the 32 bits of a uint; values combine
 * by OR, so Playable | Walks is 1 + 256 = 257.
 */
namespace Server76.Common.Common;

[Flags]
public enum RACE_DataFlags : uint
{
    None = 0u,
    Playable = 1u,
    FaceGenHead = 1u << 1,
    Child = 1u << 2,
    TiltFrontBack = 1u << 3,
    TiltLeftRight = 1u << 4,
    NoShadow = 1u << 5,
    Swims = 1u << 6,
    Flies = 1u << 7,
    Walks = 1u << 8,
    Immobile = 1u << 9,
    NotPushable = 1u << 10,
    NoCombatInWater = 1u << 11,
    NoRotatingToHeadTrack = 1u << 12,
    DontShowBloodSpray = 1u << 13,
    DontShowBloodDecal = 1u << 14,
    UsesHeadTrackAnims = 1u << 15,
    SpellsAlignWithMagicNode = 1u << 16,
    UseWorldRaycastsForFootIK = 1u << 17,
    AllowRagdollCollision = 1u << 18,
    RegenHpInCombat = 1u << 19,
    CantOpenDoors = 1u << 20,
    AllowPcDialogue = 1u << 21,
    NoKnockdowns = 1u << 22,
    AllowPickpocket = 1u << 23,
    AlwaysUseProxyController = 1u << 24,
    DontShowWeaponBlood = 1u << 25,
    OverlayHeadPartList = 1u << 26,
    OverrideHeadPartList = 1u << 27,
    CanPickupItems = 1u << 28,
    AllowMultipleMembraneShaders = 1u << 29,
    CanDualWield = 1u << 30,
    /// <summary>
    /// AvoidsRoads is bit 31, which the uint shift 1u &lt;&lt; 31 reaches without going negative.
    /// </summary>
    AvoidsRoads = 1u << 31,

    // Other spellings the callers use (a race held in place, a race that cannot open doors).
    See_Bumping = Immobile,
    /// <summary>
    /// Nonposabledead equals CantOpenDoors, bit 20 or 1048576, as See_Bumping equals Immobile, bit
    /// 9 or 512.
    /// </summary>
    Nonposabledead = CantOpenDoors
}
