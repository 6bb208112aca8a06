using System.Numerics;

namespace Server76.Common;

public static class TypeHelpers
{
    public const float DegToRad = MathF.PI / 180f;
    public const float DEGREES_TO_RAD = DegToRad;

    /// <summary>Uppercase hex, zero-padded to the width of the type and without a prefix.</summary>
    public static string ToHex(this byte value) => value.ToString("X2");
    public static string ToHex(this sbyte value) => value.ToString("X2");
    public static string ToHex(this short value) => value.ToString("X4");
    public static string ToHex(this ushort value) => value.ToString("X4");
    public static string ToHex(this int value) => value.ToString("X8");
    public static string ToHex(this uint value) => value.ToString("X8");
    public static string ToHex(this long value) => value.ToString("X16");
    public static string ToHex(this ulong value) => value.ToString("X16");

    /// <summary>Two hex digits a byte, separated by spaces unless spaced is false.</summary>
    public static string ToHex(this byte[] bytes, bool spaced = true)
    {
        if (bytes == null) return string.Empty;
        string hex = Convert.ToHexString(bytes);
        if (!spaced || hex.Length <= 2) return hex;
        return string.Join(" ", Enumerable.Range(0, bytes.Length).Select(i => hex.Substring(i * 2, 2)));
    }

    public static string ToHex(this ReadOnlySpan<byte> bytes, bool spaced = true) => bytes.ToArray().ToHex(spaced);

    /// <summary>Missing components are 0; null gives Vector3.Zero.</summary>
    public static Vector3 ToVector3(this float[] values)
    {
        if (values == null) return Vector3.Zero;
        return new Vector3(values.Length > 0 ? values[0] : 0, values.Length > 1 ? values[1] : 0, values.Length > 2 ? values[2] : 0);
    }

    public static float[] ToFloat(this Vector3 vector) => [vector.X, vector.Y, vector.Z];

    public static bool IsNan(this Vector3 vector) => float.IsNaN(vector.X) || float.IsNaN(vector.Y) || float.IsNaN(vector.Z);

    public static string ToDisplayString(this Vector3 vector) => $"({vector.X:0.##}, {vector.Y:0.##}, {vector.Z:0.##})";

    /// <summary>Creates type with the constructor that takes args, cast to T.</summary>
    public static T GetInstance<T>(Type type, params object[] args) => (T)Activator.CreateInstance(type, args);

    /// <summary>One element picked with MersenneRandom; default for an empty sequence.</summary>
    public static T Random<T>(this IEnumerable<T> source)
    {
        IList<T> items = source as IList<T> ?? source.ToList();
        return items.Count == 0 ? default : items[MersenneRandom.Random(0, items.Count)];
    }

    /// <summary>Sets or clears bit number bit (0 is the lowest).</summary>
    public static void SetBit(this ref UInt128 value, int bit, bool set = true)
    {
        UInt128 mask = UInt128.One << bit;
        value = set ? value | mask : value & ~mask;
    }

    /// <summary>
    /// True when the position is finite and its cell is one the motion component can carry (a
    /// 16-bit offset grid, cells -32768 to 32767 on each axis).
    /// </summary>
    public static bool IsCellSafe(this Vector3 position)
    {
        if (!float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z)) return false;
        const float limit = 32768f * 4096f;
        return position.X >= -limit && position.X < limit && position.Y >= -limit && position.Y < limit;
    }

    /// <summary>Moves the reader to the end of its stream.</summary>
    public static void Skip(this BinaryReader reader) => reader.BaseStream.Seek(0, SeekOrigin.End);
}
