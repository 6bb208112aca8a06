/*
 * Names single bits of a signed 32-bit flag word; each value is a distinct bit, and there is no
 * None member.
 */
namespace Server76.Logic.ESM;

[Flags]
public enum DOORFlags : int
{
    MinimalUseDoor = 0x00000004,
    HiddenFromLocalMap = 0x00000040,
    Inaccessible = 0x00000100,
    Persistent = 0x00000400,
    InitiallyDisabled = 0x00000800,
    IsFullLOD = 0x00010000,
    FilterCollisionGeometry = 0x04000000,
    BoundingBoxCollisionGeometry = 0x08000000,
    DontHavokSettle = 0x20000000,
    NoRespawn = 0x40000000,
    /// <summary>
    /// Bit 31 needs unchecked, so this value is negative.
    /// </summary>
    Multibound = unchecked((int)0x80000000),
}
