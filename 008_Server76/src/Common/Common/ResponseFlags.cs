namespace Server76.Common.Common;

/// <summary>
/// Bits 0 to 21 are named, and bits 22 to 31 print as numbers.
/// </summary>
[Flags]
public enum ResponseFlags : uint
{
    StartSceneOnEnd = 1u << 0,
    Random = 1u << 1,
    SayOnce = 1u << 2,
    RequiresPlayerActivation = 1u << 3,
    InfoRefusal = 1u << 4,
    RandomEnd = 1u << 5,
    EndRunningScene = 1u << 6,
    ForceGreetHello = 1u << 7,
    PlayerAddress = 1u << 8,
    ForceSubtitle = 1u << 9,
    CanMoveWhileGreeting = 1u << 10,
    NoLipFile = 1u << 11,
    RequiresPostProcessing = 1u << 12,
    AudioOutputOverride = 1u << 13,
    HasCapture = 1u << 14,
    /// <summary>
    /// Unknown15 to Unknown20 keep bits 15 to 20 named; their numbers match their bits.
    /// </summary>
    Unknown15 = 1u << 15,
    Unknown16 = 1u << 16,
    Unknown17 = 1u << 17,
    Unknown18 = 1u << 18,
    Unknown19 = 1u << 19,
    Unknown20 = 1u << 20,

    // A flag the callers test that the bits above do not name.
    UseEmergencyBroadCastSystem = 1u << 21
}
