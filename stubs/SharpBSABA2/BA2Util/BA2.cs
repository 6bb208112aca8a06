// Stand-in for the SharpBSABA2 library (not served by any package registry): reads general-file
// ("GNRL") BA2 archives.
namespace SharpBSABA2.BA2Util;

/// <summary>
/// Layout: "BTDX", version, "GNRL", file count, name-table offset (u64); then one 36-byte record a
/// file (name hash, extension, directory hash, flags, offset u64, packed size, size, 0xBAADF00D);
/// then the data; then the name table (u16 length and the path, a name a file).
/// </summary>
public class BA2 : Archive
{
    public BA2(string path) : base(path)
    {
        using var r = OpenHeaderReader();
        r.BaseStream.Position = 0;
        if (new string(r.ReadChars(4)) != "BTDX") throw new InvalidDataException($"{path}: not a BA2 archive");
        r.ReadUInt32(); // version
        string type = new string(r.ReadChars(4));
        if (type != "GNRL") throw new NotSupportedException($"{path}: BA2 type '{type}' is not supported");
        int count = r.ReadInt32();
        ulong nameTable = r.ReadUInt64();
        for (int i = 0; i < count; i++)
        {
            uint nameHash = r.ReadUInt32();
            r.ReadUInt32(); // extension
            uint dirHash = r.ReadUInt32();
            r.ReadUInt32(); // flags
            ulong offset = r.ReadUInt64();
            uint packed = r.ReadUInt32();
            uint size = r.ReadUInt32();
            r.ReadUInt32(); // 0xBAADF00D
            Files.Add(new ArchiveEntry(this, nameHash, dirHash, offset, packed, size));
        }
        r.BaseStream.Position = (long)nameTable;
        foreach (var entry in Files)
            entry.FullPath = new string(r.ReadChars(r.ReadUInt16()));
    }
}
