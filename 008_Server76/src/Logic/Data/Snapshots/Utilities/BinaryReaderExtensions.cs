using Server76.Common;
using Server76.Logic.Common.BitStream;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;

namespace Server76.Logic.Data.Snapshots.Utilities;

public static class BinaryReaderExtensions
{
    public const uint MaxDynamicUInt = (1 << 28) - 1;

    public static T FromBinaryReader<T>(this BinaryReader reader)
    {
        // Read in a byte array
        GCHandle handle = GCHandle.Alloc(
            reader.ReadBytes(Marshal.SizeOf(typeof(T))),
            GCHandleType.Pinned);
        T theStructure = default(T);

        try
        {
            // Pin the managed memory while, copy it out the data, then unpin it
            theStructure = (T)Marshal.PtrToStructure(
                handle.AddrOfPinnedObject(), typeof(T));
        }
        finally
        {
            handle.Free();
        }

        return theStructure;
    }

    /// <summary>
    /// Badly named, assumes the string is terminated/buffered
    /// </summary>
    /// <param name="reader"></param>
    /// <returns></returns>
    public static string ReadBitMsgString(this BitStream reader)
    {
        byte[] buffer = new byte[512];
        int readCount = 0;

        byte data;

        while ((data = reader.ReadByte()) > 0 && readCount < buffer.Length && !reader.HasOverFlowed)
        {
            buffer[readCount++] = data;
        }

        return Encoding.Default.GetString(buffer).TrimEnd('\0').Trim();
    }

    public static string ReadBitMsgStringAligned(this BitStream reader)
    {
        byte[] buffer = new byte[512];
        reader.ByteAlign();
        int readCount = 0;

        byte data;

        while ((data = reader.ReadByte()) > 0 && readCount < buffer.Length && !reader.HasOverFlowed)
        {
            buffer[readCount++] = data;
        }

        return Encoding.Default.GetString(buffer).TrimEnd('\0').Trim();
    }

    public static string ReadBitMsgWString(this BitStream reader)
    {
        byte[] buffer = new byte[512];
        int readCount = 0;

        byte data;

        while (readCount < buffer.Length - 1 && !reader.HasOverFlowed)
        {
            data = reader.ReadByte();
            byte high = reader.ReadByte();

            if (data == 0 && high == 0)
            {
                break;
            }

            buffer[readCount++] = data;
            buffer[readCount++] = high;
        }

        return Encoding.Unicode.GetString(buffer).TrimEnd('\0').Trim();
    }

    public static string ReadBitMsgString(this BitStream reader, uint maxLength)
    {
        byte[] buffer = new byte[maxLength];
        int readCount = 0;

        byte data;

        while ((data = reader.ReadByte()) > 0 && readCount < maxLength && !reader.HasOverFlowed)
        {
            if (data == 0x25) // '%'
            {
                // Replace '%' with '.' to prevent any potential format string exploits
                data = 0x2E; // '.'
            }

            buffer[readCount++] = data;
        }

        return Encoding.Default.GetString(buffer).TrimEnd('\0').Trim();
    }


    /*
     * LEGO uses a "string" encode system that pads bytes onto the end of strings
     * which means the message has to be sent in 90 bytes exactly. 
     *    EX: "HELLO{\0x1}{\0x1}{\0x1}{\0x1}{\0x1}{\0x1}....
     *    You have to read 90 bytes in order to consume the entire and proper bitstream.
     * */
    public static string ReadBitMsgFixedString(this BitStream reader, uint maxLength)
    {
        byte[] buffer = new byte[maxLength];
        int readCount = 0;

        // Read until ending point, always
        while (readCount < maxLength && !reader.HasOverFlowed)
        {
            byte data = reader.ReadByte();

            if (data == 0x25)
            {
                data = 0x2E;
            }

            buffer[readCount++] = data;
        }

        return Encoding.Default.GetString(buffer).TrimEnd('\0').Trim();
    }

    public static string ReadBitMsgStringNullTerminated(this BitStream reader)
    {
        byte[] buffer = new byte[256];
        int readCount = 0;

        byte data;

        while ((data = reader.ReadByte()) > 0 && readCount < buffer.Length && !reader.HasOverFlowed)
        {
            if (data == 0x00)
            {
                break;
            }

            buffer[readCount++] = data;
        }

        return Encoding.Default.GetString(buffer).TrimEnd('\0').Trim();
    }

    public static string ReadBitMsgForcedLengthString(this BitStream reader, uint maxBitLength)
    {
        return Encoding.Default.GetString(reader.ReadBytes(maxBitLength)).Trim();
    }

    public static uint ReadDynamicUInt(this BitStream reader)
    {
        if (reader.HasOverFlowed || reader.RemainingBytes == 0)
        {
            return 0;
        }

        Span<byte> bytes = stackalloc byte[4];
        var count = 0;

        while (!reader.HasOverFlowed && reader.RemainingBytes > 0)
        {
            byte b = reader.ReadByte();

            if (b == 0)
            {
                break;
            }

            bytes[count++] = b;

            if (count == 4)
                break;
        }
        return bytes.Slice(0, count).ToUInt32();
    }

    public static int WriteDynamicUInt(this BitStream writer, uint value)
    {
        if (value == 0)
        {
            writer.WriteByte(0);
            return 1;
        }

        var numBytes = 0;
        while (value != 0 && numBytes < 4)
        {
            writer.WriteByte((byte)value);
            value >>= 8;
            numBytes++;
        }
        if (numBytes < 4)
        {
            writer.WriteByte(0);
            numBytes++;
        }

        return numBytes;
    }
    /// <summary>
    /// Stupid name for function.
    /// Reads a dynamic uint encoded w/ the Most significant bit as the terminator
    /// Actually not any different than writer 1 byte and aligning at all.
    /// </summary>
    /// <param name="reader"></param>
    /// <returns></returns>
    public static uint ReadDynamicUIntTerminated(this BitStream reader)
    {
        if (reader.HasOverFlowed || reader.RemainingBytes == 0)
        {
            return 0;
        }

        uint result = 0;

        for (var numBits = 0; !reader.HasOverFlowed && numBits < 32; numBits += 7)
        {
            var b = reader.ReadByte();
            result |= (uint)(b & 0x7F) << numBits;
            
            // The high bit is set on every byte except the last one
            if ((b & 0b1000_0000) == 0)
            {
                break;
            }
        }
        

        return result;

    }
    public static uint ReadDynamicUIntReverseTerminated(this BitStream reader)
    {
        if (reader.HasOverFlowed || reader.RemainingBytes == 0)
        {
            return 0;
        }

        uint result = 0;
        var offset = 0;

        for (var i = 0; (i < 4) && !reader.HasOverFlowed; i++)
        {
            var b = reader.ReadByte();
            result |= (uint)(b & 0x7F) << offset;

            // The high bit is set on every byte except the last one
            if ((b & 0b1000_0000) == 0)
            {
                break;
            }
            offset += 7;

        }


        return result;

    }

    public static void WriteDynamicUIntReverseTerminated(this BitStream writer, uint value)
    {
        var tempVal = value > MaxDynamicUInt ? MaxDynamicUInt : value;

        for (byte i = 0; i < 4; i++)
        {
            byte bits = (byte)(tempVal & 0x7F);
            tempVal >>= 7;
            bits |= (byte)(tempVal > 0 ? 0x80 : 0x00);

            writer.WriteByte(bits);

            if (tempVal == 0)
            {
                break;
            }
        }
    }
}
