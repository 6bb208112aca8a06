/*
 * Names single bits of a signed 32-bit flag word; each value is a distinct bit.
 */
namespace Server76.Logic.ESM;

[Flags]
public enum CONT_TERMFlags : int
{
    GroundPiece = 0x00000010,
    Persistent = 0x00000400,
    InitiallyDisabled = 0x00000800,
    IsFullLOD = 0x00010000,
    NoAI_Acquire = 0x02000000,
    FilterCollisionGeometry = 0x04000000,
    BoundingBoxCollisionGeometry = 0x08000000,
    DontHavokSettle = 0x20000000,
    Ground = 0x40000000,
    /// <summary>
    /// Bit 31 needs unchecked and is negative as int.
    /// </summary>
    Multibound = unchecked((int)0x80000000),
}
