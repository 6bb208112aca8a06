namespace Server76.Logic.Common.BitStream;

/// <summary>
/// One bit as BitStream reads and writes it: only the lowest bit of the value it is made from is
/// kept.
/// </summary>
public readonly struct Bit : IEquatable<Bit>
{
    private readonly byte value;

    private Bit(int value)
    {
        this.value = (byte)(value & 1);
    }

    public static implicit operator Bit(int value) => new(value);
    public static implicit operator Bit(byte value) => new(value);
    public static implicit operator Bit(bool value) => new(value ? 1 : 0);
    public static implicit operator int(Bit bit) => bit.value;
    public static implicit operator bool(Bit bit) => bit.value != 0;
    public static explicit operator byte(Bit bit) => bit.value;
    public static explicit operator sbyte(Bit bit) => (sbyte)bit.value;
    public static explicit operator short(Bit bit) => bit.value;
    public static explicit operator ushort(Bit bit) => bit.value;
    public static explicit operator uint(Bit bit) => bit.value;
    public static explicit operator long(Bit bit) => bit.value;
    public static explicit operator ulong(Bit bit) => bit.value;

    public bool Equals(Bit other) => value == other.value;
    public override bool Equals(object obj) => obj is Bit other && Equals(other);
    public override int GetHashCode() => value;
    public override string ToString() => value.ToString();
}
