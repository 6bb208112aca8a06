namespace Server76.Common.Common;

/// <summary>
/// Stance of an actor in its behavior component, written in GetBitSizeForMaxValue(6) bits.
/// </summary>
public enum ActorStance : uint
{
    Move,
    Aiming,
}
