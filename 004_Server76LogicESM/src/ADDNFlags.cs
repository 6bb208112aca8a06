/*
 * Names single bits of a signed 32-bit flag word.
 */
namespace Server76.Logic.ESM;

[Flags]
public enum ADDNFlags : int
{
    Persistent = 0x00000400,
    InitiallyDisabled = 0x00000800,
    IsFullLOD = 0x00010000,
    ReflectedByAutoWater = 0x10000000,
    DontHavokSettle = 0x20000000,
    NoRespawn = 0x40000000,
    /// <summary>
    /// Bit 31 needs unchecked and reads as negative.
    /// </summary>
    Multibound = unchecked((int)0x80000000),
}
