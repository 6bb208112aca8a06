/*
 * Names single bits of a signed 32-bit flag word, with no None member.
 */
namespace Server76.Logic.ESM;

[Flags]
public enum ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags : int
{
    GroundPiece = 0x00000010,
    Persistent = 0x00000400,
    InitiallyDisabled = 0x00000800,
    IsFullLOD = 0x00010000,
    NoAI_Acquire = 0x02000000,
    ReflectedByAutoWater = 0x10000000,
    DontHavokSettle = 0x20000000,
    NoRespawn = 0x40000000,
    /// <summary>
    /// Bit 31 is cast unchecked, so it is negative as int.
    /// </summary>
    Multibound = unchecked((int)0x80000000),
}
