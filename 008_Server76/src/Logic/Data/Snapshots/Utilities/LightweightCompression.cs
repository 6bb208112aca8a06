/*
 * Compresses and decompresses bytes with LZW, using codes that start at 9 bits and widen as the
 * dictionary fills. A Start overload sets up the shared dictionary, bit accumulator and buffers
 * for one direction. Encoding then goes through WriteByte and is flushed by End, while decoding
 * pulls bytes through ReadByte, which calls DecompressBlock on demand. Codes below 256 are single
 * bytes, and each later code pairs a prefix code with a final byte, found through hashed chains.
 * Both directions widen and reset the dictionary at the same points, which keeps them in step.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;

namespace Server76.Logic.Data.Snapshots.Utilities;

public class LightweightCompression
{
    /// <summary>
    /// 32768 bytes; Compress uses one less as its output limit, and decoding stops filling the
    /// block once it holds 28672 bytes, 87.5% of it.
    /// </summary>
    public const int LZW_BLOCK_SIZE = 1024 << 5;
    public const int LZW_START_BITS = 9;
    /// <summary>
    /// 1 &lt;&lt; 8 = 256, the first code for a multi-byte entry; codes 0 to 255 are literal bytes.
    /// </summary>
    public const int LZW_FIRST_CODE = 1 << (LZW_START_BITS - 1);
    public const int DICTIONARY_HASH_BITS = 10;
    public const int MAX_DICTIONARY_HASH = (1 << DICTIONARY_HASH_BITS);
    public const int HASH_MASK = (MAX_DICTIONARY_HASH - 1);

    private byte[] data;

    private int blockSize;
    private int blockIndex;
    public int bytesRead;
    private int maxSize;

    /// <summary>
    /// -1 means the decoder must read the next code as a literal.
    /// </summary>
    private int oldCode;

    public uint totalBytesRead;
    public ulong totalBitsRead;

    private readonly LZWCompressionData lzwData = new();

    /// <summary>
    /// Head code of each of the 1024 buckets; nextHash links each code to the next one in its
    /// bucket.
    /// </summary>
    private readonly ushort[] hash = new ushort[MAX_DICTIONARY_HASH];
    private readonly ushort[] nextHash = new ushort[LZWCompressionData.LZW_DICT_SIZE];
    private readonly byte[] block = new byte[Server76.Logic.Data.Snapshots.Utilities.LightweightCompression.LZW_BLOCK_SIZE];

    public int Length => lzwData.bytesWritten;
    public bool Overflowed { get; private set; }

    /// <summary>
    /// Sets up decoding of sourceArray, reading at most maximumSize bytes. With append the
    /// dictionary is kept, and its hash chains are rebuilt by re-adding codes 256 up to the old
    /// nextCode, which restores nextCode.
    /// </summary>
    public void Start(byte[] sourceArray, int maximumSize, bool append)
    {
        ClearHash();

        if (append)
        {
            int lastCode = lzwData.nextCode;
            lzwData.nextCode = Server76.Logic.Data.Snapshots.Utilities.LightweightCompression.LZW_FIRST_CODE;
            for (var i = Server76.Logic.Data.Snapshots.Utilities.LightweightCompression.LZW_FIRST_CODE; i < lastCode; i++)
            {
                AddToDictionary(lzwData.dictionaryW[i], lzwData.dictionaryK[i]);
            }
        }
        else
        {
            // Literal entries end with prefix 0xFFFF, which stops WriteChain.
            for (var i = 0; i < Server76.Logic.Data.Snapshots.Utilities.LightweightCompression.LZW_FIRST_CODE; i++)
            {
                lzwData.dictionaryK[i] = (byte)i;
                lzwData.dictionaryW[i] = 0xFFFF;
            }

            lzwData.nextCode = Server76.Logic.Data.Snapshots.Utilities.LightweightCompression.LZW_FIRST_CODE;
            lzwData.codeBits = Server76.Logic.Data.Snapshots.Utilities.LightweightCompression.LZW_START_BITS;
            lzwData.codeWord = -1;
            lzwData.tempValue = 0;
            lzwData.tempBits = 0;
            lzwData.bytesWritten = 0;
        }

        oldCode = -1;
        data = sourceArray;
        blockSize = 0;
        blockIndex = 0;

        // Decompressing
        bytesRead = 0;
        totalBytesRead = 0;
        totalBitsRead = 0;
        maxSize = maximumSize;

        Overflowed = false;
    }

    /// <summary>
    /// Sets up encoding into a maximumSize buffer; with append the dictionary, pending code and
    /// bytes already written carry over.
    /// </summary>
    public void Start(int maximumSize, bool append)
    {
        ClearHash();

        if (append)
        {
            int lastCode = lzwData.nextCode;
            lzwData.nextCode = Server76.Logic.Data.Snapshots.Utilities.LightweightCompression.LZW_FIRST_CODE;
            for (var i = Server76.Logic.Data.Snapshots.Utilities.LightweightCompression.LZW_FIRST_CODE; i < lastCode; i++)
            {
                AddToDictionary(lzwData.dictionaryW[i], lzwData.dictionaryK[i]);
            }
        }
        else
        {
            for (var i = 0; i < Server76.Logic.Data.Snapshots.Utilities.LightweightCompression.LZW_FIRST_CODE; i++)
            {
                lzwData.dictionaryK[i] = (byte)i;
                lzwData.dictionaryW[i] = 0xFFFF;
            }

            lzwData.nextCode = Server76.Logic.Data.Snapshots.Utilities.LightweightCompression.LZW_FIRST_CODE;
            lzwData.codeBits = Server76.Logic.Data.Snapshots.Utilities.LightweightCompression.LZW_START_BITS;
            lzwData.codeWord = -1;
            lzwData.tempValue = 0;
            lzwData.tempBits = 0;
            lzwData.bytesWritten = 0;
        }

        oldCode = -1;

        // Compressing
        blockSize = 0;
        blockIndex = 0;

        // The data to decompress from or store the compressed bytes to.
        if (append)
        {
            Array.Resize(ref data, maximumSize);
        }
        else
        {
            data = new byte[maximumSize];
        }

        // Decompressing
        bytesRead = 0;
        totalBytesRead = 0;
        totalBitsRead = 0;
        maxSize = maximumSize;

        Overflowed = false;
    }

    /// <summary>
    /// On a short read it zeroes the slot at that position and returns its index, the count
    /// actually read.
    /// </summary>
    public int ReadBytes(byte[] data, int length, bool ignoreOverflow = false)
    {
        byte[] writeTo = data;
        for (var i = 0; i < length; i++)
        {
            int readData = ReadByte(ignoreOverflow);
            if (readData == -1)
            {
                writeTo[i] = 0;
                return i; // Overflow or end
            }

            writeTo[i] = (byte)readData;
        }

        return length;
    }

    public bool ReadByte(out byte value)
    {
        value = 0;
        int result = ReadByte();
        if (result == -1)
        {
            return false;
        }

        value = (byte)result;
        return true;
    }

    /// <summary>
    /// Collects everything left in a pooled buffer that doubles from 128 bytes, then copies it to
    /// an exact-length array.
    /// </summary>
    public int ReadToEnd(ref byte[] data)
    {
        // Use ArrayPool for better memory management
        var pool = ArrayPool<byte>.Shared;
        byte[] tempBuffer = pool.Rent(128);
        int bytesWritten = 0;
        
        try
        {
            int readData;
            while ((readData = ReadByte()) != -1)
            {
                if (bytesWritten >= tempBuffer.Length)
                {
                    // Grow buffer using pool
                    byte[] newBuffer = pool.Rent(tempBuffer.Length * 2);
                    System.Buffer.BlockCopy(tempBuffer, 0, newBuffer, 0, bytesWritten);
                    pool.Return(tempBuffer);
                    tempBuffer = newBuffer;
                }
                tempBuffer[bytesWritten++] = (byte)readData;
            }

            // Create final array with exact size
            data = new byte[bytesWritten];
            System.Buffer.BlockCopy(tempBuffer, 0, data, 0, bytesWritten);
            return bytesWritten;
        }
        finally
        {
            pool.Return(tempBuffer);
        }
    }

    /// <summary>
    /// -1 means no input is left, which also sets Overflowed unless ignoreOverflow is true.
    /// </summary>
    public int ReadByte(bool ignoreOverflow = false)
    {
        if (blockIndex == blockSize)
        {
            DecompressBlock();
        }

        if (blockIndex == blockSize)
        {
            if (!ignoreOverflow)
            {
                this.Overflowed = true;
            }

            return -1;
        }

        totalBytesRead++;
        totalBitsRead += 8;
        return block[blockIndex++];
    }

    /// <summary>
    /// While the current string plus value is in the dictionary, only the current code grows.
    /// Otherwise that code is emitted, the extended string becomes an entry unless BumpBits just
    /// reset, and value starts a new string.
    /// </summary>
    public void WriteByte(byte value)
    {
        var result = Lookup(lzwData.codeWord, value);

        if (result >= 0)
        {
            lzwData.codeWord = result;
        }
        else
        {
            WriteBits((uint)lzwData.codeWord, lzwData.codeBits);

            if (!BumpBits())
            {
                AddToDictionary(lzwData.codeWord, value);
            }

            lzwData.codeWord = value;
        }

        // Keeps room for what End still flushes: with codeBits 9 and tempBits 3, (9 + 3 + 7) / 8 =
        // 2 bytes stay free.
        if (lzwData.bytesWritten >= maxSize - ((lzwData.codeBits + lzwData.tempBits + 7) / 8))
        {
            Overflowed = true;
            return;
        }
    }

    /// <summary>
    /// Write each byte of 'i' until it's less than 128.
    /// </summary>
    public void Write7BitEncodedUInt(uint i)
    {
        // Low 7 bits go first, with the high bit meaning more follow, so 300 becomes 0xAC then
        // 0x02.
        Span<byte> bytes = stackalloc byte[5];
        int count = 0;

        while (i >= 128 && count < 4)
        {
            bytes[count++] = (byte)(i | 128);
            i >>= 7;
        }

        bytes[count++] = (byte)i;
        for (var j = 0; j < count; j++)
        {
            WriteByte(bytes[j]);
        }
    }

    /// <summary>
    /// Write each byte of 'i' until it's less than 128.
    /// </summary>
    public void Write7BitEncodedUInt(ushort i)
    {
        Span<byte> bytes = stackalloc byte[3];
        int count = 0;

        while (i >= 128 && count < 2)
        {
            bytes[count++] = (byte)(i | 128u);
            i >>= 7;
        }

        bytes[count++] = (byte)i;
        for (var j = 0; j < count; j++)
        {
            WriteByte(bytes[j]);
        }
    }

    /// <summary>
    /// An empty prefix (-1) means the code is the byte itself. Otherwise the chain for bucket (w ^
    /// k) &amp; 1023 is walked for a matching prefix and byte, and -1 means none was found.
    /// </summary>
    private int Lookup(int w, int k)
    {
        if (w == -1)
        {
            return k;
        }

        int hashIndex = HashIndex(w, k);
        int index = hash[hashIndex];

        while (index != 0xFFFF && index != 0)
        {
            if (lzwData.dictionaryK[index] == k && lzwData.dictionaryW[index] == w)
            {
                return index;
            }

            index = nextHash[index];
        }

        return -1;
    }

    public byte ReadSingleByte()
    {
        var data = new byte[1];
        return (ReadBytes(data, 1) > 0) ? data[0] : (byte)0;
    }

    /// <summary>
    /// Input bytes are added above the leftover bits until enough are held, and the low bits are
    /// returned. Reading 9 bits from an empty accumulator pulls two bytes and keeps 7; -1 means
    /// maxSize bytes were used.
    /// </summary>
    private int ReadBits(int bits)
    {
        for (int tempBits = bits - lzwData.tempBits; tempBits > 0; tempBits -= 8)
        {
            if (bytesRead >= maxSize)
            {
                return -1;
            }

            lzwData.tempValue |= ((ulong)data[bytesRead++]) << lzwData.tempBits;
            lzwData.tempBits += 8;
        }

        int result = unchecked((int)lzwData.tempValue & ((1 << bits) - 1));

        lzwData.tempValue >>= bits;
        lzwData.tempBits -= bits;

        return result;
    }

    /// <summary>
    /// Full bytes leave lowest first, and leftover bits wait for the next call or End.
    /// </summary>
    private void WriteBits(uint value, int bits)
    {
        lzwData.tempValue |= (ulong)value << lzwData.tempBits;
        lzwData.tempBits += bits;

        while (lzwData.tempBits >= 8)
        {
            if (lzwData.bytesWritten >= maxSize)
            {
                Overflowed = true;
                return;
            }

            this.data[lzwData.bytesWritten++] = (byte)(lzwData.tempValue & 0xFF);
            lzwData.tempValue >>= 8;
            lzwData.tempBits -= 8;
        }
    }

    /// <summary>
    /// Follows prefix links back to a literal, collecting bytes last to first, then copies them
    /// into the block in order. It returns the string's first byte.
    /// </summary>
    private int WriteChain(int code)
    {
        Span<byte> chain = stackalloc byte[LZWCompressionData.LZW_DICT_SIZE];
        
        int chainIndex = 0;

        while (code != 0xFFFF)
        {
            chain[chainIndex++] = lzwData.dictionaryK[code];
            code = lzwData.dictionaryW[code];
        }

        for (int i = chainIndex - 1; i >= 0; i--)
        {
            block[blockSize++] = chain[i];
        }

        return chain[chainIndex - 1];
    }

    private int AddToDictionary(int w, int k)
    {
        lzwData.dictionaryK[lzwData.nextCode] = (byte)k;
        lzwData.dictionaryW[lzwData.nextCode] = (ushort)w;

        int index = HashIndex(w, k);
        nextHash[lzwData.nextCode] = hash[index];
        hash[index] = (ushort)lzwData.nextCode;

        return lzwData.nextCode++;
    }

    private int HashIndex(int w, int k)
    {
        unchecked
        {
            return (w ^ k) & HASH_MASK;
        }
    }

    private void DecompressBlock()
    {
        blockIndex = 0;
        blockSize = 0;

        int k = -1;

        while (blockSize < Server76.Logic.Data.Snapshots.Utilities.LightweightCompression.LZW_BLOCK_SIZE * 0.875f)
        {
            int code = ReadBits(lzwData.codeBits);

            if (code == -1)
            {
                break; // No bytes left.
            }

            if (oldCode == -1)
            {
                block[blockSize++] = (byte)code;
                oldCode = code;
                k = code;
                continue;
            }

            // A code not yet defined can only be the previous string plus its own first byte, so
            // that string is written and its first byte appended.
            if (code >= lzwData.nextCode)
            {
                k = WriteChain(oldCode);
                block[blockSize++] = (byte)k;
            }
            else
            {
                k = WriteChain(code);
            }

            AddToDictionary(oldCode, k);

            if (!BumpBits())
            {
                oldCode = code;
            }
            else
            {
                oldCode = -1;
            }
        }
    }


    /// <summary>
    /// Increment bits to encode more characters.
    /// Clear the dictionary when we reach 4096 values.
    /// </summary>
    private bool BumpBits()
    {
        var cleared = false;
        // At 512 codes the width goes from 9 to 10 bits. Past LZW_DICT_BITS it returns to 256
        // codes and 9 bits, and true makes callers skip the pending entry.
        if (lzwData.nextCode == (1 << lzwData.codeBits))
        {
            lzwData.codeBits++;

            if (lzwData.codeBits > LZWCompressionData.LZW_DICT_BITS)
            {
                lzwData.nextCode = Server76.Logic.Data.Snapshots.Utilities.LightweightCompression.LZW_FIRST_CODE;
                lzwData.codeBits = Server76.Logic.Data.Snapshots.Utilities.LightweightCompression.LZW_START_BITS;
                ClearHash();
                cleared = true;
            }
        }

        return cleared;
    }

    /// <summary>
    /// Flushes the pending code and leftover bits as a last partial byte; returns -1 if nothing was
    /// written or no room is left.
    /// </summary>
    public int End()
    {
        if (lzwData.codeWord != -1)
        {
            WriteBits((uint)lzwData.codeWord, lzwData.codeBits);
        }

        if (lzwData.tempBits > 0)
        {
            if (lzwData.bytesWritten >= maxSize)
            {
                Overflowed = true;
                return -1;
            }

            data[lzwData.bytesWritten++] = (byte)((long)lzwData.tempValue & ((1 << (lzwData.tempBits)) - 1));
        }

        return (Length > 0) ? Length : -1;
    }

    private void ClearHash()
    {
        for (var i = 0; i < hash.Length; i++)
        {
            hash[i] = 0xFF;
        }
    }

    public byte[] GetData()
    {
        var returnData = new byte[this.lzwData.bytesWritten];
        Buffer.BlockCopy(this.data, 0, returnData, 0, this.lzwData.bytesWritten);
        return returnData;
    }

    public void WriteBytes(byte[] bytes)
    {
        foreach(byte thisByte in bytes)
        {
            WriteByte(thisByte);
        }
        
    }

    /// <summary>
    /// Throws rather than return truncated output when the 32767-byte limit is reached.
    /// </summary>
    public static byte[] Compress(byte[] componentBytes)
    {
        var stream = new LightweightCompression();
        stream.Start(Logic.Data.Snapshots.Utilities.LightweightCompression.LZW_BLOCK_SIZE - 1, false);
        stream.WriteBytes(componentBytes);
        stream.End();
        if (stream.Overflowed)
        {
            throw new InvalidOperationException("Compressed data exceeds the output buffer size.");
        }
        return stream.GetData();
    }
}
