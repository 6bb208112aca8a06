namespace Server76.Common.Common;

/// <summary>
/// Count is 7 and equals the number of states before it only while it stays last.
/// </summary>
public enum MovementState : uint
{
    OnGround,
    Jumping,
    InAir,
    Climbing,
    Flying,
    Swimming,
    Floating,
    Count
};
