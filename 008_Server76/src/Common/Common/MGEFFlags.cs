/*
 * Flag bits of a magic effect as uint decimal literals, each a power of two, so all 32 bits are
 * named; they match MagicEffectFlags bit for bit.
 */
namespace Server76.Common.Common;

[Flags]
public enum MGEFFlags : uint
{
    Hostile = 1u,
    Recover = 2u,
    Detrimental = 4u,
    SnapToNavmesh = 8u,
    NoHitEvent = 16u,
    Unknown5 = 32u,
    Unknown6 = 64u,
    Unknown7 = 128u,
    DispelWithKeywords = 256u,
    NoDuration = 512u,
    NoMagnitude = 1024u,
    NoArea = 2048u,
    FXPersist = 4096u,
    Unknown13 = 8192u,
    GoryVisuals = 16384u,
    HideInUI = 32768u,
    Unknown16 = 65536u,
    NoRecast = 131072u,
    Unknown18 = 262144u,
    /// <summary>
    /// DifficultyAffectsMagnitude is 524288, which is 1 &lt;&lt; 19.
    /// </summary>
    DifficultyAffectsMagnitude = 524288u,
    DifficultyAffectsDuration = 1048576u,
    PowerAffectsMagnitude = 2097152u,
    PowerAffectsDuration = 4194304u,
    Unknown23 = 8388608u,
    Unknown24 = 16777216u,
    Unknown25 = 33554432u,
    Painless = 67108864u,
    NoHitEffect = 134217728u,
    NoDeathDispel = 268435456u,
    Unknown29 = 536870912u,
    Unknown30 = 1073741824u,
    /// <summary>
    /// Unknown31 is 2147483648, bit 31, the top bit of a uint.
    /// </summary>
    Unknown31 = 2147483648u
}
