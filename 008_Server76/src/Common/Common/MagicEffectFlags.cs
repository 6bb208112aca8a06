/*
 * Magic effect flags written as shifts, one name for each of the 32 bits of a uint, with the same
 * values as MGEFFlags, so a value cast between the two keeps the same name for each bit.
 */
namespace Server76.Common.Common;

[Flags]
public enum MagicEffectFlags : uint
{
    Hostile = 1 << 0,
    Recover = 1 << 1,
    Detrimental = 1 << 2,
    SnapToNavmesh = 1 << 3,
    NoHitEvent = 1 << 4,
    Unknown5 = 1 << 5,
    Unknown6 = 1 << 6,
    Unknown7 = 1 << 7,
    DispelWithKeywords = 1 << 8,
    NoDuration = 1 << 9,
    NoMagnitude = 1 << 10,
    NoArea = 1 << 11,
    FXPersist = 1 << 12,
    Unknown13 = 1 << 13,
    GoryVisuals = 1 << 14,
    HideInUI = 1 << 15,
    Unknown16 = 1 << 16,
    NoRecast = 1 << 17,
    Unknown18 = 1 << 18,
    DifficultyAffectsMagnitude = 1 << 19,
    DifficultyAffectsDuration = 1 << 20,
    PowerAffectsMagnitude = 1 << 21,
    PowerAffectsDuration = 1 << 22,
    Unknown23 = 1 << 23,
    Unknown24 = 1 << 24,
    Unknown25 = 1 << 25,
    Painless = 1 << 26,
    NoHitEffect = 1 << 27,
    NoDeathDispel = 1 << 28,
    Unknown29 = 1 << 29,
    Unknown30 = 1 << 30,
    /// <summary>
    /// The shift uses 1u, because 1 &lt;&lt; 31 is a negative int that a uint enum cannot take.
    /// </summary>
    Unknown31 = 1u << 31
}
