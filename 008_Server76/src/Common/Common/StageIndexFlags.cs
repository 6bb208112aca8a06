namespace Server76.Common.Common;

/// <summary>
/// Bits 0 to 6. Unknown1 is bit 0, while Unknown4 to Unknown6 match their bits.
/// </summary>
[Flags]
public enum StageIndexFlags : uint
{
    Unknown1 = 1 << 0,
    RunOnStart = 1 << 1,
    RunOnStop = 1 << 2,
    KeepInstanceData = 1 << 3,
    Unknown4 = 1 << 4,
    Unknown5 = 1 << 5,
    Unknown6 = 1 << 6
}
