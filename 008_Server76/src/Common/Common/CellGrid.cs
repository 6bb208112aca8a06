using System.Numerics;

namespace Server76.Common.Common;

/// <summary>
/// A cell of the exterior grid: each cell is 4096 units on a side (see CellSpaceHelper).
/// </summary>
public readonly record struct CellGrid(int X, int Y)
{
    public static readonly CellGrid zero = new(0, 0);

    /// <summary>
    /// Distance in whole cells along the larger axis, so the eight neighbours of a cell are at 1.
    /// </summary>
    public static int Distance(CellGrid a, CellGrid b) => Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    /// <summary>The world position of the cell's centre (Z 0).</summary>
    public Vector3 ToCenterWorldSpace() => new((X << 12) + 2048, (Y << 12) + 2048, 0);

    public override string ToString() => $"{X},{Y}";
}


public static class Exponents
{
    /// <summary>
    /// Bits that hold every whole number from 0 to maxValue: the float's binary exponent plus one,
    /// read from the bits above its mantissaBits-wide mantissa. 63 gives 6, 64 gives 7, and
    /// anything below 2 gives 1.
    /// </summary>
    public static int GetBitSizeForMaxValue(this float maxValue, int mantissaBits = 23)
    {
        uint raw = BitConverter.SingleToUInt32Bits(maxValue);
        int exponent = (int)((raw >> mantissaBits) & 0xFF) - 127;
        return Math.Max(1, exponent + 1);
    }
}

/// <summary>
/// The type byte of a condition: the comparison in the top three bits (value >> 5) and flags in
/// the low bits (0x01 OR with the next condition, 0x02 flags, 0x04 compare against a global).
/// </summary>
public enum ConditionType
{
    EqualTo = 0x00,
    None = EqualTo,
    OREqualTo = 0x01,
    Or = OREqualTo,
    EqualToFlags = 0x02,
    NotEqualTo = 0x20,
    NotEqual = NotEqualTo,
    GreaterThan = 0x40,
    GreaterThanOrEqualTo = 0x60,
    GreaterThanOrEqual = GreaterThanOrEqualTo,
    ORGreaterThanOrEqualTo = 0x61,
    GreaterThanOrEqualOr = ORGreaterThanOrEqualTo,
    GreaterThanOrEqualToFlags = 0x62,
    GreaterThanOrEqualToZeroFour = 0x64,
    GreaterThanOrEqualGlobal = GreaterThanOrEqualToZeroFour,
    LessThan = 0x80,
    ORLessThan = 0x81,
    LessThanOr = ORLessThan,
    LessThanFlags = 0x82,
    LessThanZeroFour = 0x84,
    LessThanGlobal = LessThanZeroFour,
    LessThanOrEqualTo = 0xA0,
    LessThanOrEqual = LessThanOrEqualTo,
    ORLessThanOrEqualTo = 0xA1,
    LessThanOrEqualOr = ORLessThanOrEqualTo,
    LessThanOrEqualToFlags = 0xA2,
    LessThanOrEqualToZeroFour = 0xA4,
}

/// <summary>
/// The flags of a cell record's DATA field.
/// </summary>
[Flags]
public enum CellFlags
{
    None = 0,
    IsInterior = 0x0001,
    Interior = IsInterior,
    IsInteriorCell = IsInterior,
    ISINTERIORCELL = IsInterior,
    HasWater = 0x0002,
    CantWait = 0x0004,
    BehaveLikeExterior = 0x0080,
    SanctuaryEact = 0x0400,
    subdivided = 0x4000,
    IsInstanceable = 0x8000,
    IsCombineMerged = 0x10000,
    Unknown20 = 0x100000,
}
