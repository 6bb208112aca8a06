/*
 * Reads and writes values at bit granularity over a byte array, using a cursor made of a byte
 * offset and a bit index inside that byte. The MSB flag chooses whether read order within a byte
 * runs from the top bit down or from the bottom bit up. The typed readers and writers are built on
 * ReadBit and WriteBit, which move the cursor through AdvanceBit; for a stream made by the
 * parameterless constructor, that call also grows the buffer in 256-byte steps, while a
 * caller-supplied array never grows and writing past its end throws IOException. WriteInt16
 * through WriteInt64, WriteFloat and their unsigned peers emit whole bytes lowest first, and the
 * fixed-width readers rebuild values bit by bit in the order MSB selects. Reads that run past the
 * end generally set HasOverFlowed and return zero or an empty result instead of throwing, so a
 * reader and writer of the same field must agree on widths, alignment and bit order.
 */
using Server76.Common;
using System.Buffers;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Server76.Logic.Common.BitStream;

public class BitStream
{
    /// <summary>
    /// Index of the byte that holds the cursor. It stays between 0 and buffer.Length; the value
    /// buffer.Length means the cursor sits just past the data, where ReadBit reports overflow and
    /// WriteBit throws.
    /// </summary>
    private uint offset;

    /// <summary>
    /// Bit index inside the current byte, 0 to 7, counted in read order rather than as a shift
    /// amount. ReadBit and WriteBit XOR it with 7 when MSB is set, so under MSB index 0 addresses
    /// the 0x80 bit and under LSB the 0x01 bit.
    /// </summary>
    private byte bit;

    /// <summary>
    /// if true, bit read order is MSB to LSB; otherwise,
    /// bit read order is LSB to MSB
    /// </summary>
    private readonly bool MSB;
    /// <summary>
    /// Starting size of a growable buffer and the step EnsureCapacity adds each time it grows, so a
    /// growable buffer's length is always a multiple of 256.
    /// </summary>
    private const int BufferSize = 256;
    /// <summary>
    /// Backing store. The byte[] constructors keep the caller's array reference, so writes land
    /// directly in the caller's data; only the growable stream replaces it, through Array.Resize.
    /// </summary>
    private byte[] buffer;
    /// <summary>
    /// Set only by the parameterless constructor and read only by EnsureCapacity; it decides
    /// whether moving past the last byte grows the buffer or leaves the cursor at the end.
    /// </summary>
    private readonly bool createdEmpty;

    /// <summary>
    /// Whole bytes from the current byte to the end of the array. The partly consumed current byte
    /// counts as remaining, and the bit index is ignored. For a growable stream it measures unused
    /// capacity as well, so 3 bytes written into the initial 256 give 253.
    /// </summary>
    public uint RemainingBytes => (uint)buffer.Length - offset;
    /// <summary>
    /// Used by ReadChar, ReadString, the C-string, null-terminated and fixed-string readers,
    /// WriteChar, WriteFixedString and both WriteString forms; WriteCString and WriteBitMsgString
    /// always use ASCII whatever this is set to.
    /// </summary>
    public Encoding Encoding { get; private set; }

    /// <summary>
    /// The number of bytes within the stream.
    /// </summary>
    public uint Length => (uint)buffer.Length;

    /// <summary>
    /// The number of bits within the stream.
    /// </summary>
    public uint BitLength => Length * 8;

    /// <summary>
    /// The bit offset within the current byte.
    /// </summary>
    public uint BitPosition => bit;

    /// <summary>
    /// True while a byte exists under the cursor. WriteBit refuses to write when it is false, and
    /// the two-argument indexer returns it after seeking.
    /// </summary>
    private bool ValidPosition => offset < Length;

    /// <summary>
    /// Cursor as an absolute bit count, offset × 8 plus the bit index, so offset 2 and bit 3 give
    /// 19. Most readers compare Position plus their width against BitLength before touching data.
    /// </summary>
    public uint Position
    {
        get => offset * 8 + BitPosition;
        private set
        {
            // Values past the end clamp to BitLength, which puts the cursor just past the last
            // byte.
            if (value > BitLength)
                value = BitLength;
            // The byte index is the bit count divided by 8, so 19 >> 3 = 2.
            offset = value >> 3;
            var curbit = (byte)(value & 0x07);
            // The low three bits give the bit index. Under MSB this setter stores 7 minus them, so
            // 19 gives bit 3 under LSB and bit 4 under MSB.
            bit = MSB ? (byte)(7 - curbit) : curbit;
        }
    }

    /// <summary>
    /// Grows the buffer only for a growable stream, and only once requiredOffset reaches the
    /// current length. AdvanceBit and AdvanceByte call it after moving the cursor, so sequential
    /// writes on a growable stream always find a byte under the cursor when WriteBit checks
    /// ValidPosition.
    /// </summary>
    private void EnsureCapacity(long requiredOffset)
    {
        if (!createdEmpty)
            return; // Don't resize here, writing past buffer length is invalid

        // Nothing to do while index requiredOffset already exists.
        if (requiredOffset < buffer.Length)
            return;

        var newLength = buffer.Length;
        // Adds 256 at a time until the length exceeds requiredOffset, so index requiredOffset
        // becomes valid. From 256, a required offset of 256 gives 512 and one of 600 gives 768.
        while (newLength <= requiredOffset)
        {
            newLength += BufferSize;
        }
        // Array.Resize allocates a larger array and copies the old contents, so bytes already
        // written keep their values and the new tail starts as zeros. Any outside reference to the
        // old array does not see later writes.
        Array.Resize(ref buffer, newLength);
    }

    public void WriteVector3(Vector3 value)
    {
        // Three 32-bit floats, X then Y then Z, each lowest byte first through WriteFloat;
        // ReadVector3 consumes the same 96 bits.
        WriteFloat(value.X);
        WriteFloat(value.Y);
        WriteFloat(value.Z);
    }

    /// <summary>
    /// Write a Vec3i to the stream
    /// </summary>
    public void WriteVector3I(Vector3i value)
    {
        // Each component as a full 32-bit integer, 96 bits in all, in the X, Y, Z order
        // ReadVector3I reads.
        WriteInt32(value.X);
        WriteInt32(value.Y);
        WriteInt32(value.Z);
    }

    public void WriteVector3I(Vector3 value)
    {
        // The int casts truncate toward zero, so 2.9 becomes 2 and -2.9 becomes -2; the layout is
        // the same 96 bits ReadVector3I reads.
        WriteInt32((int)value.X);
        WriteInt32((int)value.Y);
        WriteInt32((int)value.Z);
    }

    public void WriteVector2(Vector2 value)
    {
        // Two floats, X then Y, 64 bits, matching ReadVector2.
        WriteFloat(value.X);
        WriteFloat(value.Y);
    }

    public Vector3 ReadVector3()
    {
        // C# evaluates constructor arguments left to right, so the first float read becomes X,
        // matching the write order. Each ReadFloat checks its own 32 bits, so a stream that runs
        // out part way leaves zeros in the later components.
        return new Vector3(ReadFloat(), ReadFloat(), ReadFloat());
    }

    public Vector3i ReadVector3I()
    {
        // Three 32-bit integers in X, Y, Z order, by the same left-to-right rule.
        return new Vector3i(ReadInt32(), ReadInt32(), ReadInt32());
    }

    public Vector2 ReadVector2()
    {
        // Two floats in X, Y order, 64 bits.
        return new Vector2(ReadFloat(), ReadFloat());
    }

    /// <summary>
    /// Gets a value indicating whether the stream has overflowed
    /// </summary>
    public bool HasOverFlowed { get; private set; } = false;

    /// <summary>
    /// Counts bits rather than values. Each ReadBit call adds one, even a failing one, and on
    /// overflow ReadBytes and most fixed-width readers add the width they were asked for without
    /// reading it.
    /// </summary>
    public int TotalRead { get; private set; } = 0;

    /// <summary>
    /// Create a new Bit Stream handling class for a byte[].
    /// </summary>
    /// <param name="msb">If true, bit read order is most significant bit to least significant bit; otherwise, bit read order is least significant bit to most significant bit. Default is LSB to MSB (false).</param>
    public BitStream(bool msb = false)
    {
        // Growable stream: it starts with 256 zero bytes, UTF-8 and the cursor at 0, and
        // EnsureCapacity extends the buffer as the cursor advances.
        MSB = msb;
        offset = 0;
        bit = 0;
        Encoding = Encoding.UTF8;
        buffer = new byte[BufferSize];
        // Enables EnsureCapacity; without it the cursor would stop at byte 256 and the next
        // WriteBit would throw.
        createdEmpty = true;
    }

    /// <summary>
    /// Create a new Bit Stream handling class for a byte[].
    /// </summary>
    /// <param name="buffer">The array of bytes to read and write</param>
    /// <param name="msb">If true, bit read order is most significant bit to least significant bit; otherwise, bit read order is least significant bit to most significant bit. Default is LSB to MSB (false).</param>
    public BitStream(byte[] buffer, bool msb = false)
    {
        // Wraps the caller's array without copying. Length is fixed at its size, reads past it
        // flag overflow, and writes past it throw.
        this.buffer = buffer;
        MSB = msb;
        offset = 0;
        bit = 0;
        // UTF-8 is the default string encoding for this overload.
        Encoding = Encoding.UTF8;
    }

    /// <summary>
    /// Create a new Bit Stream handling class for a byte[].
    /// </summary>
    /// <param name="buffer">The array of bytes to read and write</param>
    /// <param name="encoding">The charset to use for reading and writing unicode strings</param>
    /// <param name="msb">If true, bit read order is most significant bit to least significant bit; otherwise, bit read order is least significant bit to most significant bit. Default is LSB to MSB (false).</param>
    public BitStream(byte[] buffer, Encoding encoding, bool msb = false)
    {
        this.buffer = buffer;
        MSB = msb;
        offset = 0;
        bit = 0;
        // The encoding is fixed for the stream's life, because the setter is private and only the
        // constructors assign it.
        Encoding = encoding;
    }

    /// <summary>
    /// Returns the bytes of the stream.
    /// </summary>
    public byte[] GetBytes()
    {
        // Counts the bytes up to the cursor, plus the current byte if any of its bits have been
        // passed: offset 3 and bit 5 give 4 bytes, and offset 3 and bit 0 give 3. The count
        // follows the cursor, not the furthest write, so seeking back before calling this drops
        // later bytes.
        var byteCount =
            (int)offset
            + (bit > 0 ? 1 : 0);
        var ret = new byte[byteCount];
        // Copies into a new array, so the caller can keep or change it without affecting the
        // stream; for a growable stream this also leaves out the unused capacity past the cursor.
        Buffer.BlockCopy(
            buffer,
            0,
            ret,
            0,
            byteCount
        );
        return ret;
    }

    /// <summary>
    /// Seeks to a specified offset and bit and tells whether that position lies within the stream.
    /// </summary>
    /// <param name="offset">The offset within the buffer</param>
    /// <param name="bit">The bit within the position in the buffer</param>
    /// <returns>True if the new position lies within the stream</returns>
    public bool this[uint offset, byte bit]
    {
        get
        {
            // Reading the indexer moves the cursor as a side effect, so an expression like
            // stream[4, 0] both seeks and tests. The result is false when the new position is at
            // or past the end.
            Seek(offset, bit);
            return ValidPosition;
        }
        private set
        {
        }
    }

    /// <summary>
    /// Set position in stream.
    /// </summary>
    /// <param name="newOffset">Offset in the buffer.</param>
    /// <param name="newBit">Sub Bit in buffer.</param>
    public void Seek(uint newOffset, byte newBit)
    {

        // An offset beyond the array clamps the cursor to the end, marks overflow and ignores
        // newBit. An offset equal to the length is accepted without flagging overflow.
        if (newOffset > buffer.Length)
        {
            offset = (uint)buffer.Length;
            bit = 0;
            HasOverFlowed = true;
            return;
        }
        offset = newOffset;
        // newBit counts in read order, and values of 8 or more carry into the byte offset: Seek(2,
        // 13) lands on offset 3, bit 5.
        if (newBit >= 8)
        {
            offset += (uint)(newBit / 8);
            bit = (byte)(newBit % 8);
        }
        else if (newBit >= 0)
        {
            bit = newBit;
        }
        else
        {
            bit = 0;
        }

        // The carry can push the offset past the array, so it is checked again. With a 4-byte
        // array, Seek(4, 9) computes offset 5, then clamps to 4, bit 0, and flags overflow.
        if (offset > buffer.Length)
        {
            offset = (uint)buffer.Length;
            bit = 0;
            HasOverFlowed = true;
        }
    }

    /// <summary>
    /// Advances to next bit.
    /// </summary>
    public void AdvanceBit()
    {
        // Wraps from 7 back to 0, and only that wrap moves the cursor to the next byte.
        bit = (byte)((bit + 1) % 8);

        if (bit == 0)
        {
            offset++;
        }

        // Called after the move so that a growable stream has a byte under the new cursor. For a
        // caller-supplied array it does nothing, and the cursor can reach the end.
        EnsureCapacity(offset);
    }

    /// <summary>
    /// Advances to next byte.
    /// </summary>
    public void AdvanceByte()
    {
        // Skips whatever bits remain in the current byte without touching them, so skipped bits
        // keep their old values, which are zeros in a fresh growable buffer.
        offset++;
        bit = 0;

        EnsureCapacity(offset);
    }

    /// <summary>
    /// Align to next byte.
    /// </summary>
    public void ByteAlign()
    {
        // Does nothing when the cursor is already on a byte boundary, so repeated calls are
        // harmless. The string readers and writers call it before their byte data.
        if (bit > 0)
        {
            AdvanceByte();
        }
    }

    /// <summary>
    /// Goes back one bit.
    /// </summary>
    public void ReturnBit()
    {
        // At the very start there is nothing to step back over, so the cursor stays at 0.
        if (offset == 0 && bit == 0)
            return;
        // Stepping back from bit 0 crosses into the previous byte's last bit in read order.
        if (bit == 0)
        {
            bit = 7;
            offset--;
        }
        else
        {
            bit--;
        }
    }

    private bool ValidPositionWhen(int bits) => (Position + bits) / 8 < Length;

    /// <summary>
    /// Reads a bit at the stream's current position.
    /// </summary>
    public Bit ReadBit()
    {
        // Counted before the bounds check, so a failing read still adds one.
        TotalRead++;
        // Past the end it returns zero, flags overflow and leaves the cursor where it is, so
        // repeated reads past the end keep returning zero.
        if (offset >= buffer.Length)
        {
            HasOverFlowed = true;
            return 0;
        }

        // Turns the read-order index into a shift amount: under LSB bit 0 shifts by 0, and under
        // MSB bit 0 shifts by 7.
        var bitToRead = bit ^ (MSB ? 7UL : 0);
        // For the byte 0xA0 under MSB, bit 0 shifts by 7 and yields 1, bit 1 shifts by 6 and
        // yields 0, and bit 2 yields 1.
        var ret = (Bit)((buffer[offset] >> (int)bitToRead) & 0x01);
        AdvanceBit();
        return ret;
    }

    /// <summary>
    /// Reads a number of bits at the stream's current position.
    /// </summary>
    public Bit[] ReadBits(int length)
    {
        // The whole request is checked first, so a request that does not fit reads nothing, leaves
        // the cursor unchanged and returns an empty array.
        if (Position + length > BitLength)
        {
            HasOverFlowed = true;
            return Array.Empty<Bit>();
        }
        var bits = new Bit[length];

        // Bits come back in read order, with the first bit read at index 0.
        for (var i = 0; i < length; i++)
        {
            bits[i] = ReadBit();
        }

        return bits;
    }

    /// <summary>
    /// Writes a bit at the current stream position.
    /// </summary>
    public void WriteBit(Bit data)
    {
        // A caller-supplied array cannot grow, so writing at its end throws. On a growable stream,
        // AdvanceBit has already made room for the byte under the cursor.
        if (!ValidPosition)
        {
            throw new IOException("Cannot write in an offset bigger than the length of the stream");
        }

        // Uses the same read-order-to-shift mapping as ReadBit, so a bit written at a position
        // reads back from the same position.
        var bitToSet = bit ^ (MSB ? 7UL : 0);
        // Clears only the target bit, then ORs in the low bit of data, leaving the other seven
        // bits untouched, so a field can be overwritten after Seek. Writing 0 at LSB bit 2 of 0xFF
        // gives 0xFB.
        buffer[offset] = (byte)((buffer[offset] & ~(1 << (int)bitToSet)) | ((data & 0x01) << (int)bitToSet));
        AdvanceBit();
    }

    public void WriteBits(ICollection<Bit> bits)
    {
        // Writes in the collection's enumeration order, one WriteBit per item.
        foreach (var bit in bits)
        {
            WriteBit(bit);
        }
    }

    public void WriteBits(ICollection<Bit> bits, int length)
    {
        // Copies into an array first so that items can be taken by index; only the first length of
        // them are written.
        var arr = new Bit[bits.Count];
        bits.CopyTo(arr, 0);

        for (var i = 0; i < length; i++)
        {
            WriteBit(arr[i]);
        }
    }

    /// <summary>
    /// The parameter offset hides the cursor field inside this method. It indexes into bits, and
    /// elements offset through offset + length - 1 are written.
    /// </summary>
    public void WriteBits(Bit[] bits, int offset, int length)
    {
        for (var i = offset; i < offset + length; i++)
        {
            WriteBit(bits[i]);
        }
    }

    public byte[] ReadBytes(ulong length, bool isBytes = false)
    {
        // length is a bit count unless isBytes is set, in which case it counts bytes, so
        // ReadBytes(12) reads 12 bits and ReadBytes(12, true) reads 96.
        var bitLength = isBytes ? length * 8 : length;
        // On overflow nothing is read. The cursor jumps to the end, the requested bits are added
        // to TotalRead, and an empty array is returned, so callers that index the result must
        // check its length.
        if (Position + bitLength > BitLength)
        {
            HasOverFlowed = true;
            Position = BitLength;
            TotalRead += (int)bitLength;
            return Array.Empty<byte>();
        }

        length = bitLength;

        var buf = new List<byte>();
        ulong i = 0;
        // Packs every 8 bits read into one output byte. A count that is not a multiple of 8 leaves
        // the last byte partial: 12 bits give 2 bytes, the second holding 4 bits.
        while (i < length)
        {
            byte t = 0;

            // The j-th bit of a group goes to bit j under LSB and to bit 7 - j under MSB, the same
            // mapping ReadBit uses. A byte-aligned read therefore returns the stored bytes
            // unchanged in either mode. A partial last byte fills from bit 0 up under LSB and from
            // bit 7 down under MSB.
            for (var j = 0; j < 8 && i < length; ++i, ++j)
            {
                if (!MSB)
                    t |= (byte)(ReadBit() << j);
                else
                    t |= (byte)(ReadBit() << (7 - j));
            }

            buf.Add(t);
        }

        return buf.ToArray();
    }

    public byte ReadByte()
    {
        // A full 8-bit read; past the end it returns 0 and flags overflow.
        return ReadByte(8);
    }

    public byte ReadByte(int bits)
    {
        // Zero or negative widths read nothing and return 0.
        if (bits <= 0)
            return 0;

        // Widths above 8 are cut to 8, so ReadByte(12) reads only 8 bits.
        if (bits > 8)
            bits = 8;
        if ((Position + bits) > BitLength)
        {
            HasOverFlowed = true;
            return 0;
        }

        // Goes through ReadBytes, so a narrow read lands in the low bits under LSB and in the high
        // bits under MSB. Reading the bits 1, 0, 1 with a width of 3 gives 0x05 under LSB and 0xA0
        // under MSB.
        return ReadBytes((uint)bits)[0];
    }

    public sbyte ReadSByte()
    {
        // Reinterprets the byte, so 0xFF becomes -1.
        return (sbyte)ReadByte();
    }

    public sbyte ReadSByte(int bits)
    {
        // Widths are clamped to 0 through 8, and a width of 0 then returns 0 without reading.
        if (bits < 0)
            bits = 0;
        if (bits > 8)
            bits = 8;

        // The cast does not sign-extend a narrow field: under LSB, four 1 bits read as 15, not -1.
        return (sbyte)ReadByte(bits);
    }

    public bool ReadBool()
    {
        // Reads one full byte. Any nonzero value counts as true, and an overflowed read returns an
        // empty array and so gives false.
        var data = ReadBytes(8);
        return data.Length > 0 && data[0] != 0;
    }

    public char ReadChar()
    {
        // Reads one byte at a time until the bytes read decode to a char, so it consumes what
        // WriteChar wrote. At most Encoding.GetMaxByteCount(1) bytes are read.
        var maxBytes = Encoding.GetMaxByteCount(1);
        // A decoder keeps partial sequences between GetChars calls, which lets the loop feed one
        // byte at a time. For a two-byte UTF-8 character, the first call yields nothing and the
        // second yields the char.
        var decoder = Encoding.GetDecoder();
        var chars = new char[Encoding.GetMaxCharCount(maxBytes)];
        for (var i = 0; i < maxBytes; i++)
        {
            var b = ReadBytes(8);
            if (b.Length == 0)
                return '\0';
            // Flushing on the last allowed byte makes the decoder settle whatever bytes it holds
            // instead of waiting for more input.
            if (decoder.GetChars(b, 0, 1, chars, 0, i == maxBytes - 1) > 0)
                return chars[0];
        }
        return '\0';
    }

    public string ReadString(uint length)
    {
        // Each character is taken to use as many bytes as a space does in the stream's encoding: 1
        // for UTF-8 and 2 for UTF-16. length therefore counts fixed-width units, and 5 characters
        // in UTF-8 read 40 bits.
        var wordBitLength = Encoding.GetByteCount(" ") * 8;
        // The check uses the position before alignment. On failure it returns an empty string
        // without reading, moving the cursor or setting HasOverFlowed.
        if (Position + wordBitLength * length > BitLength)
            return string.Empty;

        // Alignment happens only after the check, so the text always starts on a byte boundary.
        ByteAlign();

        // The unit count times the width gives the bit count passed to ReadBytes, and exactly
        // those bytes are decoded.
        return Encoding.GetString(ReadBytes((uint)(wordBitLength * length)));
    }

    /// <summary>
    /// Reads what WriteString(value, true, LengthInfoType.UseU16) writes: a 16-bit byte count, then
    /// from the next byte boundary that many encoded bytes.
    /// </summary>
    public string ReadBitMsgStringWithLengthInfo()
    {
        // The 16-bit count is read at the current bit position before aligning, the same order in
        // which WriteString places its prefix and then aligns.
        ushort length = ReadUInt16();
        ByteAlign();
        // The count is in bytes, so it is multiplied by 8 for ReadBytes. A count of 0 reads
        // nothing and returns an empty string.
        return Encoding.GetString(ReadBytes((uint)length * 8));
    }

    public string ReadCString(long length)
    {
        // Reads at most 64 characters, then the byte after them, as WriteCString writes at most
        // maxLength characters and then its zero. The stopping zero is consumed.
        if (length > 64)
        {
            length = 64;
        }

        // C-strings start on a byte boundary, matching WriteCString, which aligns before writing.
        ByteAlign();
        using var s = new MemoryStream();

        for (var i = 0; i <= length; ++i)
        {
            // ReadByte returns 0 when the data runs out, so a missing terminator at the end of the
            // stream also ends the string, with HasOverFlowed set.
            var b = ReadByte();

            if (b == 0 || i == length)
            {
                break;
            }

            s.WriteByte(b);
        }

        // Only the bytes before the stopping byte are decoded, using the stream's encoding; ASCII
        // bytes from WriteCString decode the same way under UTF-8.
        return Encoding.GetString(s.ToArray());
    }

    public string ReadNullTerminatedString()
    {
        // The remaining bit count only bounds the loop and is eight times the number of bytes
        // left. The real stops are a zero byte, or the 0 that ReadByte returns once the data ends.
        var length = BitLength - Position;

        // The bound is measured before aligning, so it can include bits that ByteAlign then skips.
        ByteAlign();
        using var s = new MemoryStream();

        for (var i = 0; i < length; ++i)
        {
            var b = ReadByte();

            if (b == 0)
            {
                break;
            }

            s.WriteByte(b);
        }

        // The terminating zero is consumed but not included in the result.
        return Encoding.GetString(s.ToArray());
    }

    public string ReadFixedString(long length)
    {
        // The field is exactly length bytes and starts on a byte boundary, which is the layout
        // WriteFixedString produces.
        ByteAlign();

        using var s = new MemoryStream();

        for (var i = 0; i < length; ++i)
        {
            var b = ReadByte();

            // On a zero byte the rest of the field is skipped so the cursor lands just past it.
            // With length 8 and "hi" stored, the zero comes at i = 2, and length - 1 - i = 5 more
            // bytes are skipped, 8 in all.
            if (b == 0)
            {
                // A zero in the last slot leaves nothing to skip.
                if (i == length - 1)
                    break;
                else
                {
                    ReadBytes((uint)(length - 1 - i), true);
                    break;
                }
            }

            // If the field has no zero, all length bytes are kept and decoded.
            s.WriteByte(b);
        }

        return Encoding.GetString(s.ToArray());
    }

    public void WriteFixedString(string str, long length)
    {
        // Writes the encoded string, one zero byte, then zero padding, for exactly length bytes:
        // "hi" with length 8 gives 2 + 1 + 5. The string must encode to fewer than length bytes;
        // otherwise the padding size is negative and allocating it throws.
        ByteAlign();
        var strArr = Encoding.GetBytes(str);
        var nullArr = new byte[length - strArr.Length - 1];
        // isBytes is true, so the whole array is written as 8-bit bytes.
        this.WriteBytes(strArr, true);
        this.WriteByte(0);
        WriteBytes(nullArr, true);
    }

    public string ReadBitMsgString()
    {
        // Unlike the other string readers, this one does not align first. It reads 8-bit groups
        // from the current bit, matching WriteBitMsgString, which also writes without aligning.
        var length = BitLength - Position;
        using var s = new MemoryStream();

        for (var i = 0; i < length; ++i)
        {
            // As in the other readers, the 0 that ReadByte returns past the end stops the loop.
            var b = ReadByte();

            if (b == 0)
            {
                break;
            }

            s.WriteByte(b);
        }

        return Encoding.GetString(s.ToArray());
    }

    public string ReadCString()
    {
        // Passes the remaining bit count, but the reader caps it at 64, so this overload also
        // stops after 64 characters and their zero.
        return ReadCString(BitLength - Position);
    }

    public void WriteCString(string input, int maxLength = 64)
    {
        // Encoding.ASCII replaces any character outside 0 to 127 with '?', so such text does not
        // round-trip.
        var bytes = System.Text.Encoding.ASCII.GetBytes(input);
        if (bytes.Length > maxLength)
        {
            // Over-long input is cut to maxLength bytes, so 70 bytes become 64 with the default.
            Array.Resize(ref bytes, maxLength);
        }

        ByteAlign();
        WriteBytes(bytes, true);
        // The terminator is always written, so the field takes up to maxLength + 1 bytes.
        // ReadCString, with its cap of 64, reads this layout for the default maxLength.
        WriteByte(0);
    }

    public void WriteBitMsgStringAligned(string input)
    {
        // Aligns first, then writes ASCII bytes and a zero. ReadBitMsgString does not align on its
        // own, so its caller must call ByteAlign before it.
        ByteAlign();
        WriteBitMsgString(input);
    }

    public short ReadInt16(int bits = 16)
    {
        // Widths outside 1 to 16 throw before anything is read.
        if (bits < 1 || bits > 16)
            throw new ArgumentOutOfRangeException($"{nameof(bits)}", $"{nameof(bits)} must be between 1 and 16");

        // A short read logs its caller through WhoCalledFull, flags overflow, adds the width to
        // TotalRead and returns 0 without moving the cursor.
        if (Position + (ulong)bits > BitLength)
        {
            Logging.Write(LogLevel.Error, $"Method: {StackTrace.WhoCalledFull()}. Tried to read int16 with {bits} bits but only {(BitLength - Position)} bits remain");
            HasOverFlowed = true;
            TotalRead += bits;
            return 0;
        }


        ushort ret = 0;

        // Under MSB the first bit read is the field's top bit; under LSB it is bit 0.
        // WriteDynamicBits writes fields in the same two orders.
        if (MSB)
        {
            for (var i = bits - 1; i >= 0; i--)
            {
                ret |= (ushort)(ReadBit() << i);
            }
        }
        else
        {
            for (var i = 0; i < bits; i++)
            {
                ret |= (ushort)(ReadBit() << i);
            }
        }

        // A field narrower than 16 bits is sign-extended from its top bit. A 4-bit 1100 (12) gets
        // 0xFFF0 ORed in, giving 0xFFFC, which is -4.
        if (bits < 16 && ((ret >> (bits - 1)) & 1) == 1)
        {
            ret |= (ushort)(~((1 << bits) - 1));
        }

        // At full width the cast reinterprets the 16 bits, so 0xFFFF is -1.
        return (short)ret;
    }

    public int ReadInt32()
    {
        // Same overflow handling as ReadInt16: log, flag, add 32 to TotalRead and return 0 with
        // the cursor unmoved.
        if (Position + 32 > BitLength)
        {
            Logging.Write(LogLevel.Error, $"Method: {StackTrace.WhoCalledFull()}. Tried to read int32 but only {BitLength - Position} bits remain");
            HasOverFlowed = true;
            TotalRead += 32;
            return 0;
        }

        uint ret = 0;

        if (MSB)
        {
            for (var i = 32 - 1; i >= 0; i--)
            {
                ret |= (uint)(ReadBit() << i);
            }
        }
        else
        {
            // Under LSB the n-th bit read becomes bit n, which reverses WriteInt32's output of the
            // lowest byte first, lowest bit first.
            for (var i = 0; i < 32; i++)
            {
                ret |= (uint)(ReadBit() << i);
            }
        }

        // Reinterprets the 32 bits as signed; at full width no sign extension is needed.
        return (int)ret;
    }

    public int ReadInt(int bitLength)
    {
        // Checks the full width up front, with the same log, flag and return-0 handling.
        if (Position + (ulong)bitLength > BitLength)
        {
            Logging.Write(LogLevel.Error, $"Method: {StackTrace.WhoCalledFull()}. Tried to read int but only {BitLength - Position} bits remain");
            HasOverFlowed = true;
            TotalRead += bitLength;
            return 0;
        }

        // Reads the bits as packed bytes, 12 bits giving 2 bytes, and passes them to the ToInt32
        // extension for the final value.
        var data = ReadBytes((uint)bitLength);
        return data.ToInt32();
    }

    public float ReadFloat()
    {
        // Same up-front check as ReadInt32.
        if (Position + 32 > BitLength)
        {
            Logging.Write(LogLevel.Error, $"Method: {StackTrace.WhoCalledFull()}. Tried to read float but only {BitLength - Position} bits remain");
            HasOverFlowed = true;
            TotalRead += 32;
            return 0;
        }

        // Bits are gathered in an int so that the raw pattern can go straight to
        // Int32BitsToSingle.
        var ret = 0;

        if (MSB)
        {
            for (var i = 32 - 1; i >= 0; i--)
            {
                ret |= ReadBit() << i;
            }
        }
        else
        {
            for (var i = 0; i < 32; i++)
            {
                ret |= ReadBit() << i;
            }
        }

        // Reinterprets the 32 bits as an IEEE 754 float without numeric conversion: 0x3F800000
        // becomes 1.0, the pattern WriteFloat emits as 00 00 80 3F.
        return BitConverter.Int32BitsToSingle(ret);
    }

    public long ReadInt64()
    {
        // Same up-front check for 64 bits.
        if (Position + 64 > BitLength)
        {
            Logging.Write(LogLevel.Error, $"Method: {StackTrace.WhoCalledFull()}. Tried to read int64 but only {BitLength - Position} bits remain");
            HasOverFlowed = true;
            TotalRead += 64;
            return 0;
        }

        ulong ret = 0;

        if (MSB)
        {
            for (var i = 64 - 1; i >= 0; i--)
            {
                // The bit is widened to 64 bits before shifting. Shifting a 32-bit value uses only
                // the low 5 bits of the count, so positions 32 to 63 would wrap onto 0 to 31.
                ret |= (ulong)(byte)ReadBit() << i;
            }
        }
        else
        {
            for (var i = 0; i < 64; i++)
            {
                ret |= (ulong)(byte)ReadBit() << i;
            }
        }

        // Reinterprets the 64 bits as signed.
        return (long)ret;
    }

    public uint ReadUInt(int bitLength)
    {
        // Widths outside 1 to 32 throw before anything is read.
        if (bitLength < 1 || bitLength > 32)
            throw new ArgumentOutOfRangeException(nameof(bitLength), $"{nameof(bitLength)} must be between 1 and 32");

        if (Position + (ulong)bitLength > BitLength)
        {
            Logging.Write(LogLevel.Error, $"Method: {StackTrace.WhoCalledFull()}. Tried to read uint{bitLength} but only {BitLength - Position} bits remain");
            HasOverFlowed = true;
            TotalRead += bitLength;
            return 0;
        }

        uint ret = 0;

        if (MSB)
        {
            for (var i = bitLength - 1; i >= 0; i--)
            {
                // Under MSB the first bit read becomes bit bitLength - 1, so a 3-bit field read as
                // 1, 1, 0 is 6; under LSB the same bits give 3.
                ret |= (uint)(ReadBit() << i);
            }
        }
        else
        {
            for (var i = 0; i < bitLength; i++)
            {
                ret |= (uint)(ReadBit() << i);
            }
        }

        // No sign extension is done, so an all-ones 4-bit field is 15.
        return ret;
    }

    public ulong ReadULong(int bitLength)
    {
        // Widths outside 1 to 64 throw before anything is read.
        if (bitLength < 1 || bitLength > 64)
            throw new ArgumentOutOfRangeException(nameof(bitLength), $"{nameof(bitLength)} must be between 1 and 64");

        if (Position + (ulong)bitLength > BitLength)
        {
            Logging.Write(LogLevel.Error, $"Method: {StackTrace.WhoCalledFull()}. Tried to read ulong{bitLength} but only {BitLength - Position} bits remain");
            HasOverFlowed = true;
            TotalRead += bitLength;
            return 0;
        }

        ulong ret = 0;

        if (MSB)
        {
            for (var i = bitLength - 1; i >= 0; i--)
            {
                // The mask keeps one bit, and the ulong operand lets shifts reach bit 63.
                ret |= ((ulong)ReadBit() & 1UL) << i;
            }
        }
        else
        {
            for (var i = 0; i < bitLength; i++)
            {
                ret |= ((ulong)ReadBit() & 1UL) << i;
            }
        }

        return ret;
    }

    public ushort ReadUInt16()
    {
        // Same up-front check for 16 bits.
        if (Position + 16 > BitLength)
        {
            Logging.Write(LogLevel.Error, $"Method: {StackTrace.WhoCalledFull()}. Tried to read uint16 but only {BitLength - Position} bits remain");
            HasOverFlowed = true;
            TotalRead += 16;
            return 0;
        }

        ushort ret = 0;

        if (MSB)
        {
            for (var i = 16 - 1; i >= 0; i--)
            {
                ret |= (ushort)(ReadBit() << i);
            }
        }
        else
        {
            for (var i = 0; i < 16; i++)
            {
                ret |= (ushort)(ReadBit() << i);
            }
        }

        // Unsigned, so 0xFFFF stays 65535 instead of becoming -1 as in ReadInt16.
        return ret;
    }

    public UInt24 ReadUInt24()
    {
        // Same up-front check for 24 bits.
        if (Position + 24 > BitLength)
        {
            Logging.Write(LogLevel.Error, $"Method: {StackTrace.WhoCalledFull()}. Tried to read uint24 but only {BitLength - Position} bits remain");
            HasOverFlowed = true;
            TotalRead += 24;
            return 0;
        }

        uint ret = 0;

        if (MSB)
        {
            for (var i = 24 - 1; i >= 0; i--)
            {
                ret |= (uint)(ReadBit() << i);
            }
        }
        else
        {
            for (var i = 0; i < 24; i++)
            {
                ret |= (uint)(ReadBit() << i);
            }
        }

        // The uint is returned through UInt24's conversion; only its low 24 bits were set.
        return ret;
    }

    public UInt128 ReadUInt128()
    {
        // Same up-front check for 128 bits.
        if (Position + 128 > BitLength)
        {
            Logging.Write(LogLevel.Error, $"Method: {StackTrace.WhoCalledFull()}. Tried to read uint128 but only {BitLength - Position} bits remain");
            HasOverFlowed = true;
            TotalRead += 128;
            return 0;
        }

        UInt128 ret = 0;

        if (MSB)
        {
            for (var i = 128 - 1; i >= 0; i--)
            {
                // Each bit is widened to UInt128 before shifting, so shifts reach bit 127.
                ret |= (UInt128)(byte)ReadBit() << i;
            }
        }
        else
        {
            for (var i = 0; i < 128; i++)
            {
                ret |= (UInt128)(byte)ReadBit() << i;
            }
        }

        return ret;
    }

    public uint ReadUInt32()
    {
        // Same up-front check for 32 bits.
        if (Position + 32 > BitLength)
        {
            Logging.Write(LogLevel.Error, $"Method: {StackTrace.WhoCalledFull()}. Tried to read uint32 but only {BitLength - Position} bits remain");
            HasOverFlowed = true;
            TotalRead += 32;
            return 0;
        }

        uint ret = 0;

        if (MSB)
        {
            for (var i = 32 - 1; i >= 0; i--)
            {
                ret |= (uint)(ReadBit() << i);
            }
        }
        else
        {
            for (var i = 0; i < 32; i++)
            {
                ret |= (uint)(ReadBit() << i);
            }
        }

        // Unsigned counterpart of ReadInt32, with the same bit orders.
        return ret;
    }

    /// <summary>
    /// Reads bytes where each byte is stored with its nibbles reversed.
    /// </summary>
    /// <param name="byteCount">The number of bytes to read.</param>
    /// <returns>An array of bytes with reversed nibbles.</returns>
    private byte[] ReadBytesReversedNibbles(uint byteCount)
    {
        // The full count is allocated up front. Past the end each ReadByte yields 0, so the
        // remaining entries stay zero.
        var result = new byte[byteCount];
        for (var i = 0; i < byteCount; i++)
        {
            // Reads one full 8-bit byte per entry.
            var nibbleSwap = ReadByte();
            // Swaps the two 4-bit halves, so 0x3C becomes 0xC3; doing it twice restores the byte.
            result[i] = (byte)(((nibbleSwap & 0x0F) << 4) | ((nibbleSwap & 0xF0) >> 4));
        }
        return result;
    }

    /// <summary>
    /// Reads a GUID with a specific format where nibbles are swapped in groups.
    /// </summary>
    /// <returns>A reconstructed GUID.</returns>
    public Guid ReadGuid()
    {
        // The bytes are assembled in the layout the Guid byte constructor takes: a 4-byte field,
        // two 2-byte fields, then 8 bytes. The stream carries those last 8 bytes first, then the
        // three fields with their bytes reversed, with every byte nibble-swapped.
        var guidBytes = new byte[16];

        // First chunk: first 8 bytes (all bytes swapped)
        Array.Copy(ReadBytesReversedNibbles(8), 0, guidBytes, 8, 8);

        // Second chunk: next 4 bytes (full reverse)
        Array.Copy(ReadBytesReversedNibbles(4).Reverse().ToArray(), 0, guidBytes, 0, 4);

        // Third chunk: next 2 bytes (full reverse)
        Array.Copy(ReadBytesReversedNibbles(2).Reverse().ToArray(), 0, guidBytes, 4, 2);

        // Fourth chunk: next 2 bytes (full reverse)
        Array.Copy(ReadBytesReversedNibbles(2).Reverse().ToArray(), 0, guidBytes, 6, 2);

        // Each step undoes the matching step in WriteGuid, so a GUID written with WriteGuid reads
        // back unchanged.
        return new Guid(guidBytes);
    }
    /// <summary>
    /// Writes bytes where each byte is stored with its nibbles reversed.
    /// </summary>
    /// <param name="bytes">The bytes to write.</param>
    public void WriteBytesReversedNibbles(byte[] bytes)
    {
        foreach (var b in bytes)
        {
            // Each byte is written as a full 8-bit byte after the swap, so
            // ReadBytesReversedNibbles can undo it byte for byte.
            WriteByte((byte)(((b & 0x0F) << 4) | ((b & 0xF0) >> 4)));
        }
    }

    /// <summary>
    /// Writes a GUID with a specific format where nibbles are swapped in groups.
    /// </summary>
    /// <param name="guid">The GUID to write.</param>
    public void WriteGuid(Guid guid)
    {
        // ToByteArray gives the first three fields in little-endian order, followed by the last 8
        // bytes. The Reverse calls below put each of those three fields into big-endian order
        // before the nibble swap.
        byte[] guidBytes = guid.ToByteArray();

        // First chunk: first 8 bytes (all bytes with reversed nibbles)
        WriteBytesReversedNibbles(guidBytes.Skip(8).Take(8).ToArray());

        // Second chunk: next 4 bytes (full reverse)
        WriteBytesReversedNibbles(guidBytes.Take(4).Reverse().ToArray());

        // Third chunk: next 2 bytes (full reverse)
        WriteBytesReversedNibbles(guidBytes.Skip(4).Take(2).Reverse().ToArray());

        // Fourth chunk: next 2 bytes (full reverse)
        WriteBytesReversedNibbles(guidBytes.Skip(6).Take(2).Reverse().ToArray());
    }

    public ulong ReadUInt64(bool reverse = false)
    {
        // Checks 64 bits up front and returns 0 with overflow flagged when they are not there.
        if (Position + 64 > BitLength)
        {
            Logging.Write(LogLevel.Error, $"Method: {StackTrace.WhoCalledFull()}. Tried to read uint64 but only {BitLength - Position} bits remain");
            HasOverFlowed = true;
            return 0;
        }

        ulong ret = 0;
        if (reverse)
        {
            // With reverse set, eight whole bytes are read and the first becomes the most
            // significant: bytes 01 02 03 04 05 06 07 08 give 0x0102030405060708.
            for (var i = 7; i >= 0; i--)
            {
                // Each byte still goes through ReadByte, so the bit order inside it follows MSB.
                var fb = ReadByte();
                ret |= ((ulong)fb << (8 * i));
            }
        }
        else if (MSB)
        {
            // Otherwise the bits are assembled in the order MSB selects, as in ReadInt64.
            for (var i = 64 - 1; i >= 0; i--)
            {
                ret |= (ulong)(byte)ReadBit() << i;
            }
        }
        else
        {
            for (var i = 0; i < 64; i++)
            {
                ret |= (ulong)(byte)ReadBit() << i;
            }
        }

        return ret;
    }

    public byte[] ReadToEnd()
    {
        // Reads every remaining bit as packed bytes. When the cursor is mid-byte the last output
        // byte is partial, so 20 bits left give 3 bytes, the last holding 4 bits.
        return ReadBytes(BitLength - Position);
    }

    public T ReadEnum<T>() where T : struct, IComparable
    {
        if (typeof(T).IsEnum)
        {
            // For an enum the width is the size of its underlying type, so an int-backed enum
            // reads 32 bits and a byte-backed one reads 8.
            var sizeNeeded = Marshal.SizeOf(Enum.GetUnderlyingType(typeof(T)));
            return ReadEnum<T>(sizeNeeded * 8);
        }

        var size = Marshal.SizeOf<T>();

        return ReadEnum<T>(size * 8);
    }

    public T ReadEnum<T>(int bitCount) where T : struct, IComparable
    {
        // Widths up to 8 go through ReadByte and wider ones through ReadUInt, which throws above
        // 32, so a 64-bit width is rejected. Enum.ToObject then converts the number to T.
        return bitCount <= 8 ? (T)Enum.ToObject(typeof(T), ReadByte(bitCount)) : (T)Enum.ToObject(typeof(T), ReadUInt(bitCount));
    }

    /// <summary>
    /// Reads a packed signed float using the specified bit length and multiplier.
    /// </summary>
    /// <param name="mult">The multiplier to apply to the float value.</param>
    /// <param name="bitLength">The packed float bit length.</param>
    /// <returns>The unpacked float value.</returns>
    public float ReadPackedFloat(float mult, int bitLength)
    {
        // Reads bitLength bits as packed bytes before ToInt32 turns them into an int.
        var data = ReadBytes((uint)bitLength);
        var value = data.ToInt32();

        // Sign-extend from the actual packed bit length.
        var shift = 32 - bitLength;
        // Shifting left, then arithmetic right, copies the field's top bit into the upper bits.
        // With bitLength 10, a field holding 0x3FF shifts left by 22 and back to -1, and mult 0.5
        // then gives -0.5. A bitLength of 32 shifts by 0 and keeps the value as it is.
        return ((value << shift) >> shift) * mult;
    }

    /// <summary>
    /// Reads a packed unsigned float using the specified bit length and multiplier.
    /// </summary>
    /// <param name="mult">The multiplier to apply to the float value.</param>
    /// <param name="bitLength">The packed float bit length.</param>
    /// <returns>The unpacked float value.</returns>
    public float ReadPackedFloatUnsigned(float mult, int bitLength)
    {
        // Reads bitLength bits as packed bytes, as the signed form does.
        var data = ReadBytes((uint)bitLength);
        var value = data.ToInt32();

        // The mask keeps the low bitLength bits, 0x3FF for 10. A width of 32 needs -1, because 1
        // << 32 on an int shifts by 0 and would give a mask of 0.
        var mask = bitLength >= 32 ? -1 : (1 << bitLength) - 1;
        // Below 32 bits the masked value is never negative, so 0x3FF with mult 0.1 gives about
        // 102.3.
        return (value & mask) * mult;
    }

    /// <summary>
    /// Reads a Form Index based on the specified Form Type.
    /// </summary>
    /// <param name="FormType">The Form Type byte value (0-192).</param>
    /// <returns>The form index as uint.</returns>
    public uint ReadFormIndexByType(byte FormType)
    {
        // Picks the field width from the type code. Codes above 192 fall to the default, read
        // nothing and return 0, just as WriteFormIndexByType writes nothing for them, so both
        // sides stay in step. A reader must pass the same code the writer used, since each width
        // comes from a different constant.
        return FormType switch
        {
            0 => ReadNoneIndex(),
            1 => ReadHeaderIndex(),
            2 => ReadGroupIndex(),
            3 => ReadGameSettingIndex(),
            4 => ReadKeywordIndex(),
            5 => ReadEntitlementIndex(),
            6 => ReadConsumableEntitlementIndex(),
            7 => ReadCrateServiceEntitlementIndex(),
            8 => ReadEmoteCategoryIndex(),
            9 => ReadEmoteIndex(),
            10 => ReadAvatarIndex(),
            11 => ReadChallengePassRewardDataIndex(),
            12 => ReadLocationReferenceTypeIndex(),
            13 => ReadActionIndex(),
            14 => ReadTransformIndex(),
            15 => ReadComponentIndex(),
            16 => ReadTextureSetIndex(),
            17 => ReadMenuIconIndex(),
            18 => ReadGlobalIndex(),
            19 => ReadDamageTypeIndex(),
            20 => ReadClassIndex(),
            21 => ReadFactionIndex(),
            22 => ReadHeadPartIndex(),
            23 => ReadEyesIndex(),
            24 => ReadRaceIndex(),
            25 => ReadSoundMarkerIndex(),
            26 => ReadSoundEchoMarkerIndex(),
            27 => ReadAcousticSpaceIndex(),
            28 => ReadResourceIndex(),
            29 => ReadMagicEffectIndex(),
            30 => ReadScriptIndex(),
            31 => ReadLandscapeTextureIndex(),
            32 => ReadEnchantmentIndex(),
            33 => ReadSpellIndex(),
            34 => ReadScrollIndex(),
            35 => ReadActivatorIndex(),
            36 => ReadTalkingActivatorIndex(),
            37 => ReadCurveTableIndex(),
            38 => ReadArmorIndex(),
            39 => ReadBookIndex(),
            40 => ReadContainerIndex(),
            41 => ReadDoorIndex(),
            42 => ReadIngredientIndex(),
            43 => ReadLightIndex(),
            44 => ReadMiscItemIndex(),
            45 => ReadMiscItemSpawnerIndex(),
            46 => ReadMiscItemSpawnerInstanceIndex(),
            47 => ReadCurrencyIndex(),
            48 => ReadStaticIndex(),
            49 => ReadStaticCollectionIndex(),
            50 => ReadMovableStaticIndex(),
            51 => ReadGrassIndex(),
            52 => ReadTreeIndex(),
            53 => ReadFloraIndex(),
            54 => ReadFurnitureIndex(),
            55 => ReadWeaponIndex(),
            56 => ReadAmmunitionIndex(),
            57 => ReadNonPlayerCharacterIndex(),
            58 => ReadLeveledNPCIndex(),
            59 => ReadLeveledPackInIndex(),
            60 => ReadKeyIndex(),
            61 => ReadIngestibleIndex(),
            62 => ReadUtilityIndex(),
            63 => ReadIdleMarkerIndex(),
            64 => ReadHolotapeIndex(),
            65 => ReadProjectileIndex(),
            66 => ReadHazardIndex(),
            67 => ReadBendableSplineIndex(),
            68 => ReadSoulGemIndex(),
            69 => ReadTerminalIndex(),
            70 => ReadPerkCardPackIndex(),
            71 => ReadPowerArmorChasisIndex(),
            72 => ReadLeveledItemIndex(),
            73 => ReadWeatherIndex(),
            74 => ReadClimateIndex(),
            75 => ReadShaderParticleGeometryIndex(),
            76 => ReadVisualEffectIndex(),
            77 => ReadRegionIndex(),
            78 => ReadNavigationMeshInfoMapIndex(),
            79 => ReadCellIndex(),
            80 => ReadReferenceIndex(),
            81 => ReadPlacedNPCIndex(),
            82 => ReadProjectileMissileIndex(),
            83 => ReadProjectileArrowIndex(),
            84 => ReadProjectileProjectileIndex(),
            85 => ReadProjectileBeamIndex(),
            86 => ReadProjectileFlameIndex(),
            87 => ReadProjectileConeVoiceIndex(),
            88 => ReadProjectileBarrierIndex(),
            89 => ReadProjectileHazardIndex(),
            90 => ReadWorldspaceIndex(),
            91 => ReadLandscapeIndex(),
            92 => ReadNavigationMeshIndex(),
            93 => ReadUnknownTLODIndex(),
            94 => ReadDialogTopicIndex(),
            95 => ReadDialogResponseIndex(),
            96 => ReadQuestIndex(),
            97 => ReadIdleAnimationIndex(),
            98 => ReadPackageIndex(),
            99 => ReadCombatStyleIndex(),
            100 => ReadLoadScreenIndex(),
            101 => ReadLeveledSpellIndex(),
            102 => ReadAnimatedObjectIndex(),
            103 => ReadWaterIndex(),
            104 => ReadEffectShaderIndex(),
            105 => ReadUnknownTOFTIndex(),
            106 => ReadExplosionIndex(),
            107 => ReadDebrisIndex(),
            108 => ReadImageSpaceIndex(),
            109 => ReadImageSpaceAdapterIndex(),
            110 => ReadFormIDListIndex(),
            111 => ReadPerkIndex(),
            112 => ReadPerkCardIndex(),
            113 => ReadLeveledPerkCardIndex(),
            114 => ReadBodyPartDataIndex(),
            115 => ReadAddonNodeIndex(),
            116 => ReadActorValueInfoIndex(),
            117 => ReadCameraShotIndex(),
            118 => ReadCameraPathIndex(),
            119 => ReadVoiceTypeIndex(),
            120 => ReadMaterialTypeIndex(),
            121 => ReadImpactIndex(),
            122 => ReadImpactDataSetIndex(),
            123 => ReadArmorAddonIndex(),
            124 => ReadLocationIndex(),
            125 => ReadMessageIndex(),
            126 => ReadRagdollIndex(),
            127 => ReadDefaultObjectManagerIndex(),
            128 => ReadDefaultObjectIndex(),
            129 => ReadLightingTemplateIndex(),
            130 => ReadMusicTypeIndex(),
            131 => ReadFootstepIndex(),
            132 => ReadFootstepSetIndex(),
            133 => ReadStoryManagerBranchNodeIndex(),
            134 => ReadStoryManagerQuestNodeIndex(),
            135 => ReadStoryManagerEventNodeIndex(),
            136 => ReadDialogBranchIndex(),
            137 => ReadMusicTrackIndex(),
            138 => ReadDialogViewIndex(),
            139 => ReadWordofPowerIndex(),
            140 => ReadShoutIndex(),
            141 => ReadEquipTypeIndex(),
            142 => ReadRelationshipIndex(),
            143 => ReadSceneIndex(),
            144 => ReadAssociationTypeIndex(),
            145 => ReadOutfitIndex(),
            146 => ReadArtObjectIndex(),
            147 => ReadMaterialObjectIndex(),
            148 => ReadMovementTypeIndex(),
            149 => ReadSoundDescriptorIndex(),
            150 => ReadDualCastDataIndex(),
            151 => ReadSoundCategoryIndex(),
            152 => ReadSoundOutputModelIndex(),
            153 => ReadCollisionLayerIndex(),
            154 => ReadColorIndex(),
            155 => ReadReverbParametersIndex(),
            156 => ReadPackInIndex(),
            157 => ReadReferenceGroupIndex(),
            158 => ReadAimModelIndex(),
            159 => ReadAimAssistModelIndex(),
            160 => ReadLayerIndex(),
            161 => ReadConstructibleObjectIndex(),
            162 => ReadObjectModificationIndex(),
            163 => ReadMaterialSwapIndex(),
            164 => ReadModelSwapIndex(),
            165 => ReadZoomIndex(),
            166 => ReadInstanceNamingRulesIndex(),
            167 => ReadSoundKeywordMappingIndex(),
            168 => ReadAudioEffectChainIndex(),
            169 => ReadSceneCollectionIndex(),
            170 => ReadAttractionRuleIndex(),
            171 => ReadSoundCategorySnapshotIndex(),
            172 => ReadAnimationSoundTagSetIndex(),
            173 => ReadNavigationMeshObstacleManagerIndex(),
            174 => ReadLensFlareIndex(),
            175 => ReadUnknownLSPRIndex(),
            176 => ReadObjectVisibilityManagerIndex(),
            177 => ReadUnknownDLYRIndex(),
            178 => ReadSnapTemplateNodeIndex(),
            179 => ReadSnapTemplateIndex(),
            180 => ReadGroundCoverIndex(),
            181 => ReadPlayerReferenceIndex(),
            182 => ReadSpellThresholdDataIndex(),
            183 => ReadVolumetricLightingIndex(),
            184 => ReadWorkshopPermissionsIndex(),
            185 => ReadWaveEncounterIndex(),
            186 => ReadAimAssistPoseDataIndex(),
            187 => ReadPhotoModeFeatureIndex(),
            188 => ReadChallengeIndex(),
            189 => ReadConditionFormIndex(),
            190 => ReadUnknownAUVFIndex(),
            191 => ReadLegendaryItemIndex(),
            192 => ReadEventQuestWidgetIndex(),
            _ => 0
        };
    }

    /// <summary>
    /// Writes a Form Index based on the specified Form Type.
    /// </summary>
    /// <param name="value">The form index value to write.</param>
    /// <param name="FormType">The Form Type byte value (0-192).</param>
    public void WriteFormIndexByType(uint value, byte FormType)
    {
        // Each case writes value in the width that the matching reader in ReadFormIndexByType
        // uses; a code with no case writes nothing.
        switch (FormType)
        {
            case 0: WriteNoneIndex(value); break;
            case 1: WriteHeaderIndex(value); break;
            case 2: WriteGroupIndex(value); break;
            case 3: WriteGameSettingIndex(value); break;
            case 4: WriteKeywordIndex(value); break;
            case 5: WriteEntitlementIndex(value); break;
            case 6: WriteConsumableEntitlementIndex(value); break;
            case 7: WriteCrateServiceEntitlementIndex(value); break;
            case 8: WriteEmoteCategoryIndex(value); break;
            case 9: WriteEmoteIndex(value); break;
            case 10: WriteAvatarIndex(value); break;
            case 11: WriteChallengePassRewardDataIndex(value); break;
            case 12: WriteLocationReferenceTypeIndex(value); break;
            case 13: WriteActionIndex(value); break;
            case 14: WriteTransformIndex(value); break;
            case 15: WriteComponentIndex(value); break;
            case 16: WriteTextureSetIndex(value); break;
            case 17: WriteMenuIconIndex(value); break;
            case 18: WriteGlobalIndex(value); break;
            case 19: WriteDamageTypeIndex(value); break;
            case 20: WriteClassIndex(value); break;
            case 21: WriteFactionIndex(value); break;
            case 22: WriteHeadPartIndex(value); break;
            case 23: WriteEyesIndex(value); break;
            case 24: WriteRaceIndex(value); break;
            case 25: WriteSoundMarkerIndex(value); break;
            case 26: WriteSoundEchoMarkerIndex(value); break;
            case 27: WriteAcousticSpaceIndex(value); break;
            case 28: WriteResourceIndex(value); break;
            case 29: WriteMagicEffectIndex(value); break;
            case 30: WriteScriptIndex(value); break;
            case 31: WriteLandscapeTextureIndex(value); break;
            case 32: WriteEnchantmentIndex(value); break;
            case 33: WriteSpellIndex(value); break;
            case 34: WriteScrollIndex(value); break;
            case 35: WriteActivatorIndex(value); break;
            case 36: WriteTalkingActivatorIndex(value); break;
            case 37: WriteCurveTableIndex(value); break;
            case 38: WriteArmorIndex(value); break;
            case 39: WriteBookIndex(value); break;
            case 40: WriteContainerIndex(value); break;
            case 41: WriteDoorIndex(value); break;
            case 42: WriteIngredientIndex(value); break;
            case 43: WriteLightIndex(value); break;
            case 44: WriteMiscItemIndex(value); break;
            case 45: WriteMiscItemSpawnerIndex(value); break;
            case 46: WriteMiscItemSpawnerInstanceIndex(value); break;
            case 47: WriteCurrencyIndex(value); break;
            case 48: WriteStaticIndex(value); break;
            case 49: WriteStaticCollectionIndex(value); break;
            case 50: WriteMovableStaticIndex(value); break;
            case 51: WriteGrassIndex(value); break;
            case 52: WriteTreeIndex(value); break;
            case 53: WriteFloraIndex(value); break;
            case 54: WriteFurnitureIndex(value); break;
            case 55: WriteWeaponIndex(value); break;
            case 56: WriteAmmunitionIndex(value); break;
            case 57: WriteNonPlayerCharacterIndex(value); break;
            case 58: WriteLeveledNPCIndex(value); break;
            case 59: WriteLeveledPackInIndex(value); break;
            case 60: WriteKeyIndex(value); break;
            case 61: WriteIngestibleIndex(value); break;
            case 62: WriteUtilityIndex(value); break;
            case 63: WriteIdleMarkerIndex(value); break;
            case 64: WriteHolotapeIndex(value); break;
            case 65: WriteProjectileIndex(value); break;
            case 66: WriteHazardIndex(value); break;
            case 67: WriteBendableSplineIndex(value); break;
            case 68: WriteSoulGemIndex(value); break;
            case 69: WriteTerminalIndex(value); break;
            case 70: WritePerkCardPackIndex(value); break;
            case 71: WritePowerArmorChasisIndex(value); break;
            case 72: WriteLeveledItemIndex(value); break;
            case 73: WriteWeatherIndex(value); break;
            case 74: WriteClimateIndex(value); break;
            case 75: WriteShaderParticleGeometryIndex(value); break;
            case 76: WriteVisualEffectIndex(value); break;
            case 77: WriteRegionIndex(value); break;
            case 78: WriteNavigationMeshInfoMapIndex(value); break;
            case 79: WriteCellIndex(value); break;
            case 80: WriteReferenceIndex(value); break;
            case 81: WritePlacedNPCIndex(value); break;
            case 82: WriteProjectileMissileIndex(value); break;
            case 83: WriteProjectileArrowIndex(value); break;
            case 84: WriteProjectileProjectileIndex(value); break;
            case 85: WriteProjectileBeamIndex(value); break;
            case 86: WriteProjectileFlameIndex(value); break;
            case 87: WriteProjectileConeVoiceIndex(value); break;
            case 88: WriteProjectileBarrierIndex(value); break;
            case 89: WriteProjectileHazardIndex(value); break;
            case 90: WriteWorldspaceIndex(value); break;
            case 91: WriteLandscapeIndex(value); break;
            case 92: WriteNavigationMeshIndex(value); break;
            case 93: WriteUnknownTLODIndex(value); break;
            case 94: WriteDialogTopicIndex(value); break;
            case 95: WriteDialogResponseIndex(value); break;
            case 96: WriteQuestIndex(value); break;
            case 97: WriteIdleAnimationIndex(value); break;
            case 98: WritePackageIndex(value); break;
            case 99: WriteCombatStyleIndex(value); break;
            case 100: WriteLoadScreenIndex(value); break;
            case 101: WriteLeveledSpellIndex(value); break;
            case 102: WriteAnimatedObjectIndex(value); break;
            case 103: WriteWaterIndex(value); break;
            case 104: WriteEffectShaderIndex(value); break;
            case 105: WriteUnknownTOFTIndex(value); break;
            case 106: WriteExplosionIndex(value); break;
            case 107: WriteDebrisIndex(value); break;
            case 108: WriteImageSpaceIndex(value); break;
            case 109: WriteImageSpaceAdapterIndex(value); break;
            case 110: WriteFormIDListIndex(value); break;
            case 111: WritePerkIndex(value); break;
            case 112: WritePerkCardIndex(value); break;
            case 113: WriteLeveledPerkCardIndex(value); break;
            case 114: WriteBodyPartDataIndex(value); break;
            case 115: WriteAddonNodeIndex(value); break;
            case 116: WriteActorValueInfoIndex(value); break;
            case 117: WriteCameraShotIndex(value); break;
            case 118: WriteCameraPathIndex(value); break;
            case 119: WriteVoiceTypeIndex(value); break;
            case 120: WriteMaterialTypeIndex(value); break;
            case 121: WriteImpactIndex(value); break;
            case 122: WriteImpactDataSetIndex(value); break;
            case 123: WriteArmorAddonIndex(value); break;
            case 124: WriteLocationIndex(value); break;
            case 125: WriteMessageIndex(value); break;
            case 126: WriteRagdollIndex(value); break;
            case 127: WriteDefaultObjectManagerIndex(value); break;
            case 128: WriteDefaultObjectIndex(value); break;
            case 129: WriteLightingTemplateIndex(value); break;
            case 130: WriteMusicTypeIndex(value); break;
            case 131: WriteFootstepIndex(value); break;
            case 132: WriteFootstepSetIndex(value); break;
            case 133: WriteStoryManagerBranchNodeIndex(value); break;
            case 134: WriteStoryManagerQuestNodeIndex(value); break;
            case 135: WriteStoryManagerEventNodeIndex(value); break;
            case 136: WriteDialogBranchIndex(value); break;
            case 137: WriteMusicTrackIndex(value); break;
            case 138: WriteDialogViewIndex(value); break;
            case 139: WriteWordofPowerIndex(value); break;
            case 140: WriteShoutIndex(value); break;
            case 141: WriteEquipTypeIndex(value); break;
            case 142: WriteRelationshipIndex(value); break;
            case 143: WriteSceneIndex(value); break;
            case 144: WriteAssociationTypeIndex(value); break;
            case 145: WriteOutfitIndex(value); break;
            case 146: WriteArtObjectIndex(value); break;
            case 147: WriteMaterialObjectIndex(value); break;
            case 148: WriteMovementTypeIndex(value); break;
            case 149: WriteSoundDescriptorIndex(value); break;
            case 150: WriteDualCastDataIndex(value); break;
            case 151: WriteSoundCategoryIndex(value); break;
            case 152: WriteSoundOutputModelIndex(value); break;
            case 153: WriteCollisionLayerIndex(value); break;
            case 154: WriteColorIndex(value); break;
            case 155: WriteReverbParametersIndex(value); break;
            case 156: WritePackInIndex(value); break;
            case 157: WriteReferenceGroupIndex(value); break;
            case 158: WriteAimModelIndex(value); break;
            case 159: WriteAimAssistModelIndex(value); break;
            case 160: WriteLayerIndex(value); break;
            case 161: WriteConstructibleObjectIndex(value); break;
            case 162: WriteObjectModificationIndex(value); break;
            case 163: WriteMaterialSwapIndex(value); break;
            case 164: WriteModelSwapIndex(value); break;
            case 165: WriteZoomIndex(value); break;
            case 166: WriteInstanceNamingRulesIndex(value); break;
            case 167: WriteSoundKeywordMappingIndex(value); break;
            case 168: WriteAudioEffectChainIndex(value); break;
            case 169: WriteSceneCollectionIndex(value); break;
            case 170: WriteAttractionRuleIndex(value); break;
            case 171: WriteSoundCategorySnapshotIndex(value); break;
            case 172: WriteAnimationSoundTagSetIndex(value); break;
            case 173: WriteNavigationMeshObstacleManagerIndex(value); break;
            case 174: WriteLensFlareIndex(value); break;
            case 175: WriteUnknownLSPRIndex(value); break;
            case 176: WriteObjectVisibilityManagerIndex(value); break;
            case 177: WriteUnknownDLYRIndex(value); break;
            case 178: WriteSnapTemplateNodeIndex(value); break;
            case 179: WriteSnapTemplateIndex(value); break;
            case 180: WriteGroundCoverIndex(value); break;
            case 181: WritePlayerReferenceIndex(value); break;
            case 182: WriteSpellThresholdDataIndex(value); break;
            case 183: WriteVolumetricLightingIndex(value); break;
            case 184: WriteWorkshopPermissionsIndex(value); break;
            case 185: WriteWaveEncounterIndex(value); break;
            case 186: WriteAimAssistPoseDataIndex(value); break;
            case 187: WritePhotoModeFeatureIndex(value); break;
            case 188: WriteChallengeIndex(value); break;
            case 189: WriteConditionFormIndex(value); break;
            case 190: WriteUnknownAUVFIndex(value); break;
            case 191: WriteLegendaryItemIndex(value); break;
            case 192: WriteEventQuestWidgetIndex(value); break;
        }
    }

    /// <summary>
    /// Each of these readers is ReadUInt with the width that Exponents.GetBitSizeForMaxValue
    /// returns for one FormIndexFloats entry, read in the order MSB selects. ReadUInt throws unless
    /// that width is between 1 and 32, and a short stream gives 0 with HasOverFlowed set.
    /// </summary>
    public uint ReadNoneIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.NoneFormIndex)); }
    public uint ReadHeaderIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.HeaderFormIndex)); }
    public uint ReadGroupIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.GroupFormIndex)); }
    public uint ReadGameSettingIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.GameSettingFormIndex)); }
    public uint ReadKeywordIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.KeywordFormIndex)); }
    public uint ReadEntitlementIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.EntitlementFormIndex)); }
    public uint ReadConsumableEntitlementIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ConsumableEntitlementFormIndex)); }
    public uint ReadCrateServiceEntitlementIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.CrateServiceEntitlementFormIndex)); }
    public uint ReadEmoteCategoryIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.EmoteCategoryFormIndex)); }
    public uint ReadEmoteIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.EmoteFormIndex)); }
    public uint ReadAvatarIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AvatarFormIndex)); }
    public uint ReadChallengePassRewardDataIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ChallengePassRewardDataFormIndex)); }
    public uint ReadLocationReferenceTypeIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LocationReferenceTypeFormIndex)); }
    public uint ReadActionIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ActionFormIndex)); }
    public uint ReadTransformIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.TransformFormIndex)); }
    public uint ReadComponentIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ComponentFormIndex)); }
    public uint ReadTextureSetIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.TextureSetFormIndex)); }
    public uint ReadMenuIconIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MenuIconFormIndex)); }
    public uint ReadGlobalIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.GlobalFormIndex)); }
    public uint ReadDamageTypeIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DamageTypeFormIndex)); }
    public uint ReadClassIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ClassFormIndex)); }
    public uint ReadFactionIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.FactionFormIndex)); }
    public uint ReadHeadPartIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.HeadPartFormIndex)); }
    public uint ReadEyesIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.EyesFormIndex)); }
    public uint ReadRaceIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.RaceFormIndex)); }
    public uint ReadSoundMarkerIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SoundMarkerFormIndex)); }
    public uint ReadSoundEchoMarkerIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SoundEchoMarkerFormIndex)); }
    public uint ReadAcousticSpaceIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AcousticSpaceFormIndex)); }
    public uint ReadResourceIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ResourceFormIndex)); }
    public uint ReadMagicEffectIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MagicEffectFormIndex)); }
    public uint ReadScriptIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ScriptFormIndex)); }
    public uint ReadLandscapeTextureIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LandscapeTextureFormIndex)); }
    public uint ReadEnchantmentIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.EnchantmentFormIndex)); }
    public uint ReadSpellIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SpellFormIndex)); }
    public uint ReadScrollIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ScrollFormIndex)); }
    public uint ReadActivatorIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ActivatorFormIndex)); }
    public uint ReadTalkingActivatorIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.TalkingActivatorFormIndex)); }
    public uint ReadCurveTableIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.CurveTableFormIndex)); }
    public uint ReadArmorIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ArmorFormIndex)); }
    public uint ReadBookIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.BookFormIndex)); }
    public uint ReadContainerIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ContainerFormIndex)); }
    public uint ReadDoorIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DoorFormIndex)); }
    public uint ReadIngredientIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.IngredientFormIndex)); }
    public uint ReadLightIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LightFormIndex)); }
    public uint ReadMiscItemIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MiscItemFormIndex)); }
    public uint ReadMiscItemSpawnerIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MiscItemSpawnerFormIndex)); }
    public uint ReadMiscItemSpawnerInstanceIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MiscItemSpawnerInstanceFormIndex)); }
    public uint ReadCurrencyIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.CurrencyFormIndex)); }
    public uint ReadStaticIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.StaticFormIndex)); }
    public uint ReadStaticCollectionIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.StaticCollectionFormIndex)); }
    public uint ReadMovableStaticIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MovableStaticFormIndex)); }
    public uint ReadGrassIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.GrassFormIndex)); }
    public uint ReadTreeIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.TreeFormIndex)); }
    public uint ReadFloraIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.FloraFormIndex)); }
    public uint ReadFurnitureIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.FurnitureFormIndex)); }
    public uint ReadWeaponIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.WeaponFormIndex)); }
    public uint ReadAmmunitionIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AmmunitionFormIndex)); }
    public uint ReadNonPlayerCharacterIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.NonPlayerCharacterFormIndex)); }
    public uint ReadLeveledNPCIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LeveledNPCFormIndex)); }
    public uint ReadLeveledPackInIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LeveledPackInFormIndex)); }
    public uint ReadKeyIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.KeyFormIndex)); }
    public uint ReadIngestibleIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.IngestibleFormIndex)); }
    public uint ReadUtilityIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.UtilityFormIndex)); }
    public uint ReadIdleMarkerIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.IdleMarkerFormIndex)); }
    public uint ReadHolotapeIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.HolotapeFormIndex)); }
    public uint ReadProjectileIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ProjectileFormIndex)); }
    public uint ReadHazardIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.HazardFormIndex)); }
    public uint ReadBendableSplineIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.BendableSplineFormIndex)); }
    public uint ReadSoulGemIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SoulGemFormIndex)); }
    public uint ReadTerminalIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.TerminalFormIndex)); }
    public uint ReadPerkCardPackIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.PerkCardPackFormIndex)); }
    public uint ReadPowerArmorChasisIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.PowerArmorChasisFormIndex)); }
    public uint ReadLeveledItemIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LeveledItemFormIndex)); }
    public uint ReadWeatherIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.WeatherFormIndex)); }
    public uint ReadClimateIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ClimateFormIndex)); }
    public uint ReadShaderParticleGeometryIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ShaderParticleGeometryFormIndex)); }
    public uint ReadVisualEffectIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.VisualEffectFormIndex)); }
    public uint ReadRegionIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.RegionFormIndex)); }
    public uint ReadNavigationMeshInfoMapIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.NavigationMeshInfoMapFormIndex)); }
    public uint ReadCellIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.CellFormIndex)); }
    public uint ReadReferenceIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ReferenceFormIndex)); }
    public uint ReadPlacedNPCIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.PlacedNPCFormIndex)); }
    public uint ReadProjectileMissileIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ProjectileMissileFormIndex)); }
    public uint ReadProjectileArrowIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ProjectileArrowFormIndex)); }
    public uint ReadProjectileProjectileIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ProjectileProjectileFormIndex)); }
    public uint ReadProjectileBeamIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ProjectileBeamFormIndex)); }
    public uint ReadProjectileFlameIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ProjectileFlameFormIndex)); }
    public uint ReadProjectileConeVoiceIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ProjectileConeVoiceFormIndex)); }
    public uint ReadProjectileBarrierIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ProjectileBarrierFormIndex)); }
    public uint ReadProjectileHazardIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ProjectileHazardFormIndex)); }
    public uint ReadWorldspaceIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.WorldspaceFormIndex)); }
    public uint ReadLandscapeIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LandscapeFormIndex)); }
    public uint ReadNavigationMeshIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.NavigationMeshFormIndex)); }
    public uint ReadUnknownTLODIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.UnknownTLODFormIndex)); }
    public uint ReadDialogTopicIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DialogTopicFormIndex)); }
    public uint ReadDialogResponseIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DialogResponseFormIndex)); }
    public uint ReadQuestIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.QuestFormIndex)); }
    public uint ReadIdleAnimationIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.IdleAnimationFormIndex)); }
    public uint ReadPackageIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.PackageFormIndex)); }
    public uint ReadCombatStyleIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.CombatStyleFormIndex)); }
    public uint ReadLoadScreenIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LoadScreenFormIndex)); }
    public uint ReadLeveledSpellIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LeveledSpellFormIndex)); }
    public uint ReadAnimatedObjectIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AnimatedObjectFormIndex)); }
    public uint ReadWaterIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.WaterFormIndex)); }
    public uint ReadEffectShaderIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.EffectShaderFormIndex)); }
    public uint ReadUnknownTOFTIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.UnknownTOFTFormIndex)); }
    public uint ReadExplosionIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ExplosionFormIndex)); }
    public uint ReadDebrisIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DebrisFormIndex)); }
    public uint ReadImageSpaceIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ImageSpaceFormIndex)); }
    public uint ReadImageSpaceAdapterIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ImageSpaceAdapterFormIndex)); }
    public uint ReadFormIDListIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.FormIDListFormIndex)); }
    public uint ReadPerkIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.PerkFormIndex)); }
    public uint ReadPerkCardIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.PerkCardFormIndex)); }
    public uint ReadLeveledPerkCardIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LeveledPerkCardFormIndex)); }
    public uint ReadBodyPartDataIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.BodyPartDataFormIndex)); }
    public uint ReadAddonNodeIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AddonNodeFormIndex)); }
    public uint ReadActorValueInfoIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ActorValueInfoFormIndex)); }
    public uint ReadCameraShotIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.CameraShotFormIndex)); }
    public uint ReadCameraPathIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.CameraPathFormIndex)); }
    public uint ReadVoiceTypeIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.VoiceTypeFormIndex)); }
    public uint ReadMaterialTypeIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MaterialTypeFormIndex)); }
    public uint ReadImpactIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ImpactFormIndex)); }
    public uint ReadImpactDataSetIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ImpactDataSetFormIndex)); }
    public uint ReadArmorAddonIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ArmorAddonFormIndex)); }
    public uint ReadLocationIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LocationFormIndex)); }
    public uint ReadMessageIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MessageFormIndex)); }
    public uint ReadRagdollIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.RagdollFormIndex)); }
    public uint ReadDefaultObjectManagerIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DefaultObjectManagerFormIndex)); }
    public uint ReadDefaultObjectIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DefaultObjectFormIndex)); }
    public uint ReadLightingTemplateIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LightingTemplateFormIndex)); }
    public uint ReadMusicTypeIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MusicTypeFormIndex)); }
    public uint ReadFootstepIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.FootstepFormIndex)); }
    public uint ReadFootstepSetIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.FootstepSetFormIndex)); }
    public uint ReadStoryManagerBranchNodeIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.StoryManagerBranchNodeFormIndex)); }
    public uint ReadStoryManagerQuestNodeIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.StoryManagerQuestNodeFormIndex)); }
    public uint ReadStoryManagerEventNodeIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.StoryManagerEventNodeFormIndex)); }
    public uint ReadDialogBranchIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DialogBranchFormIndex)); }
    public uint ReadMusicTrackIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MusicTrackFormIndex)); }
    public uint ReadDialogViewIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DialogViewFormIndex)); }
    public uint ReadWordofPowerIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.WordofPowerFormIndex)); }
    public uint ReadShoutIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ShoutFormIndex)); }
    public uint ReadEquipTypeIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.EquipTypeFormIndex)); }
    public uint ReadRelationshipIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.RelationshipFormIndex)); }
    public uint ReadSceneIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SceneFormIndex)); }
    public uint ReadAssociationTypeIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AssociationTypeFormIndex)); }
    public uint ReadOutfitIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.OutfitFormIndex)); }
    public uint ReadArtObjectIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ArtObjectFormIndex)); }
    public uint ReadMaterialObjectIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MaterialObjectFormIndex)); }
    public uint ReadMovementTypeIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MovementTypeFormIndex)); }
    public uint ReadSoundDescriptorIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SoundDescriptorFormIndex)); }
    public uint ReadDualCastDataIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DualCastDataFormIndex)); }
    public uint ReadSoundCategoryIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SoundCategoryFormIndex)); }
    public uint ReadSoundOutputModelIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SoundOutputModelFormIndex)); }
    public uint ReadCollisionLayerIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.CollisionLayerFormIndex)); }
    public uint ReadColorIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ColorFormIndex)); }
    public uint ReadReverbParametersIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ReverbParametersFormIndex)); }
    public uint ReadPackInIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.PackInFormIndex)); }
    public uint ReadReferenceGroupIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ReferenceGroupFormIndex)); }
    public uint ReadAimModelIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AimModelFormIndex)); }
    public uint ReadAimAssistModelIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AimAssistModelFormIndex)); }
    public uint ReadLayerIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LayerFormIndex)); }
    public uint ReadConstructibleObjectIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ConstructibleObjectFormIndex)); }
    public uint ReadObjectModificationIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ObjectModificationFormIndex)); }
    public uint ReadMaterialSwapIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MaterialSwapFormIndex)); }
    public uint ReadModelSwapIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ModelSwapFormIndex)); }
    public uint ReadZoomIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ZoomFormIndex)); }
    public uint ReadInstanceNamingRulesIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.InstanceNamingRulesFormIndex)); }
    public uint ReadSoundKeywordMappingIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SoundKeywordMappingFormIndex)); }
    public uint ReadAudioEffectChainIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AudioEffectChainFormIndex)); }
    public uint ReadSceneCollectionIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SceneCollectionFormIndex)); }
    public uint ReadAttractionRuleIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AttractionRuleFormIndex)); }
    public uint ReadSoundCategorySnapshotIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SoundCategorySnapshotFormIndex)); }
    public uint ReadAnimationSoundTagSetIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AnimationSoundTagSetFormIndex)); }
    public uint ReadNavigationMeshObstacleManagerIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.NavigationMeshObstacleManagerFormIndex)); }
    public uint ReadLensFlareIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LensFlareFormIndex)); }
    public uint ReadUnknownLSPRIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.UnknownLSPRFormIndex)); }
    public uint ReadObjectVisibilityManagerIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ObjectVisibilityManagerFormIndex)); }
    public uint ReadUnknownDLYRIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.UnknownDLYRFormIndex)); }
    public uint ReadSnapTemplateNodeIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SnapTemplateNodeFormIndex)); }
    public uint ReadSnapTemplateIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SnapTemplateFormIndex)); }
    public uint ReadGroundCoverIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.GroundCoverFormIndex)); }
    public uint ReadPlayerReferenceIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.PlayerReferenceFormIndex)); }
    public uint ReadSpellThresholdDataIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SpellThresholdDataFormIndex)); }
    public uint ReadVolumetricLightingIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.VolumetricLightingFormIndex)); }
    public uint ReadWorkshopPermissionsIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.WorkshopPermissionsFormIndex)); }
    public uint ReadWaveEncounterIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.WaveEncounterFormIndex)); }
    public uint ReadAimAssistPoseDataIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AimAssistPoseDataFormIndex)); }
    public uint ReadPhotoModeFeatureIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.PhotoModeFeatureFormIndex)); }
    public uint ReadChallengeIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ChallengeFormIndex)); }
    public uint ReadConditionFormIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ConditionFormFormIndex)); }
    public uint ReadUnknownAUVFIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.UnknownAUVFFormIndex)); }
    public uint ReadLegendaryItemIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LegendaryItemFormIndex)); }
    /// <summary>
    /// Code 192, the highest code either dispatcher handles, follows the same pattern as the
    /// readers above.
    /// </summary>
    public uint ReadEventQuestWidgetIndex() { return ReadUInt(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.EventQuestWidgetFormIndex)); }

    /// <summary>
    /// Info for writing a length before the string.
    /// </summary>
    public enum LengthInfoType
    {
        /// <summary>
        /// Ushort is the first member, so its value is 0, the default for the type and for
        /// WriteString's lengthType.
        /// </summary>
        Ushort,
        Short,
        Uint,
        Int,
        Byte,
        /// <summary>
        /// UseU16 and ToSerializedString share Ushort's value, so they cannot be told apart at run
        /// time and always produce the 16-bit unsigned prefix.
        /// </summary>
        UseU16 = Ushort,
        ToSerializedString = Ushort,
    }

    /// <summary>
    /// Writes a number of bits taken from the given bytes at the current stream position.
    /// </summary>
    /// <param name="data">The source bytes</param>
    /// <param name="length">The number of bits, or of bytes if isBytes is set</param>
    public void WriteBytes(Span<byte> data, long length, bool isBytes = false)
    {
        // length counts bits unless isBytes is set, as in ReadBytes.
        if (isBytes)
            length = length * 8;

        // Walks the source one byte at a time, taking its bits lowest first under LSB or highest
        // first under MSB, the mirror of ReadBytes. A count that is not a multiple of 8 uses only
        // the first bits of the last byte: 3 bits take bits 0 to 2 under LSB and bits 7 to 5 under
        // MSB. data must hold at least length / 8, rounded up, bytes.
        var dataPos = 0;
        long i = 0;
        while (i < length)
        {
            for (var j = 0; j < 8 && i < length; ++i, ++j)
            {
                byte bt;
                if (!MSB)
                    bt = (byte)((data[dataPos] >> j) & 0x01);
                else
                    bt = (byte)((data[dataPos] >> (7 - j)) & 0x01);

                WriteBit(bt);
            }

            // Moves to the next source byte after each group of 8 bits.
            dataPos++;
        }
    }

    public void WriteBytes(byte[] data, bool isBytes = true)
    {
        // isBytes defaults to true here, unlike the span overload, so this writes the whole array.
        // With false it writes data.Length bits, so a 3-byte array writes 3 bits from its first
        // byte.
        var bitCount = data.Length;
        if (isBytes)
            bitCount = bitCount * 8;
        int currentByte = 0;
        var bitsWritten = 0L;

        while (bitsWritten < bitCount)
        {
            // Uses the same bit selection as the span overload.
            for (var i = 0; i < 8 && bitsWritten < bitCount; bitsWritten++, i++)
            {
                byte bt;
                if (!MSB)
                    bt = (byte)((data[currentByte] >> i) & 0x01);
                else
                    bt = (byte)((data[currentByte] >> (7 - i)) & 0x01);
                WriteBit(bt);
            }
            currentByte++;
        }
    }

    /// <summary>
    /// Writes a byte to the stream.
    /// </summary>
    public void WriteByte(byte value)
    {
        // The span views the parameter itself, so no array is allocated; 8 bits are written in the
        // order MSB selects.
        WriteBytes(new Span<byte>(ref value), 8);
    }

    public void WriteByte(byte value, int bits)
    {
        // A narrow write takes the low bits of value under LSB and the high bits under MSB,
        // matching ReadByte(bits). Writing 0xA0 with 3 bits under MSB puts out 1, 0, 1.
        WriteBytes(new Span<byte>(ref value), bits);
    }

    public void WriteSByte(sbyte value)
    {
        // Reinterprets as two's complement, so -1 is written as 0xFF.
        WriteByte((byte)value);
    }

    public void WriteSByte(sbyte value, int bits)
    {
        // Copied to a local so the span has a variable to point at; narrow widths follow
        // WriteByte's rule.
        byte by = (byte)value;
        WriteBytes(new Span<byte>(ref by), bits);
    }

    /// <summary>
    /// Writes a bool to the stream as a single byte (8 bits).
    /// </summary>
    public void WriteBool(bool value)
    {
        // One full byte, 1 for true and 0 for false; ReadBool treats any nonzero byte as true.
        byte a = (byte)(value ? 1 : 0);
        WriteBytes(new Span<byte>(ref a), 8);
    }

    public void WriteChar(char value)
    {
        // Writes only as many bytes as the char actually encodes to, which is what ReadChar
        // consumes.
        var bytes = Encoding.GetBytes(new[] { value }, 0, 1);
        // With a byte array and an int, the call binds to the span overload, so the second
        // argument is a bit count covering every encoded byte.
        WriteBytes(bytes, bytes.Length * 8);
    }

    public void WriteString(string value, bool withLengthInfo = false, LengthInfoType lengthType = LengthInfoType.Ushort)
    {
        // A null string is written as an empty one, so with length info a zero prefix goes out.
        value ??= string.Empty;
        // The prefix counts encoded bytes, not characters: "héllo" is 6 bytes in UTF-8.
        var chars = Encoding.GetBytes(value);

        if (withLengthInfo)
        {
            // The prefix is written at the current bit position, and ByteAlign runs only
            // afterwards, so padding may sit between the prefix and the text.
            // ReadBitMsgStringWithLengthInfo mirrors this for the 16-bit form.
            switch (lengthType)
            {
                case LengthInfoType.Byte:
                    // The casts truncate, so a 300-byte string with a Byte prefix records 44.
                    WriteByte((byte)chars.Length);
                    break;

                case LengthInfoType.Int:
                    WriteInt32(chars.Length);
                    break;

                case LengthInfoType.Short:
                    WriteInt16((short)chars.Length);
                    break;

                case LengthInfoType.Uint:
                    WriteUInt32((uint)chars.Length);
                    break;

                case LengthInfoType.Ushort:
                    WriteUInt16((ushort)chars.Length);
                    break;
            }
        }
        ByteAlign();
        // Binds to the span overload with a bit count and writes all encoded bytes.
        WriteBytes(chars, chars.Length * 8);
    }

    public void WriteString(string value)
    {
        // The int argument selects the fixed-length overload with maxLength set to value.Length, a
        // UTF-16 char count. When the encoding needs more bytes than that, as "é" does in UTF-8,
        // the field is still that many bytes and the rest of the encoding is left out.
        WriteString(value, value.Length);
    }

    public void WriteString(string value, int maxLength = 0)
    {
        // maxLength 0 means use the string's encoded byte length. The field is exactly maxLength bytes,
        // truncated or zero-padded. No terminator is written when the string fills the field, and
        // the field is not byte-aligned first.
        if (maxLength == 0)
            maxLength = Encoding.GetByteCount(value);

        // Convert string to bytes
        var valueBytes = Encoding.GetBytes(value);

        // Determine how many bytes to write (cap at maxLength)
        int bytesToWrite = Math.Min(valueBytes.Length, maxLength);

        // Create a byte array with exactly maxLength bytes, zero-filled by default
        Span<byte> buffer = stackalloc byte[maxLength];

        // Copy the actual string bytes to the front of the buffer
        valueBytes.AsSpan(0, bytesToWrite).CopyTo(buffer);

        // Non-allocating zero-fill of remaining space
        buffer[bytesToWrite..].Clear();

        // Write the exact number of bytes we need (not more)
        WriteBytes(buffer[..maxLength], maxLength, true);
    }

    public void WriteBitMsgString(string value)
    {
        // ASCII bytes, with '?' for other characters, then a zero, written from the current bit
        // position without aligning.
        var val = System.Text.Encoding.ASCII.GetBytes(value);
        WriteBytes(val, true);
        WriteByte(0);
    }

    public void WriteInt16(short value)
    {
        // Lowest byte first, each byte through WriteByte: 0x1234 goes out as 0x34 then 0x12, and
        // -2 as 0xFE then 0xFF.
        WriteByte((byte)value);
        WriteByte((byte)(value >> 8));
    }

    public void WriteInt24(Int24 value)
    {
        // Three bytes, lowest first, relying on Int24's conversion and shift operators.
        WriteByte((byte)value);
        WriteByte((byte)(value >> 8));
        WriteByte((byte)(value >> 16));
    }

    public void WriteInt32(int value)
    {
        // Four bytes, lowest first: 0x11223344 goes out as 44 33 22 11, which ReadInt32 under LSB
        // rebuilds.
        WriteByte((byte)value);
        WriteByte((byte)(value >> 8));
        WriteByte((byte)(value >> 16));
        WriteByte((byte)(value >> 24));
    }

    public void WriteInt48(Int48 value)
    {
        // Six bytes, lowest first, through Int48's operators.
        WriteByte((byte)value);
        WriteByte((byte)(value >> 8));
        WriteByte((byte)(value >> 16));
        WriteByte((byte)(value >> 24));
        WriteByte((byte)(value >> 32));
        WriteByte((byte)(value >> 40));
    }

    public void WriteInt64(long value)
    {
        // Eight bytes, lowest first. Shifting the long is arithmetic, but the byte cast keeps only
        // the low 8 bits, so negative values come out as two's complement bytes.
        WriteByte((byte)(value >> 0));
        WriteByte((byte)(value >> 8));
        WriteByte((byte)(value >> 16));
        WriteByte((byte)(value >> 24));
        WriteByte((byte)(value >> 32));
        WriteByte((byte)(value >> 40));
        WriteByte((byte)(value >> 48));
        WriteByte((byte)(value >> 56));
    }

    public void WriteFloat(float value)
    {
        // Writes the float's raw IEEE 754 bits, lowest byte first, so 1.0f goes out as 00 00 80
        // 3F; ReadFloat reinterprets them back.
        var fb = BitConverter.SingleToInt32Bits(value);
        WriteByte((byte)fb);
        WriteByte((byte)(fb >> 8));
        WriteByte((byte)(fb >> 16));
        WriteByte((byte)(fb >> 24));
    }

    public void WriteUInt16(ushort value)
    {
        // Two bytes, lowest first.
        WriteByte((byte)value);
        WriteByte((byte)(value >> 8));
    }

    public void WriteUInt24(UInt24 value)
    {
        // Three bytes, lowest first, through UInt24's operators.
        WriteByte((byte)value);
        WriteByte((byte)(value >> 8));
        WriteByte((byte)(value >> 16));
    }

    public void WriteUInt32(uint value)
    {
        // Four bytes, lowest first.
        WriteByte((byte)value);
        WriteByte((byte)(value >> 8));
        WriteByte((byte)(value >> 16));
        WriteByte((byte)(value >> 24));
    }

    public void WriteUInt128(UInt128 value)
    {
        // Sixteen bytes, lowest first. Each shift moves the wanted byte to the bottom, and the
        // byte cast keeps only those 8 bits.
        for (var i = 0; i < 16; i++)
            WriteByte((byte)(value >> (i * 8)));
    }

    public void WriteInt(int value, int bitLength)
    {
        // A negative value sign-extends into the ulong, so its low bits are two's complement: -1
        // in 4 bits writes 1111, which ReadInt16(4) turns back into -1.
        WriteDynamicBits((ulong)value, bitLength);
    }

    public void WriteInt(long value, int bitLength)
    {
        // Same sign extension for a long value.
        WriteDynamicBits((ulong)value, bitLength);
    }

    public void WriteUInt(uint value, int bitLength)
    {
        // The uint widens to ulong with zeros above, so no sign handling is involved.
        WriteDynamicBits(value, bitLength);
    }

    private void WriteDynamicBits(ulong value, int bitCount)
    {
        // Under MSB the field's top bit, bitCount - 1, goes first; under LSB bit 0 goes first.
        // These are the orders ReadUInt, ReadULong and ReadInt16 read in, so 6 in 3 bits is
        // written 1, 1, 0 under MSB and 0, 1, 1 under LSB. Bits above bitCount are dropped, so 9
        // in 3 bits writes 1.
        if (MSB)
        {
            for (var i = bitCount - 1; i >= 0; i--)
            {
                WriteBit((Bit)((value >> i) & 0x01));
            }
        }
        else // LSB
        {
            for (var i = 0; i < bitCount; i++)
            {
                WriteBit((Bit)((value >> i) & 0x01));
            }
        }
    }

    public void WriteUInt(ulong value, int bitLength)
    {
        // Same as the uint overload, with room for widths up to 64.
        WriteDynamicBits(value, bitLength);
    }

    public void WriteUInt48(UInt48 value)
    {
        // BitConverter.GetBytes follows the machine's byte order and returns 8 bytes. The bit
        // count 48 writes the first six, which on a little-endian machine are the low six bytes.
        WriteBytes(BitConverter.GetBytes((ulong)value), 48);
    }

    public void WriteUInt64(ulong value)
    {
        // Writes all 8 bytes of the machine-order array; on a little-endian machine this is lowest
        // byte first, like WriteInt64.
        WriteBytes(BitConverter.GetBytes(value), 64);
    }

    public void WritePackedFloat(float Value, float mult, int bitLength, int minClamp, int maxClamp)
    {
        // Scales, truncates toward zero, clamps to the given range, then writes the low bitLength
        // bits of the two's complement result. ReadPackedFloat and ReadPackedFloatUnsigned
        // multiply by their own mult, so a writer and reader use reciprocal values: 2.5 written
        // with mult 10 becomes 25, and reading with 0.1 gives 2.5.
        var b = Math.Clamp((int)(Value * mult), minClamp, maxClamp);
        WriteDynamicBits((ulong)b, bitLength);
    }

    public void WriteEnum<T>(T value) where T : struct, IComparable
    {
        // The width is the marshalled size of T, or of its underlying type for an enum, in bits.
        var size = typeof(T).IsEnum ? Marshal.SizeOf(Enum.GetUnderlyingType(typeof(T))) : Marshal.SizeOf<T>();
        // The width matches ReadEnum's choice, so a ushort-backed enum is written in 16 bits.
        WriteEnum(value, size * 8);
    }

    public void WriteEnum<T>(T value, int bitCount) where T : struct, IComparable
    {
        // Convert.ToUInt64 takes the enum's numeric value, and WriteDynamicBits then keeps its low
        // bitCount bits.
        ulong val = Convert.ToUInt64(value);
        WriteDynamicBits(val, bitCount);
    }

    /// <summary>
    /// Each writer is WriteUInt with the width its matching reader uses. WriteDynamicBits drops
    /// value bits above that width, so an index too large for its type is written with its high
    /// bits lost.
    /// </summary>
    public void WriteNoneIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.NoneFormIndex)); }
    public void WriteHeaderIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.HeaderFormIndex)); }
    public void WriteGroupIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.GroupFormIndex)); }
    public void WriteGameSettingIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.GameSettingFormIndex)); }
    public void WriteKeywordIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.KeywordFormIndex)); }
    public void WriteEntitlementIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.EntitlementFormIndex)); }
    public void WriteConsumableEntitlementIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ConsumableEntitlementFormIndex)); }
    public void WriteCrateServiceEntitlementIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.CrateServiceEntitlementFormIndex)); }
    public void WriteEmoteCategoryIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.EmoteCategoryFormIndex)); }
    public void WriteEmoteIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.EmoteFormIndex)); }
    public void WriteAvatarIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AvatarFormIndex)); }
    public void WriteChallengePassRewardDataIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ChallengePassRewardDataFormIndex)); }
    public void WriteLocationReferenceTypeIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LocationReferenceTypeFormIndex)); }
    public void WriteActionIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ActionFormIndex)); }
    public void WriteTransformIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.TransformFormIndex)); }
    public void WriteComponentIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ComponentFormIndex)); }
    public void WriteTextureSetIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.TextureSetFormIndex)); }
    public void WriteMenuIconIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MenuIconFormIndex)); }
    public void WriteGlobalIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.GlobalFormIndex)); }
    public void WriteDamageTypeIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DamageTypeFormIndex)); }
    public void WriteClassIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ClassFormIndex)); }
    public void WriteFactionIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.FactionFormIndex)); }
    public void WriteHeadPartIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.HeadPartFormIndex)); }
    public void WriteEyesIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.EyesFormIndex)); }
    public void WriteRaceIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.RaceFormIndex)); }
    public void WriteSoundMarkerIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SoundMarkerFormIndex)); }
    public void WriteSoundEchoMarkerIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SoundEchoMarkerFormIndex)); }
    public void WriteAcousticSpaceIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AcousticSpaceFormIndex)); }
    public void WriteResourceIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ResourceFormIndex)); }
    public void WriteMagicEffectIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MagicEffectFormIndex)); }
    public void WriteScriptIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ScriptFormIndex)); }
    public void WriteLandscapeTextureIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LandscapeTextureFormIndex)); }
    public void WriteEnchantmentIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.EnchantmentFormIndex)); }
    public void WriteSpellIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SpellFormIndex)); }
    public void WriteScrollIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ScrollFormIndex)); }
    public void WriteActivatorIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ActivatorFormIndex)); }
    public void WriteTalkingActivatorIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.TalkingActivatorFormIndex)); }
    public void WriteCurveTableIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.CurveTableFormIndex)); }
    public void WriteArmorIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ArmorFormIndex)); }
    public void WriteBookIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.BookFormIndex)); }
    public void WriteContainerIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ContainerFormIndex)); }
    public void WriteDoorIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DoorFormIndex)); }
    public void WriteIngredientIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.IngredientFormIndex)); }
    public void WriteLightIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LightFormIndex)); }
    public void WriteMiscItemIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MiscItemFormIndex)); }
    public void WriteMiscItemSpawnerIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MiscItemSpawnerFormIndex)); }
    public void WriteMiscItemSpawnerInstanceIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MiscItemSpawnerInstanceFormIndex)); }
    public void WriteCurrencyIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.CurrencyFormIndex)); }
    public void WriteStaticIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.StaticFormIndex)); }
    public void WriteStaticCollectionIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.StaticCollectionFormIndex)); }
    public void WriteMovableStaticIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MovableStaticFormIndex)); }
    public void WriteGrassIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.GrassFormIndex)); }
    public void WriteTreeIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.TreeFormIndex)); }
    public void WriteFloraIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.FloraFormIndex)); }
    public void WriteFurnitureIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.FurnitureFormIndex)); }
    public void WriteWeaponIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.WeaponFormIndex)); }
    public void WriteAmmunitionIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AmmunitionFormIndex)); }
    public void WriteNonPlayerCharacterIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.NonPlayerCharacterFormIndex)); }
    public void WriteLeveledNPCIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LeveledNPCFormIndex)); }
    public void WriteLeveledPackInIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LeveledPackInFormIndex)); }
    public void WriteKeyIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.KeyFormIndex)); }
    public void WriteIngestibleIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.IngestibleFormIndex)); }
    public void WriteUtilityIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.UtilityFormIndex)); }
    public void WriteIdleMarkerIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.IdleMarkerFormIndex)); }
    public void WriteHolotapeIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.HolotapeFormIndex)); }
    public void WriteProjectileIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ProjectileFormIndex)); }
    public void WriteHazardIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.HazardFormIndex)); }
    public void WriteBendableSplineIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.BendableSplineFormIndex)); }
    public void WriteSoulGemIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SoulGemFormIndex)); }
    public void WriteTerminalIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.TerminalFormIndex)); }
    public void WritePerkCardPackIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.PerkCardPackFormIndex)); }
    public void WritePowerArmorChasisIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.PowerArmorChasisFormIndex)); }
    public void WriteLeveledItemIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LeveledItemFormIndex)); }
    public void WriteWeatherIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.WeatherFormIndex)); }
    public void WriteClimateIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ClimateFormIndex)); }
    public void WriteShaderParticleGeometryIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ShaderParticleGeometryFormIndex)); }
    public void WriteVisualEffectIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.VisualEffectFormIndex)); }
    public void WriteRegionIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.RegionFormIndex)); }
    public void WriteNavigationMeshInfoMapIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.NavigationMeshInfoMapFormIndex)); }
    public void WriteCellIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.CellFormIndex)); }
    public void WriteReferenceIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ReferenceFormIndex)); }
    public void WritePlacedNPCIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.PlacedNPCFormIndex)); }
    public void WriteProjectileMissileIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ProjectileMissileFormIndex)); }
    public void WriteProjectileArrowIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ProjectileArrowFormIndex)); }
    public void WriteProjectileProjectileIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ProjectileProjectileFormIndex)); }
    public void WriteProjectileBeamIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ProjectileBeamFormIndex)); }
    public void WriteProjectileFlameIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ProjectileFlameFormIndex)); }
    public void WriteProjectileConeVoiceIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ProjectileConeVoiceFormIndex)); }
    public void WriteProjectileBarrierIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ProjectileBarrierFormIndex)); }
    public void WriteProjectileHazardIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ProjectileHazardFormIndex)); }
    public void WriteWorldspaceIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.WorldspaceFormIndex)); }
    public void WriteLandscapeIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LandscapeFormIndex)); }
    public void WriteNavigationMeshIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.NavigationMeshFormIndex)); }
    public void WriteUnknownTLODIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.UnknownTLODFormIndex)); }
    public void WriteDialogTopicIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DialogTopicFormIndex)); }
    public void WriteDialogResponseIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DialogResponseFormIndex)); }
    public void WriteQuestIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.QuestFormIndex)); }
    public void WriteIdleAnimationIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.IdleAnimationFormIndex)); }
    public void WritePackageIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.PackageFormIndex)); }
    public void WriteCombatStyleIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.CombatStyleFormIndex)); }
    public void WriteLoadScreenIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LoadScreenFormIndex)); }
    public void WriteLeveledSpellIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LeveledSpellFormIndex)); }
    public void WriteAnimatedObjectIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AnimatedObjectFormIndex)); }
    public void WriteWaterIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.WaterFormIndex)); }
    public void WriteEffectShaderIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.EffectShaderFormIndex)); }
    public void WriteUnknownTOFTIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.UnknownTOFTFormIndex)); }
    public void WriteExplosionIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ExplosionFormIndex)); }
    public void WriteDebrisIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DebrisFormIndex)); }
    public void WriteImageSpaceIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ImageSpaceFormIndex)); }
    public void WriteImageSpaceAdapterIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ImageSpaceAdapterFormIndex)); }
    public void WriteFormIDListIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.FormIDListFormIndex)); }
    public void WritePerkIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.PerkFormIndex)); }
    public void WritePerkCardIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.PerkCardFormIndex)); }
    public void WriteLeveledPerkCardIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LeveledPerkCardFormIndex)); }
    public void WriteBodyPartDataIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.BodyPartDataFormIndex)); }
    public void WriteAddonNodeIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AddonNodeFormIndex)); }
    public void WriteActorValueInfoIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ActorValueInfoFormIndex)); }
    public void WriteCameraShotIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.CameraShotFormIndex)); }
    public void WriteCameraPathIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.CameraPathFormIndex)); }
    public void WriteVoiceTypeIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.VoiceTypeFormIndex)); }
    public void WriteMaterialTypeIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MaterialTypeFormIndex)); }
    public void WriteImpactIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ImpactFormIndex)); }
    public void WriteImpactDataSetIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ImpactDataSetFormIndex)); }
    public void WriteArmorAddonIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ArmorAddonFormIndex)); }
    public void WriteLocationIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LocationFormIndex)); }
    public void WriteMessageIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MessageFormIndex)); }
    public void WriteRagdollIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.RagdollFormIndex)); }
    public void WriteDefaultObjectManagerIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DefaultObjectManagerFormIndex)); }
    public void WriteDefaultObjectIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DefaultObjectFormIndex)); }
    public void WriteLightingTemplateIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LightingTemplateFormIndex)); }
    public void WriteMusicTypeIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MusicTypeFormIndex)); }
    public void WriteFootstepIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.FootstepFormIndex)); }
    public void WriteFootstepSetIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.FootstepSetFormIndex)); }
    public void WriteStoryManagerBranchNodeIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.StoryManagerBranchNodeFormIndex)); }
    public void WriteStoryManagerQuestNodeIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.StoryManagerQuestNodeFormIndex)); }
    public void WriteStoryManagerEventNodeIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.StoryManagerEventNodeFormIndex)); }
    public void WriteDialogBranchIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DialogBranchFormIndex)); }
    public void WriteMusicTrackIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MusicTrackFormIndex)); }
    public void WriteDialogViewIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DialogViewFormIndex)); }
    public void WriteWordofPowerIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.WordofPowerFormIndex)); }
    public void WriteShoutIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ShoutFormIndex)); }
    public void WriteEquipTypeIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.EquipTypeFormIndex)); }
    public void WriteRelationshipIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.RelationshipFormIndex)); }
    public void WriteSceneIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SceneFormIndex)); }
    public void WriteAssociationTypeIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AssociationTypeFormIndex)); }
    public void WriteOutfitIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.OutfitFormIndex)); }
    public void WriteArtObjectIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ArtObjectFormIndex)); }
    public void WriteMaterialObjectIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MaterialObjectFormIndex)); }
    public void WriteMovementTypeIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MovementTypeFormIndex)); }
    public void WriteSoundDescriptorIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SoundDescriptorFormIndex)); }
    public void WriteDualCastDataIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.DualCastDataFormIndex)); }
    public void WriteSoundCategoryIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SoundCategoryFormIndex)); }
    public void WriteSoundOutputModelIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SoundOutputModelFormIndex)); }
    public void WriteCollisionLayerIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.CollisionLayerFormIndex)); }
    public void WriteColorIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ColorFormIndex)); }
    public void WriteReverbParametersIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ReverbParametersFormIndex)); }
    public void WritePackInIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.PackInFormIndex)); }
    public void WriteReferenceGroupIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ReferenceGroupFormIndex)); }
    public void WriteAimModelIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AimModelFormIndex)); }
    public void WriteAimAssistModelIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AimAssistModelFormIndex)); }
    public void WriteLayerIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LayerFormIndex)); }
    public void WriteConstructibleObjectIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ConstructibleObjectFormIndex)); }
    public void WriteObjectModificationIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ObjectModificationFormIndex)); }
    public void WriteMaterialSwapIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.MaterialSwapFormIndex)); }
    public void WriteModelSwapIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ModelSwapFormIndex)); }
    public void WriteZoomIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ZoomFormIndex)); }
    public void WriteInstanceNamingRulesIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.InstanceNamingRulesFormIndex)); }
    public void WriteSoundKeywordMappingIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SoundKeywordMappingFormIndex)); }
    public void WriteAudioEffectChainIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AudioEffectChainFormIndex)); }
    public void WriteSceneCollectionIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SceneCollectionFormIndex)); }
    public void WriteAttractionRuleIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AttractionRuleFormIndex)); }
    public void WriteSoundCategorySnapshotIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SoundCategorySnapshotFormIndex)); }
    public void WriteAnimationSoundTagSetIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AnimationSoundTagSetFormIndex)); }
    public void WriteNavigationMeshObstacleManagerIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.NavigationMeshObstacleManagerFormIndex)); }
    public void WriteLensFlareIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LensFlareFormIndex)); }
    public void WriteUnknownLSPRIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.UnknownLSPRFormIndex)); }
    public void WriteObjectVisibilityManagerIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ObjectVisibilityManagerFormIndex)); }
    public void WriteUnknownDLYRIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.UnknownDLYRFormIndex)); }
    public void WriteSnapTemplateNodeIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SnapTemplateNodeFormIndex)); }
    public void WriteSnapTemplateIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SnapTemplateFormIndex)); }
    public void WriteGroundCoverIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.GroundCoverFormIndex)); }
    public void WritePlayerReferenceIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.PlayerReferenceFormIndex)); }
    public void WriteSpellThresholdDataIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.SpellThresholdDataFormIndex)); }
    public void WriteVolumetricLightingIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.VolumetricLightingFormIndex)); }
    public void WriteWorkshopPermissionsIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.WorkshopPermissionsFormIndex)); }
    public void WriteWaveEncounterIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.WaveEncounterFormIndex)); }
    public void WriteAimAssistPoseDataIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.AimAssistPoseDataFormIndex)); }
    public void WritePhotoModeFeatureIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.PhotoModeFeatureFormIndex)); }
    public void WriteChallengeIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ChallengeFormIndex)); }
    public void WriteConditionFormIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.ConditionFormFormIndex)); }
    public void WriteUnknownAUVFIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.UnknownAUVFFormIndex)); }
    public void WriteLegendaryItemIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.LegendaryItemFormIndex)); }
    /// <summary>
    /// Code 192, the highest code WriteFormIndexByType handles, follows the same pattern as the
    /// writers above.
    /// </summary>
    public void WriteEventQuestWidgetIndex(uint value) { WriteUInt(value, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(FormIndexFloats.EventQuestWidgetFormIndex)); }

    public bool Ensure(int bits)
    {
        // Zero or negative requests always fit.
        if (bits <= 0) return true;
        // Only tests and reads nothing: at Position 10 in a 2-byte stream, 6 bits fit and 7 do
        // not. On a growable stream BitLength counts capacity, not the data written.
        return Position + bits <= BitLength;
    }

    public bool EnsureBytes(int byteCount)
    {
        if (byteCount <= 0) return true;
        // The byte count is widened to long and shifted by 3, which multiplies it by 8, so 3 bytes
        // test 24 bits.
        return Position + ((long)byteCount << 3) <= BitLength;
    }
}
