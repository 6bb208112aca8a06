namespace Server76.Logic.ESM;

/// <summary>
/// Bit 0x40000000 is named Ground, where several other flag sets use NoRespawn for the same bit.
/// </summary>
[Flags]
public enum REFRFlags : int
{
    /// <summary>A marker reference not worth spawning. Its bit is not known from the code; this one is unused here.</summary>
    GridMarker = 0x00000008,
    GroundPiece = 0x00000010,
    LODRespectsEnableState = 0x00000100,
    StartsDead = 0x00000200,
    Persistent = 0x00000400,
    InitiallyDisabled = 0x00000800,
    IsFullLOD = 0x00010000,
    FilterCollisionGeometry = 0x04000000,
    BoundingBoxCollisionGeometry = 0x08000000,
    ReflectedByAutoWater = 0x10000000,
    DontHavokSettle = 0x20000000,
    Ground = 0x40000000,
    Multibound = unchecked((int)0x80000000),

    // Other names the server uses for the same bits; ENABLE_DEF marks a reference that starts
    // disabled.
    initially_disabled = InitiallyDisabled, Initially_Disabled = InitiallyDisabled, ENABLE_DEF = InitiallyDisabled,
    starts_dead = StartsDead,
    Filter_Collision_Geometry_0x04000000 = FilterCollisionGeometry,
    Has_Bounds_Collision_0x08000000 = BoundingBoxCollisionGeometry,
}
