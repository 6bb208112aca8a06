namespace Server76.Common.Common;

/// <summary>
/// An actor's stance as its behavior component carries it (at most 6 on the wire).
/// </summary>
public enum ActorStance : uint
{
    Standing = 0,
    Crouching = 1,
    Move = 2,
    Aiming = 3,
}
