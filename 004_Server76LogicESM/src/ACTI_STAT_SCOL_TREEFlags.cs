/*
 * Defines named bits of a 32-bit flag word. Each value is a single bit from 1 up to 2147483648,
 * and many bits carry two names.
 */
namespace Server76.Logic.ESM;

[Flags]
public enum ACTI_STAT_SCOL_TREEFlags : uint
{
    None = 0,
    Static = 1,
    Unknown1 = 2,
    HeadingMarker = 4,
    Unknown3 = 8,
    GroundPiece = 16,
    /// <summary>
    /// NonOccluder shares bit 16 with GroundPiece. HasFlag on either name is true for both, and
    /// ToString shows only one of them. The same holds for every later pair with equal values.
    /// </summary>
    NonOccluder = 16,
    Deleted = 32,
    HasTreeLOD = 64,
    AddOnLODObject = 128,
    LODRespectsEnableState = 256,
    Unknown8 = 256,
    HiddenFromLocalMap = 512,
    HeadtrackMarker = 1024,
    Persistent = 1024,
    UsedAsPlatform = 2048,
    InitiallyDisabled = 2048,
    Unknown12 = 4096,
    PackInUseOnly = 8192,
    Unknown14 = 16384,
    VisibleWhenDistant = 32768,
    HasDistantLOD = 32768,
    IsFullLOD = 65536,
    Unknown16 = 65536,
    UsesHDLodTexture = 131072,
    Unknown18 = 262144,
    HasCurrents = 524288,
    Unknown20 = 1048576,
    Unknown21 = 2097152,
    Unknown22 = 4194304,
    IsMarker = 8388608,
    Unknown24 = 16777216,
    Obstacle = 33554432,
    FilterCollisionGeometry = 67108864,
    NavMeshGenerationFilter = 67108864,
    BoundingBoxCollisionGeometry = 134217728,
    NavMeshGenerationBoundingBox = 134217728,
    ReflectedByAutoWater = 268435456,
    ShowInWorldMapSkyCellOnly = 268435456,
    DontHavokSettle = 536870912,
    Unknown29 = 536870912,
    NoRespawn = 1073741824,
    NavMeshGenerationGround = 1073741824,
    Multibound = 2147483648,
    Unknown31 = 2147483648,
}
