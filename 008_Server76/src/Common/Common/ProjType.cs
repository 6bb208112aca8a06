namespace Server76.Common.Common;

/// <summary>
/// Marked Flags on ushort, with each member one bit from 0 to 6.
/// </summary>
[Flags]
public enum ProjType : ushort
{
    Missile = 1 << 0,
    Lobber = 1 << 1,
    Beam = 1 << 2,
    Flame = 1 << 3,
    Cone = 1 << 4,
    Barrier = 1 << 5,
    Arrow = 1 << 6,

    // A high-arc ballistic projectile is a lobber.
    BallisticHighArc = Lobber
}
