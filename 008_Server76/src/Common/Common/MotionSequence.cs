namespace Server76.Common.Common;

/// <summary>
/// Starts at 1, so a zero value maps to no named member.
/// </summary>
public enum MotionSequence : uint
{
    Snap = 1,
    Move = 2,
    Run = 3,

    // Other spellings the callers use: a placement without travel snaps, walking moves.
    Teleport = Snap,
    SetPosition3D = Snap,
    MovementOnCurrentCell = Snap,
    _1 = Snap,
    DebugMove = Snap,
    Exterior = Snap,
    MotionQuerySeqW = Snap,
    Turn = Snap,
    jump = Snap,
    Idle = Snap,
    FORWARD = Move,
    StartMotion = Move,
    Walk = Move,
    WalkMovement = Move,
    Walking = Move,
    SprintMovement = Run
}
