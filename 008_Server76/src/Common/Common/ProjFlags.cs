/*
 * Defines projectile properties as single-bit flags, bits 0 through 14, that combine with bitwise
 * OR into one 16-bit value.
 */
namespace Server76.Common.Common;

[Flags]
public enum ProjFlags : ushort
{
    Hitscan = 1 << 0,
    Explosion = 1 << 1,
    AltTrigger = 1 << 2, //???
    MuzzleFlash = 1 << 3,
    Unknown4 = 1 << 4,
    CanBeDisabled = 1 << 5,
    CanBePickedUp = 1 << 6,
    Supersonic = 1 << 7,
    PinsLimbs = 1 << 8,
    PassThroughSmallTransparent = 1 << 9,
    DisableCombatAimCorrection = 1 << 10,
    PenetratesGeometry = 1 << 11,
    ContinuousUpdate = 1 << 12,
    SeeksTarget = 1 << 13,
    Unknown14 = 1 << 14,
}
