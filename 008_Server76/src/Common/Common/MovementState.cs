namespace Server76.Common.Common;

/// <summary>
/// Count is 7 and equals the number of states before it; the names after it are spellings of those
/// states.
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
    Count,

    // Other spellings the callers use; the wire carries three bits, so every value is named.
    Walking = OnGround,
    Grounded = OnGround,
    Falling = InAir,
    JumpFalling = InAir,
    Swim = Swimming,
    Swim_Jumping = Swimming,
    Float = Floating,
    JetPack = Flying
};
