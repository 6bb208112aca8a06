/*
 * Extracts the behavior graph's event names from a Havok TAG0 buffer by walking a tree of
 * size-prefixed chunks. String data is matched in three steps: the TSTR and TNAM chunks give the
 * type index named hkbBehaviorGraphStringData, the ITEM table gives that object's offset into
 * DATA, and its eventNames field leads through further ITEM entries to each string. Every chunk
 * lookup is bounded by the body of its parent chunk. ReadPacked throws InvalidDataException on
 * truncated TNAM data, and ReadBehaviorEventNames does not catch it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Server76.Logic.ESM.Raw;

/// <summary>Reads the string tables of binary Havok tagfiles ("TAG0"), the container
/// format used by behavior .hkx files. Only the behavior graph's event name table is
/// extracted: it is located through the hkbBehaviorGraphStringData object found via the
/// TYPE/TNAM and INDX/ITEM chunks, and its strings are read from the DATA chunk.</summary>
public static class HkxTagfile
{
    /// <summary>Offset of hkbBehaviorGraphStringData's eventNames array reference
    /// within that object's data.</summary>
    private const int EventNamesFieldOffset = 16;

    /// <summary>Returns the behavior graph's event name table, or null if the data
    /// doesn't look like a Havok TAG0 tagfile with the expected structure. Entries whose
    /// string reference is missing are returned as empty strings.</summary>
    public static List<string>? ReadBehaviorEventNames(byte[] data)
    {
        if (data == null || data.Length < EventNamesFieldOffset)
            return null;
        if (Ascii(data, 4, 4) != "TAG0")
            return null;

        // The top two bits of the size word are masked off as flags; for example 0x40000100 gives
        // 256. The total is then clamped to the buffer length, so an oversized header cannot push
        // the scan past the array.
        int filesLen = (int)(Be32(data, 0) & 0x3FFFFFFFu);
        int end = Math.Min(data.Length, filesLen);

        // Top-level chunks start after the 8-byte header. The nested searches scan only the body
        // of their parent chunk.
        if (!TryFindChunk(data, 8, end, "DATA", out int dataStart, out int dataEnd)
            || !TryFindChunk(data, 8, end, "TYPE", out int typeStart, out int typeEnd)
            || !TryFindChunk(data, 8, end, "INDX", out int indxStart, out int indxEnd)
            || !TryFindChunk(data, typeStart, typeEnd, "TSTR", out int tstrStart, out int tstrEnd)
            || !TryFindChunk(data, typeStart, typeEnd, "TNAM", out int tnamStart, out int tnamEnd)
            || !TryFindChunk(data, indxStart, indxEnd, "ITEM", out int itemsStart, out int itemsEnd))
            return null;

        List<string> typeStrings = ReadCStrings(data, tstrStart, tstrEnd);
        int dataType = FindStringDataType(data, tnamStart, tnamEnd, typeStrings);
        if (dataType < 0)
            return null;

        // Each ITEM entry is 12 bytes: a type word, an offset into DATA and a count. Leftover
        // bytes that do not fill an entry are dropped by the integer division.
        int itemCount = (itemsEnd - itemsStart) / 12;
        if (itemCount <= 0)
            return null;
        int itemFor(int n) => itemsStart + 12 * n;
        int stringDataOffset = -1;
        for (int n = 0; n < itemCount; n++)
        {
            // Only the low 24 bits of the first word hold the type index, and the first matching
            // item is used.
            if ((Le32(data, itemFor(n)) & 0x00FFFFFFu) == (uint)dataType)
            {
                stringDataOffset = (int)Le32(data, itemFor(n) + 4);
                break;
            }
        }
        if (stringDataOffset < 0)
            return null;

        int tableStart = dataStart + stringDataOffset + EventNamesFieldOffset;
        if (tableStart + 8 > dataEnd)
            return null;
        // The field holds a 64-bit item index rather than a byte offset. Index 0 or an index past
        // the table is rejected.
        int arrayType = (int)Le64(data, tableStart);
        if (arrayType <= 0 || arrayType >= itemCount)
            return null;
        int arrayOffset = (int)Le32(data, itemFor(arrayType) + 4);
        int count = (int)Le32(data, itemFor(arrayType) + 8);
        if (count <= 0 || count > 4096)
            return null;

        var names = new List<string>(count);
        for (int i = 0; i < count; i++)
        {
            // Each array element is an 8-byte item index. If the array runs past DATA, the loop
            // stops and a shorter list is returned.
            int refOff = dataStart + arrayOffset + 8 * i;
            if (refOff + 8 > dataEnd)
                break;
            int strType = (int)Le64(data, refOff);
            if (strType <= 0 || strType >= itemCount)
            {
                names.Add("");
                continue;
            }
            // The string item's count caps the read, so an unterminated string ends at that count
            // or at the end of DATA.
            int strOff = (int)Le32(data, itemFor(strType) + 4);
            int strCap = (int)Le32(data, itemFor(strType) + 8);
            names.Add(ReadCString(data, dataStart + strOff, strCap, dataEnd));
        }
        return names;
    }

    private static int FindStringDataType(byte[] data, int start, int end, List<string> typeStrings)
    {
        int p = start;
        // TNAM starts with a packed type count, and entries begin at type index 1. Each entry
        // holds a name index, a member count and two packed values per member, which are skipped.
        int typeCount = ReadPacked(data, ref p, end);
        int result = -1;
        for (int t = 1; t < typeCount && p < end; t++)
        {
            int nameIdx = ReadPacked(data, ref p, end);
            int memCount = ReadPacked(data, ref p, end);
            for (int j = 0; j < memCount; j++)
            {
                ReadPacked(data, ref p, end);
                ReadPacked(data, ref p, end);
            }
            // Only the first matching type is kept, but the loop still decodes the remaining
            // entries.
            if (result < 0 && nameIdx >= 0 && nameIdx < typeStrings.Count
                && typeStrings[nameIdx] == "hkbBehaviorGraphStringData")
                result = t;
        }
        return result;
    }

    /// <summary>Havok's packed-int prefix coding.</summary>
    private static int ReadPacked(byte[] d, ref int p, int end)
    {
        if (p >= end)
            throw new InvalidDataException("TNAM truncated");
        // The high bits of the first byte set the length. A leading 0 means 1 byte, 10 means 2,
        // 110 means 3 and 1110 means 4. For example, 0x81 0x05 gives (1<<8)|5 = 261.
        byte b = d[p++];
        if ((b & 0x80) == 0) return b;
        if ((b & 0xC0) == 0x80) return ((b & 0x3F) << 8) | d[p++];
        if ((b & 0xE0) == 0xC0) { int x = d[p++]; int y = d[p++]; return ((b & 0x1F) << 16) | (x << 8) | y; }
        if ((b & 0xF0) == 0xE0) { int x = d[p++], y = d[p++], z = d[p++]; return ((b & 0x0F) << 24) | (x << 16) | (y << 8) | z; }
        throw new InvalidDataException("packed int too large");
    }

    private static bool TryFindChunk(byte[] d, int start, int end, string tag, out int bodyStart, out int bodyEnd)
    {
        int p = start;
        while (p + 8 <= end)
        {
            // A chunk's size includes its own 8-byte header. A size below 8 ends the scan, because
            // a zero size would otherwise loop forever.
            int size = (int)(Be32(d, p) & 0x3FFFFFFFu);
            if (size < 8)
                break;
            if (Ascii(d, p + 4, 4) == tag)
            {
                bodyStart = p + 8;
                bodyEnd = Math.Min(end, p + size);
                return true;
            }
            p += size;
        }
        bodyStart = bodyEnd = 0;
        return false;
    }

    private static List<string> ReadCStrings(byte[] d, int start, int end)
    {
        var result = new List<string>();
        int p = start;
        // A string is added only when a NUL is reached, and bytes after the last NUL are dropped.
        // For example, "ab\0c\0" gives ["ab","c"], and "ab\0\0" gives ["ab",""].
        for (int j = start; j < end; j++)
        {
            if (d[j] != 0) continue;
            result.Add(Encoding.ASCII.GetString(d, p, j - p));
            p = j + 1;
        }
        return result;
    }

    private static string ReadCString(byte[] d, int start, int maxLen, int hardEnd)
    {
        if (start < 0 || start >= hardEnd)
            return "";
        // For example, start 100, maxLen 5 and hardEnd 103 give cap 103, and with no NUL the
        // result is 3 bytes.
        int cap = Math.Min(hardEnd, start + Math.Max(0, maxLen));
        int nul = Array.IndexOf(d, (byte)0, start, cap - start);
        int len = (nul < 0 ? cap : nul) - start;
        return Encoding.ASCII.GetString(d, start, len);
    }

    /// <summary>
    /// Chunk headers are big-endian, while ITEM entries and DATA fields are little-endian.
    /// </summary>
    private static uint Be32(byte[] d, int o) => ((uint)d[o] << 24) | ((uint)d[o + 1] << 16) | ((uint)d[o + 2] << 8) | d[o + 3];
    private static uint Le32(byte[] d, int o) => d[o] | ((uint)d[o + 1] << 8) | ((uint)d[o + 2] << 16) | ((uint)d[o + 3] << 24);
    private static long Le64(byte[] d, int o) => Le32(d, o) | ((long)Le32(d, o + 4) << 32);
    private static string Ascii(byte[] d, int o, int len) => Encoding.ASCII.GetString(d, o, len);
}
