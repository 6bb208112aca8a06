// Stand-in for the SharpBSABA2 library (not served by any package registry): writes general-file
// ("GNRL") BA2 archives in the layout BA2 reads.
using System.IO.Compression;
using System.Text;

namespace SharpBSABA2.BA2Util;

/// <summary>A file to pack: its path inside the archive and its bytes.</summary>
public class BA2WriteEntry
{
    public string Path { get; }
    public byte[] Data { get; }

    public BA2WriteEntry(string path, byte[] data)
    {
        Path = path;
        Data = data;
    }
}

public static class BA2Writer
{
    public static void Write(string path, IEnumerable<BA2WriteEntry> entries) => File.WriteAllBytes(path, Build(entries));

    /// <summary>Each file is stored zlib-packed; paths keep their case and use backslashes.</summary>
    public static byte[] Build(IEnumerable<BA2WriteEntry> entries)
    {
        var list = entries.ToList();
        var packed = list.Select(e => Deflate(e.Data)).ToList();
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, Encoding.ASCII);
        ulong dataStart = 24 + 36UL * (ulong)list.Count;
        ulong nameTable = dataStart + (ulong)packed.Sum(p => (long)p.Length);
        w.Write(Encoding.ASCII.GetBytes("BTDX"));
        w.Write(1u);
        w.Write(Encoding.ASCII.GetBytes("GNRL"));
        w.Write(list.Count);
        w.Write(nameTable);
        ulong offset = dataStart;
        for (int i = 0; i < list.Count; i++)
        {
            string name = list[i].Path.Replace('/', '\\');
            int slash = name.LastIndexOf('\\');
            string file = name.Substring(slash + 1);
            string ext = System.IO.Path.GetExtension(file).TrimStart('.');
            w.Write(Hash(System.IO.Path.GetFileNameWithoutExtension(file)));
            w.Write(Encoding.ASCII.GetBytes(ext.ToLowerInvariant().PadRight(4, '\0').Substring(0, 4)));
            w.Write(Hash(slash < 0 ? "" : name.Substring(0, slash)));
            w.Write(0x00100100u); // flags
            w.Write(offset);
            w.Write((uint)packed[i].Length);
            w.Write((uint)list[i].Data.Length);
            w.Write(0xBAADF00Du);
            offset += (ulong)packed[i].Length;
        }
        foreach (var p in packed) w.Write(p);
        foreach (var e in list)
        {
            byte[] name = Encoding.ASCII.GetBytes(e.Path.Replace('/', '\\'));
            w.Write((ushort)name.Length);
            w.Write(name);
        }
        w.Flush();
        return ms.ToArray();
    }

    private static byte[] Deflate(byte[] data)
    {
        using var ms = new MemoryStream();
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true)) z.Write(data);
        return ms.ToArray();
    }

    private static readonly uint[] Crc = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>CRC-32 of the lower-case name, the hash the file records carry.</summary>
    private static uint Hash(string s)
    {
        uint h = 0;
        foreach (char ch in s.ToLowerInvariant()) h = (h >> 8) ^ Crc[(h ^ (byte)ch) & 0xFF];
        return h;
    }
}
