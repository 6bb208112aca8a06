using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Server76.Common.Storage;

/// <summary>
/// Converts between CLR values and SQLite's native types (INTEGER, REAL,
/// TEXT, BLOB, NULL). Complex values are stored as JSON-serialized TEXT
/// columns.
///
/// <para>SQLite has no separate decimal type, so <see cref="decimal" />
/// round-trips through its decimal string form, which is exact.</para>
/// </summary>
public static class SqlValue
{
    /// <summary>
    /// Shared by both directions, so JSON text written by ToDbConverter reads back under the same
    /// rules. It copies the default options, includes public fields as well as properties, leaves
    /// out null members when writing, and matches member names case-insensitively when reading.
    /// </summary>
    static readonly JsonSerializerOptions ComplexColumnJson = new(JsonSerializerOptions.Default)
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Replace,
        WriteIndented = false,
        IncludeFields = true
    };
    
    /// <summary>The SQLite column type a property is stored as.</summary>
    public static string SqlTypeFor(Type type)
    {
        // Nullable<T> maps to the same column type as T; nullability shows up only as NULL values.
        type = Nullable.GetUnderlyingType(type) ?? type;

        if (type.IsEnum) return "INTEGER";
        // Checked before the type-code switch, where byte[] would fall under Object and get TEXT.
        if (type == typeof(byte[])) return "BLOB";
        // TimeSpan is stored as its tick count, so it needs INTEGER affinity rather than TEXT.
        if (type == typeof(TimeSpan)) return "INTEGER";
        return Type.GetTypeCode(type) switch
        {
            TypeCode.Boolean or TypeCode.Char or TypeCode.Byte or TypeCode.SByte or TypeCode.Int16 or TypeCode.UInt16 or TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Int64 or TypeCode.UInt64 => "INTEGER",
            TypeCode.Single or TypeCode.Double => "REAL",
            // Decimal deliberately doesn't get a REAL column: that would lose
            // exactly the precision it's there for. It is stored in its
            // decimal string form instead.
            TypeCode.DateTime or TypeCode.String or TypeCode.Decimal => "TEXT",
            // A complex value is stored as JSON text; see IsComplex.
            TypeCode.Object => "TEXT",
            _ => "TEXT"
        };
    }

    /// <summary>
    /// True for values stored as JSON text. The types excluded here also have TypeCode.Object, but
    /// each has its own converter.
    /// </summary>
    public static bool IsComplex(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type.IsEnum || type == typeof(byte[]) || type == typeof(string)) return false;
        if (type == typeof(Guid) || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(decimal)) return false;
        return Type.GetTypeCode(type) == TypeCode.Object;
    }
    
    // ---------------------------------------------------------------------
    // CLR -> SQLite
    // ---------------------------------------------------------------------

    /// <summary>
    /// Builds the property value -> SQLite value conversion for a type.
    /// Compiled once per column when the table is mapped, not per call.
    /// </summary>
    public static Func<object?, object?> ToDbConverter(Type type)
    {
        Type underlying = Nullable.GetUnderlyingType(type) ?? type;

        if (underlying.IsEnum)
        {
            // SQLite's INTEGER is a 64-bit signed type, so a ulong enum wider
            // than that (which would break Convert.ToInt64 outright once a
            // value is set past long.MaxValue) is stored narrowed like any
            // other out-of-range UInt64 below.
            if (Enum.GetUnderlyingType(underlying) == typeof(ulong))
                return v => v is null ? DBNull.Value : (long)Convert.ToUInt64(v, CultureInfo.InvariantCulture);
            // Every other enum is widened to long by its numeric value, never stored by name.
            return v => v is null ? DBNull.Value : Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        // byte[] and string pass through unchanged; null becomes DBNull so the parameter binds as
        // SQL NULL.
        if (underlying == typeof(byte[])) return v => v ?? DBNull.Value;
        if (underlying == typeof(string)) return v => v ?? DBNull.Value;

        // TEXT forms, each written in a fixed format that FromDb parses back.
        if (underlying == typeof(Guid))
            return v => v is null ? DBNull.Value : ((Guid)v).ToString("D", CultureInfo.InvariantCulture);
        if (underlying == typeof(DateTime))
            return v => v is null ? DBNull.Value : ((DateTime)v).ToString("O", CultureInfo.InvariantCulture);
        if (underlying == typeof(DateTimeOffset))
            return v => v is null ? DBNull.Value : ((DateTimeOffset)v).ToString("O", CultureInfo.InvariantCulture);

        // INTEGER (Ticks) rather than TEXT, so numeric ORDER BY and range
        // comparisons on a duration column behave as expected.
        if (underlying == typeof(TimeSpan))
            return v => v is null ? DBNull.Value : ((TimeSpan)v).Ticks;

        // Decimal as its exact invariant string form.
        if (underlying == typeof(decimal))
            return v => v is null ? DBNull.Value : ((decimal)v).ToString(CultureInfo.InvariantCulture);
        
        switch (Type.GetTypeCode(underlying))
        {
            // Stored as 1 or 0; FromDbConverter reads any non-zero value as true.
            case TypeCode.Boolean: return v => v is null ? DBNull.Value : (((bool)v) ? 1L : 0L);
            // In the default unchecked context this keeps the bits: ulong.MaxValue is stored as
            // -1, and FromDbConverter's cast turns -1 back into ulong.MaxValue.
            case TypeCode.UInt64: return v => v is null ? DBNull.Value : (long)(ulong)v;   // narrowed, see FromDb
            case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16: case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64:
            case TypeCode.Char:
                // Char is stored as its UTF-16 code unit, e.g. 'A' as 65.
                return v => v is null ? DBNull.Value : Convert.ToInt64(v, CultureInfo.InvariantCulture);
            case TypeCode.Single:
            case TypeCode.Double:
                return v => v is null ? DBNull.Value : Convert.ToDouble(v, CultureInfo.InvariantCulture);

            default:
                // Serialised as the declared column type, so members that only a derived runtime
                // type has are not written.
                return v => v is null ? DBNull.Value : JsonSerializer.Serialize(v, underlying, ComplexColumnJson);
        }
    }

    // ---------------------------------------------------------------------
    // SQLite -> CLR
    // ---------------------------------------------------------------------

    /// <summary>The SQLite value -> property value conversion for a type.</summary>
    public static Func<object?, object?> FromDbConverter(Type type)
    {
        Type underlying = Nullable.GetUnderlyingType(type) ?? type;
        // Reference types and Nullable<T> accept NULL; a plain value type gets its default
        // instead.
        bool nullable = !type.IsValueType || Nullable.GetUnderlyingType(type) != null;

        // Missing and DBNull both mean "NULL" to us. Only a value type
        // not declared nullable needs its default, produced once here,
        // not per call.
        object? fallback = nullable ? null
            : underlying.IsValueType ? Activator.CreateInstance(underlying) : null;

        if (underlying.IsEnum)
        {
            var enumType = underlying;
            return v => IsNull(v) ? fallback : Enum.ToObject(enumType, ToInt64(v!));
        }

        if (underlying == typeof(byte[]))
            return v => IsNull(v) ? null : v as byte[] ?? Convert.FromBase64String(Convert.ToString(v, CultureInfo.InvariantCulture)!);
        if (underlying == typeof(string)) // TEXT comes back as itself, no parsing
            return v => IsNull(v) ? null : v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        if (underlying == typeof(Guid))
            return v => IsNull(v) ? fallback : ToGuid(v!);
        if (underlying == typeof(DateTime))
            return v => IsNull(v) ? fallback : ToDateTime(v!);
        if (underlying == typeof(DateTimeOffset))
            return v => IsNull(v) ? fallback : ToDateTimeOffset(v!);

        if (underlying == typeof(TimeSpan))
            return v => IsNull(v) ? fallback : TimeSpan.FromTicks(ToInt64(v!));
        
        // Decimal's TEXT form is exact, unlike REAL
        if (underlying == typeof(decimal))
            return v => IsNull(v) ? fallback : decimal.Parse(Convert.ToString(v, CultureInfo.InvariantCulture)!, NumberStyles.Any, CultureInfo.InvariantCulture);
        
        switch (Type.GetTypeCode(underlying))
        {
            case TypeCode.Boolean:
                return v => IsNull(v) ? fallback : ToInt64(v!) != 0;
            case TypeCode.Byte:
                // Narrowing casts run unchecked, so a stored value outside the target range wraps:
                // 300 read into a byte gives 44.
                return v => IsNull(v) ? fallback : (byte)ToInt64(v!);
            case TypeCode.SByte:
                return v => IsNull(v) ? fallback : (sbyte)ToInt64(v!);
            case TypeCode.Int16:
                return v => IsNull(v) ? fallback : (short)ToInt64(v!);
            case TypeCode.UInt16:
                return v => IsNull(v) ? fallback : (ushort)ToInt64(v!);
            case TypeCode.Int32:
                return v => IsNull(v) ? fallback : (int)ToInt64(v!);
            case TypeCode.UInt32:
                return v => IsNull(v) ? fallback : (uint)ToInt64(v!);
            case TypeCode.Int64:
                return v => IsNull(v) ? fallback : ToInt64(v!);
            case TypeCode.UInt64:
                return v => IsNull(v) ? fallback : (ulong)ToInt64(v!);
            case TypeCode.Char:
                return v => IsNull(v) ? fallback : (char)ToInt64(v!);

            case TypeCode.Single:
                return v => IsNull(v) ? fallback : Convert.ToSingle(v, CultureInfo.InvariantCulture);
            case TypeCode.Double:
                return v => IsNull(v) ? fallback : Convert.ToDouble(v, CultureInfo.InvariantCulture);

            default:
                return v =>
                {
                    // NULL or empty text reads as null.
                    if (IsNull(v)) return null;
                    var json = v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
                    return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize(json, underlying, ComplexColumnJson);
                };
        }
    }

    static bool IsNull(object? value) => value is null || value is DBNull;

    static long ToInt64(object value)
    {
        if (value is long l) return l;
        if (value is int i) return i;
        // A REAL truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
        if (value is double d) return (long)d;
        if (value is bool b) return b ? 1 : 0;
        // Text that doesn't parse as a whole number yields 0 instead of throwing.
        if (value is string s) return long.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    static Guid ToGuid(object value)
    {
        if (value is Guid g) return g;
        // A 16-byte BLOB is read in Guid's byte-array layout, the one Guid.ToByteArray produces,
        // which differs from the order of the hex text.
        if (value is byte[] b && b.Length == 16) return new Guid(b);
        // Unparseable text gives Guid.Empty instead of an exception.
        return Guid.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var parsed) ? parsed : Guid.Empty;
    }

    static DateTime ToDateTime(object value)
    {
        if (value is DateTime dt) return dt;
        // A bare INTEGER is taken as a tick count in UTC.
        if (value is long ticks) return new DateTime(ticks, DateTimeKind.Utc);
        // Tried RoundtripKind first (keeps whatever kind the value was stored
        // as, so Utc round-trips as Utc), falling back to None.
        var text = Convert.ToString(value, CultureInfo.InvariantCulture)!;
        // If neither parse succeeds, the result is default(DateTime), not an exception.
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? parsed : default;
    }

    static DateTimeOffset ToDateTimeOffset(object value)
    {
        if (value is DateTimeOffset dto) return dto;
        // A Utc DateTime gets offset zero; Local or Unspecified takes the machine's local offset.
        if (value is DateTime dt) return new DateTimeOffset(dt);
        // Unparseable text gives default(DateTimeOffset).
        return DateTimeOffset.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed) ? parsed : default;
    }
}
