/*
 * Spell flag bits, one name for each of the 32 bits of a uint.
 */
namespace Server76.Common.Common;

[Flags]
public enum SpellFlags : uint
{
    ManualCostCalc = 1u << 0,
    /// <summary>
    /// Each UnknownN name sits on bit N - 1, so Unknown2 is bit 1 and Unknown32 is bit 31.
    /// </summary>
    Unknown2 = 1u << 1,
    Unknown3 = 1u << 2,
    Unknown4 = 1u << 3,
    Unknown5 = 1u << 4,
    Unknown6 = 1u << 5,
    Unknown7 = 1u << 6,
    Unknown8 = 1u << 7,
    Unknown9 = 1u << 8,
    Unknown10 = 1u << 9,
    Unknown11 = 1u << 10,
    Unknown12 = 1u << 11,
    Unknown13 = 1u << 12,
    Unknown14 = 1u << 13,
    Unknown15 = 1u << 14,
    Unknown16 = 1u << 15,
    Unknown17 = 1u << 16,
    /// <summary>
    /// PCStartSpell is bit 17, 131072, and InstantCast next to it is bit 18.
    /// </summary>
    PCStartSpell = 1u << 17,
    InstantCast = 1u << 18,
    AreaEffectIgnoresLOS = 1u << 19,
    IgnoreResistance = 1u << 20,
    NoAbsorbReflect = 1u << 21,
    Unknown23 = 1u << 22,
    NoDualCastModification = 1u << 23,
    Unknown25 = 1u << 24,
    Unknown26 = 1u << 25,
    Unknown27 = 1u << 26,
    Unknown28 = 1u << 27,
    Unknown29 = 1u << 28,
    Unknown30 = 1u << 29,
    Unknown31 = 1u << 30,
    Unknown32 = 1u << 31
}
