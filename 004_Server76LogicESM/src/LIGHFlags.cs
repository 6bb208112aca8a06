/*
 * Names single bits of a signed 32-bit flag word, with no None member.
 */
namespace Server76.Logic.ESM;

[Flags]
public enum LIGHFlags : int
{
    DoesntLightWater = 0x00000100,
    CastsShadows = 0x00000200,
    Persistent = 0x00000400,
    InitiallyDisabled = 0x00000800,
    /// <summary>
    /// Uses the 0x00010000 bit, which the other flag enums here call IsFullLOD.
    /// </summary>
    NeverFades = 0x00010000,
    DoesntLightLandscape = 0x00020000,
    NoAI_Acquire = 0x02000000,
    ReflectedByAutoWater = 0x10000000,
    DontHavokSettle = 0x20000000,
    NoRespawn = 0x40000000,
    Multibound = unchecked((int)0x80000000),
}
