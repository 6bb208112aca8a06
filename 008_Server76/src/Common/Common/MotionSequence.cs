namespace Server76.Common.Common;

/// <summary>
/// Starts at 1, so a zero value maps to no named member.
/// </summary>
public enum MotionSequence : uint
{
    Snap = 1,
    Move = 2,
    Run = 3
}
