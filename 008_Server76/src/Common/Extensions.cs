using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Server76.Logic.Common;
using Server76.Logic.Common.Attributes;
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots.Utilities;

namespace Server76.Common
{
    /// <summary>
    /// Cells are 4096 world units on a side, so &lt;&lt; 12 multiplies by 4096 and &gt;&gt; 12
    /// floor-divides by it. Only X and Y are gridded; Z passes through.
    /// </summary>
    public static class CellSpaceHelper
    {
        public static Vector3 ToWorldSpace(CellGrid cell, Vector3 cellSpace)
        {
            // Example: cell (2, -1) with local (100, 50) gives world (8292, -4046).
            return new Vector3(
            ((cell.X) << 12) + cellSpace.X,  // World X
            ((cell.Y) << 12) + cellSpace.Y,  // World Y
            cellSpace.Z                      // DO NOT TOUCH THE Z
        );
        }

        public static (CellGrid cell, Vector3 cellSpace) ToCellSpace(this Vector3 worldSpacePosition)
        {            
            float worldX = worldSpacePosition.X;
            float worldY = worldSpacePosition.Y;

            // Simple floor calculation
            float flooredX = (int)worldX;
            float flooredY = (int)worldY;

            // Correct fractional part issue for negative numbers
            if (worldX - flooredX < 0) flooredX--;
            if (worldY - flooredY < 0) flooredY--;

            // Shift right to convert world units into cell indices
            int cellX = (int)flooredX >> 12;
            int cellY = (int)flooredY >> 12;

            // Compute local position inside the cell
            float localX = worldX - (cellX << 12);
            float localY = worldY - (cellY << 12);

            // Return safely as Tuple
            return (new CellGrid(cellX, cellY), new Vector3(localX, localY, worldSpacePosition.Z));
        }

        public static (CellGrid cell, Vector2 cellSpace) ToCellSpace(this Vector2 worldSpacePosition)
        {
            float worldX = worldSpacePosition.X;
            float worldY = worldSpacePosition.Y;

            // Simple floor calculation
            float flooredX = (int)worldX;
            float flooredY = (int)worldY;

            // Correct fractional part issue for negative numbers
            if (worldX - flooredX < 0) flooredX--;
            if (worldY - flooredY < 0) flooredY--;

            // Shift right to convert world units into cell indices
            int cellX = (int)flooredX >> 12;
            int cellY = (int)flooredY >> 12;

            // Compute local position inside the cell
            float localX = worldX - (cellX << 12);
            float localY = worldY - (cellY << 12);

            // Return safely as Tuple
            return (new CellGrid(cellX, cellY), new Vector2(localX, localY));
        }

        /// <summary>
        /// Converts a world space position (X, Y, Z) to a cell coordinate (CellX, CellY).
        /// Handles negative coordinates correctly, making it ideal for gridded worlds.
        /// </summary>
        /// <param name="worldSpacePosition">World space position (Vector3).</param>
        /// <returns>Cell coordinate (CellX, CellY).</returns>
        public static CellGrid ToCell(this Vector3 worldSpacePosition)
        {
            float worldX = worldSpacePosition.X;
            float worldY = worldSpacePosition.Y;

            // Check for NaN or Infinity in world space position
            if (float.IsNaN(worldX) || float.IsNaN(worldY) || float.IsInfinity(worldX) || float.IsInfinity(worldY))
            {
                return CellGrid.zero;
            }

            // Simple floor calculation
            float flooredX = (int)worldX;
            float flooredY = (int)worldY;

            // Correct fractional part issue for negative numbers
            if (worldX - flooredX < 0) flooredX--;
            if (worldY - flooredY < 0) flooredY--;

            // Shift right to convert world units into cell indices
            int cellX = (int)flooredX >> 12;
            int cellY = (int)flooredY >> 12;

            return new CellGrid(cellX, cellY);
        }
    }

    public static class ByteExtension
    {
        /// <summary>
        /// Bytes are read little-endian, and null or empty input gives 0. For example, {0x01, 0x02}
        /// gives 513.
        /// </summary>
        public static uint ToUInt32(this byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return 0;

            uint value = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                value |= (uint)bytes[i] << (i * 8); // Little Endian: Least significant byte first
            }

            return value;
        }

        public static uint ToUInt32(this Span<byte> bytes)
        {
            if (bytes == Span<byte>.Empty || bytes.Length == 0)
                return 0;

            uint value = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                value |= (uint)bytes[i] << (i * 8); // Little Endian: Least significant byte first
            }

            return value;
        }

        /// <summary>
        /// Bytes are read big-endian, unlike ToUInt32, so {0x01, 0x02} gives 258. Empty input gives
        /// 0, and more than 8 bytes throws.
        /// </summary>
        public static ulong ToUInt64(this byte[] byteArray)
        {
            if (byteArray.Length == 0)
            {
                return 0;
            }

            if (byteArray.Length < 1 || byteArray.Length > 8)
            {
                throw new ArgumentException("Byte array length must be between 1 and 8.");
            }

            ulong result = 0;

            for (int i = 0; i < byteArray.Length; i++)
            {
                result |= (ulong)byteArray[i] << (8 * (byteArray.Length - 1 - i));
            }

            return result;
        }

        /// <summary>
        /// Short input is not sign-extended: {0xFF} gives 255. Four 0xFF bytes give -1 because the
        /// last byte lands in the sign bit.
        /// </summary>
        public static int ToInt32(this byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return 0;

            int value = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                value |= bytes[i] << (i * 8); // Little Endian: Least significant byte first
            }

            return value;
        }
    }

    public static class Extensions
    {
        public static string ToBase64URL(this byte[] byteArray)
        {
            // Base64Url uses '-' and '_' in place of '+' and '/' and writes no '=' padding.
            return Base64Url.EncodeToString(byteArray);
        }

        /// <summary>
        /// Blank input maps to GMST and unknown text maps to UNKN. Enum.TryParse is case-sensitive
        /// here and also accepts numeric strings, even for values no member has.
        /// </summary>
        public static WorldSpaceSignature ToESMSignature(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return WorldSpaceSignature.GMST;

            return Enum.TryParse(value, out WorldSpaceSignature signature) ? signature : WorldSpaceSignature.UNKN;
        }

        /// <summary>
        /// This is a strict order. Equal vectors give false both ways, and so does a NaN in the
        /// component that decides.
        /// </summary>
        public static bool Less(this Vector3 a, Vector3 b)
        {
            // Compare component by component: X first, then Y, then Z
            if (a.X != b.X)
                return a.X < b.X;

            if (a.Y != b.Y)
                return a.Y < b.Y;

            return a.Z < b.Z;
        }

        private static readonly float Pi2 = (float)Math.PI * 2;

        /// <summary>
        /// Only Z changes: radians is subtracted and the result is wrapped. Z 0.5 rotated by 1
        /// gives -0.5, which wraps to about 5.783.
        /// </summary>
        public static Vector3 Rotate(this Vector3 rotationVector, float radians)
        {
            var res = rotationVector.Z - (radians / 1);

            // Ensure res is within the range [0, 2π)
            res %= Pi2;
            // % keeps the dividend's sign, so a negative remainder needs one more 2π.
            if (res < 0)
                res += Pi2;

            return new Vector3(rotationVector.X, rotationVector.Y, res);
        }

        public static Vector2 ToVector2(this Vector3 vector3)
        {
            return new Vector2(vector3.X, vector3.Y);
        }

        /// <summary>
        /// Comparing squared distances avoids a square root. The boundary counts as in range, and a
        /// negative range acts like its absolute value.
        /// </summary>
        public static bool InRange(this Vector3 vector, Vector3 position, float range)
        {
            return Vector3.DistanceSquared(vector, position) <= range * range;
        }

        public static Vector3 ToVector3(this Vector2 vector2)
        {
            return new Vector3(vector2.X, vector2.Y, 0);
        }

        /// <summary>
        /// Returns radians as (0, pitch, heading). Atan2(X, Y) measures heading from +Y toward +X,
        /// so a target along +Y gives 0 and one along +X gives π/2.
        /// </summary>
        public static Vector3 LookAt(this Vector3 position, Vector3 targetPosition)
        {
            Vector3 direction = Vector3.Normalize(targetPosition - position);

            float TurnZ = MathF.Atan2(direction.X, direction.Y);
            float TurnX = MathF.Asin(direction.Z);

            // If position equals target, Normalize of the zero vector gives NaN, and both angles
            // fall back to 0.
            if (float.IsNaN(TurnZ))
            {
                TurnZ = 0.0f;
            }

            if (float.IsNaN(TurnX))
            {
                TurnX = 0.0f;
            }

            return new Vector3(0, TurnX, TurnZ);
        }

        /// <summary>
        /// Snaps to the target when it is within one step. Example: moving from (0,0,0) toward
        /// (10,0,0) at speed 3 gives (3,0,0).
        /// </summary>
        public static Vector3 MoveTowards(this Vector3 position, Vector3 targetPosition, float speed)
        {
            Vector3 direction = targetPosition - position;
            float distanceToTravel = direction.Length();

            if (distanceToTravel <= speed || distanceToTravel == 0)
            {
                return targetPosition;
            }

            Vector3 velocity = Vector3.Normalize(direction) * speed;

            return position + velocity;
        }

        public static byte[] HexStringToBytes(this string hex)
        {
            // GetHexVal only handles uppercase, so this step must come first.
            hex = hex.ToUpper();
            hex = hex.Replace(" ", ""); // adjust for formatted strings
            // A trailing 0 is added, which makes the last digit a high nibble: "ABC" decodes as
            // {0xAB, 0xC0}.
            if (hex.Length % 2 == 1)
            {
                Logging.Write(LogLevel.Error, "HexString [{0}] is not multiple of 2.. appending one 0...", hex);
                hex += "0";
            }

            byte[] bytes = new byte[hex.Length >> 1];
            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                bytes[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }
            return bytes;
        }

        public static string ToBinaryString(this uint value)
        {
            return Convert.ToString(value, 2); // Convert the number to its binary string representation
        }

        /// <summary>
        /// Little-endian base-128: each byte gives 7 bits, and a set top bit means another byte
        /// follows. Example: 0xAC 0x02 gives 44 + (2 &lt;&lt; 7) = 300. At most 5 bytes are read,
        /// the fifth giving only its low 4 bits. A failed read returns the bits gathered so far.
        /// </summary>
        public static uint ReadDynamicUIntTerminated(this LightweightCompression lzw)
        {
            int shift = 0;
            uint value = 0;
            byte nextByte;

            do
            {
                if (!lzw.ReadByte(out nextByte))
                    break;

                // Remove the MSB (terminator bit), and extract the 7-bit value
                value |= (uint)((nextByte & 0x7F) << (7 * shift++));

            } while (((nextByte) & 0x80) != 0 && shift <= 4); // Continue while MSB is set (meaning there are more bytes)

            return value;
        }

        /// <summary>
        /// Same encoding, capped at 3 bytes, with the third giving only its low 2 bits. Example:
        /// 0xFF 0xFF 0x03 gives 127 + 16256 + 49152 = 65535.
        /// </summary>
        public static ushort ReadDynamicUShortTerminated(this LightweightCompression lzw)
        {
            int shift = 0;
            ushort value = 0;
            byte nextByte;

            do
            {
                if (!lzw.ReadByte(out nextByte))
                    break;

                // Remove the MSB (terminator bit), and extract the 7-bit value
                value |= (ushort)((nextByte & 0x7F) << (7 * shift++));

            } while (((nextByte) & 0x80) != 0 && shift <= 2); // Continue while MSB is set (meaning there are more bytes)

            return value;
        }

        /// <summary>
        /// Expects uppercase hex. Codes below 58 ('0'-'9') lose 48 and others lose 55, so 'A' (65)
        /// gives 10.
        /// </summary>
        private static int GetHexVal(char hex)
        {
            int val = hex;
            return val - (val < 58 ? 48 : 55);
        }

        private static bool IsBitSet(byte b, int pos)
        {
            return (b & (1 << pos)) != 0;
        }

        private static bool IsBitSet(byte? b, int pos)
        {
            return b.HasValue && (b & (1 << pos)) != 0;
        }

        /// <summary>
        /// A value with no defined member, such as an undefined number, has no field, so the result
        /// is the literal string "null".
        /// </summary>
        public static string GetDescription<T>(this T enumType) where T : Enum
        {
            // Get the type of the enum
            Type type = enumType.GetType();

            // Get the FieldInfo for the specified enum value
            FieldInfo? field = type.GetField(enumType.ToString());

            // Get the EnumDescription applied to the enum value
            if (field != null)
            {
                var attribute = (Attribute.GetCustomAttribute(field, typeof(EnumDescription)) as EnumDescription);

                // Return the description if the attribute is found, otherwise return the enum value as a string
                return (attribute != null) ? attribute.Description : enumType.ToString();
            }
            else
                return "null";
        }

        public static string GetEditorID<T>(this T enumType) where T : Enum
        {
            // Get the type of the enum
            Type type = enumType.GetType();

            // Get the FieldInfo for the specified enum value
            FieldInfo? field = type.GetField(enumType.ToString());

            // Get the EnumDescription applied to the enum value
            if (field != null)
            {
                var attribute = (Attribute.GetCustomAttribute(field, typeof(EnumDescription)) as EnumDescription);

                // Return the editor ID if the attribute is found, otherwise return the enum value as a string
                return (attribute != null) ? attribute.Name : enumType.ToString();
            }
            else
                return "null";
        }

        /// <summary>
        /// uint.MaxValue covers both a missing attribute and an undefined value, so a real form ID
        /// of that value cannot be told apart.
        /// </summary>
        public static uint GetFormID<T>(this T enumType) where T : Enum
        {
            // Get the type of the enum
            Type type = enumType.GetType();

            // Get the FieldInfo for the specified enum value
            FieldInfo? field = type.GetField(enumType.ToString());

            // Get the EnumDescription applied to the enum value
            if (field != null)
            {
                var attribute = (Attribute.GetCustomAttribute(field, typeof(EnumDescription)) as EnumDescription);

                // Return the form ID if the attribute is found, otherwise return uint.MaxValue
                return (attribute != null) ? ResolveFormID(attribute) : uint.MaxValue;
            }
            else
                return uint.MaxValue;
        }

        private static Func<string, uint> formIdByEditorId;

        /// <summary>
        /// Set by the server once its plugins are loaded: the FormID of the record with the given
        /// EditorId, or 0. A member whose attribute carries FormID 0 is looked up through it.
        /// </summary>
        public static Func<string, uint> FormIdByEditorId
        {
            get => formIdByEditorId;
            set
            {
                formIdByEditorId = value;
                _formIdToEnumCache.Clear();
            }
        }

        private static uint ResolveFormID(EnumDescription attribute)
            => attribute.ID != 0 || formIdByEditorId == null || string.IsNullOrEmpty(attribute.Name) ? attribute.ID : formIdByEditorId(attribute.Name);

        private static readonly ConcurrentDictionary<Type, Dictionary<uint, object>> _formIdToEnumCache = new();
        /// <summary>
        /// One map is built per enum type on first use. Fields without the attribute are left out,
        /// and for a shared ID TryAdd keeps the field reflection lists first. Unknown IDs give
        /// false and default(T).
        /// </summary>
        public static bool TryFromFormID<T>(this uint formId, out T value) where T : struct, Enum
        {
            var mapping = _formIdToEnumCache.GetOrAdd(typeof(T), type =>
            {
                var dict = new Dictionary<uint, object>();
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    if (Attribute.GetCustomAttribute(field, typeof(EnumDescription)) is EnumDescription attr)
                    {
                        dict.TryAdd(ResolveFormID(attr), field.GetValue(null)!);
                    }
                }
                return dict;
            });

            if (mapping.TryGetValue(formId, out var result))
            {
                value = (T)result;
                return true;
            }

            value = default;
            return false;
        }

        public static string GetDescriptionName<T>(this T enumType) where T : Enum
        {
            // Get the type of the enum
            Type type = enumType.GetType();

            // Get the FieldInfo for the specified enum value
            FieldInfo? field = type.GetField(enumType.ToString());

            // Get the EnumDescription applied to the enum value
            if (field != null)
            {
                var attribute = (Attribute.GetCustomAttribute(field, typeof(EnumDescription)) as EnumDescription);

                // Return the name if the attribute is found, otherwise return the enum value as a string
                return (attribute != null) ? attribute.Name : enumType.ToString();
            }
            else
                return "null";
        }

        /// <summary>
        /// Case-sensitive substring match: on Description for fields with the attribute, and on the
        /// field name otherwise. The first match wins, so "Iron" matches "Iron Sword". No match
        /// logs an error and returns default(T).
        /// </summary>
        public static T FromDescriptionString<T>(string description) where T : Enum
        {
            // Get all the fields of the enum type
            FieldInfo[] fieldInfos = typeof(T).GetFields();

            foreach (var fieldInfo in fieldInfos)
            {
                // Get the description attribute
                if (System.Attribute.GetCustomAttribute(fieldInfo, typeof(EnumDescription)) is EnumDescription enumDescription)
                {
                    // Check if description contains specified string
                    if (enumDescription.Description.Contains(description))
                    {
                        return (T?)fieldInfo.GetValue(null);
                    }
                }
                // Checked With Name then
                else if (fieldInfo.Name.Contains(description))
                {
                    return (T?)fieldInfo.GetValue(null);
                }
            }
            Logging.Write(LogLevel.Error, "Description {0} not found in type {1}", description, typeof(T).Name);
            return default;
        }

        /// <summary>
        /// Returns null when the member has no attribute. For an undefined value, GetField returns
        /// null and GetCustomAttribute throws ArgumentNullException.
        /// </summary>
        public static EnumDescription GetEnumDescription<T>(this T enumType) where T : Enum
        {
            // Get the type of the enum
            Type type = enumType.GetType();

            // Get the FieldInfo for the specified enum value
            FieldInfo? field = type.GetField(enumType.ToString());

            // Get the EnumDescription applied to the enum value
            return (System.Attribute.GetCustomAttribute(field, typeof(EnumDescription)) as EnumDescription);
        }

        /// <summary>
        /// Only the receiver's type is used, not its value. Index defaults to 0, so index 0 matches
        /// the first field that never set one.
        /// </summary>
        public static T GetByIndex<T>(this T enumType, int index) where T : Enum
        {
            // Get all the fields of the specified enum type
            FieldInfo[] fields = enumType.GetType().GetFields();

            // Loop through each field
            foreach (FieldInfo field in fields)
            {
                // Check if the field has an index attribute
                if (System.Attribute.GetCustomAttribute(field, typeof(EnumDescription)) is EnumDescription attribute && attribute.Index == index)
                {
                    // If the index is found, return the enum value corresponding to that index
                    return (T?)field.GetValue(null);
                }
            }

            // If index is not found, return the default value
            return default;
        }

        /// <summary>
        /// Reads a specified number of bytes from the stream, converting them into an 32-bit unsigned integer.
        /// </summary>
        /// <param name="reader">The BinaryReader instance used to read from the stream.</param>
        /// <param name="length">The number of bytes to read, which should be between 1 and 4.</param>
        /// <returns>A 32-bit unsigned integer formed by the bytes read from the stream.</returns>
        /// <exception cref="ArgumentException">Thrown if the length parameter is not between 1 and 4.</exception>
        /// <example>
        /// This example demonstrates reading three bytes from a stream and converting them into a 32-bit unsigned integer:
        /// <code>
        /// uint result = reader.ReadUInt(3);
        /// </code>
        /// </example>
        public static uint ReadUInt(this BinaryReader reader, int length)
        {
            // Big-endian, so 0x01 0x02 0x03 gives 66051. The length check runs on the bytes
            // actually read, after reading. A bad length has already consumed its bytes, and a
            // short read at the end of the stream yields a smaller value.
            byte[] byteArray = reader.ReadBytes(length);

            if (byteArray.Length < 1 || byteArray.Length > 4)
            {
                throw new ArgumentException("Byte array length must be between 1 and 4.");
            }

            UInt32 result = 0;

            for (int i = 0; i < byteArray.Length; i++)
            {
                result |= (UInt32)byteArray[i] << (8 * (byteArray.Length - 1 - i));
            }

            return result;
        }

        /// <summary>
        /// Reads a specified number of bytes from the stream, converting them into an 64-bit unsigned integer.
        /// </summary>
        /// <param name="reader">The BinaryReader instance used to read from the stream.</param>
        /// <param name="length">The number of bytes to read, which should be between 1 and 8.</param>
        /// <returns>A 64-bit unsigned integer formed by the bytes read from the stream.</returns>
        /// <exception cref="ArgumentException">Thrown if the length parameter is not between 1 and 8.</exception>
        /// <example>
        /// This example demonstrates reading five bytes from a stream and converting them into an 8-bytes unsigned integer:
        /// <code>
        /// UInt64 result = reader.ReadULong(5);
        /// </code>
        /// </example>
        public static ulong ReadULong(this BinaryReader reader, int length)
        {
            // Same rules as ReadUInt, up to 8 bytes. Example: 0x01 followed by four 0x00 gives
            // 4,294,967,296.
            byte[] byteArray = reader.ReadBytes(length);

            if (byteArray.Length < 1 || byteArray.Length > 8)
            {
                throw new ArgumentException("Byte array length must be between 1 and 8.");
            }

            UInt64 result = 0;

            for (int i = 0; i < byteArray.Length; i++)
            {
                result |= (UInt64)byteArray[i] << (8 * (byteArray.Length - 1 - i));
            }

            return result;
        }

        /// <summary>
        /// Reads bytes from the current position of the stream until a null-terminator (byte value 0) is encountered.
        /// The method collects bytes into a byte array, excluding the null-terminator itself.
        /// </summary>
        /// <param name="reader">The BinaryReader instance from which to read bytes. This is an extension method of BinaryReader.</param>
        /// <returns>An array of bytes read from the stream up to but not including the null-terminator.</returns>
        /// <remarks>
        /// This method is useful for reading strings or byte sequences that are null-terminated. 
        /// It continues to read bytes from the stream until it encounters a byte with value 0, 
        /// which is considered the terminator for the sequence. This method does not return the null-terminator byte itself.
        /// </remarks>
        public static byte[] ReadNullTerminatedBytes(this BinaryReader reader)
        {
            using (var memoryStream = new MemoryStream())
            {
                byte currentByte;
                // ReadByte throws EndOfStreamException if the stream ends before a zero byte.
                while ((currentByte = reader.ReadByte()) != 0)
                {
                    memoryStream.WriteByte(currentByte);
                }
                return memoryStream.ToArray();
            }
        }

        public static bool EndOfStream(this BinaryReader reader)
        {
            return reader.BaseStream.Position >= reader.BaseStream.Length;
        }

        /// <summary>
        /// Reads a null-terminated ASCII string from a BinaryReader.
        /// Reading stops at the null terminator, at the end of the stream, or once the maximum length is reached.
        /// </summary>
        /// <param name="reader">The BinaryReader instance used to read the data.</param>
        /// <param name="maxLength">The maximum length of the string to read. If zero or negative, reads until the null terminator.</param>
        /// <returns>The ASCII string read from the stream.</returns>
        public static string ReadNullTerminatedString(this BinaryReader reader, int maxLength = 0)
        {
            StringBuilder stringBuilder = new StringBuilder();
            bool limitLength = maxLength > 0;

            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                byte currentByte = reader.ReadByte();
                if (currentByte == 0x00)
                    break;

                // Bytes are cast to char, not decoded, so 0x80-0xFF become U+0080-U+00FF.
                stringBuilder.Append((char)currentByte);

                if (limitLength)
                {
                    maxLength--;
                    // Hitting maxLength leaves the terminator unread. With a limit of 4, ABCD
                    // followed by a zero byte returns "ABCD", and the next read starts at the
                    // zero.
                    if (maxLength <= 0)
                        break;
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Equal strings share one instance. Entries are never removed, so the pool grows with each
        /// distinct string read.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> ShortStringPool = new ConcurrentDictionary<string, string>();

        public static string ReadPooledString(this BinaryReader reader, int maxLength = 0)
        {
            var str = ReadNullTerminatedString(reader, maxLength);
            return str != null ? ShortStringPool.GetOrAdd(str, str) : null;
        }

        /// <summary>
        /// Reads a string from the stream which is prefixed with a byte count specifying its length.
        /// </summary>
        /// <param name="reader">The BinaryReader instance used to read from the stream.</param>
        /// <param name="length">The number of bytes that the length count occupies in the stream. Defaults to 2 bytes.</param>
        /// <returns>The string read from the stream.</returns>
        /// <example>
        /// <code>
        /// string value = reader.ReadLengthString(4);
        /// </code>
        /// </example>
        public static string ReadLengthString(this BinaryReader reader, int length = 2)
        {
            // The prefix is read little-endian through ToUInt32, unlike ReadUInt. With the default
            // length of 2, bytes 0x05 0x00 mean 5 UTF-8 bytes follow. A count of 2^31 or more
            // turns negative in the cast, and ReadBytes throws.
            UInt32 count = reader.ReadBytes(length).ToUInt32();
            return Encoding.UTF8.GetString(reader.ReadBytes((int)count));
        }
    }
}
