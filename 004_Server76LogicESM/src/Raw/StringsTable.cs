namespace Server76.Logic.ESM.Raw;

/// <summary>
/// Reader/writer for a plugin's auxiliary string file
/// (<c>Data/Strings/&lt;PluginName&gt;_&lt;lang&gt;.STRINGS|.DLSTRINGS|.ILSTRINGS</c>):
///
/// <code>
///   uint  EntryCount
///   uint  DataSize
///   [EntryCount] { uint StringId, uint Offset }
///   [data block] STRINGS             : NUL-terminated UTF-8
///                DLSTRINGS / ILSTRINGS: [uint DataLength][UTF-8][NUL]
/// </code>
///
/// Each entry's text is found at <c>data_block[Offset]</c>.
/// </summary>
public sealed class StringsTable
{
    public readonly bool LengthPrefixed;                  // DLSTRINGS / ILSTRINGS == true
    public readonly Dictionary<uint, string> Entries = new();
    private bool _incomplete;                             // set when the file could not be fully read

    public StringsTable(bool lengthPrefixed) => LengthPrefixed = lengthPrefixed;

    /// <summary>Parse a .STRINGS/.DLSTRINGS/.ILSTRINGS file. Returns an empty table if the
    /// file doesn't exist — no file means no strings, which is valid for a plugin with no
    /// LString fields.</summary>
    public static StringsTable Read(string path, bool lengthPrefixed)
    {
        var table = new StringsTable(lengthPrefixed);
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return table;

        try
        {
            var data = File.ReadAllBytes(path);
            // Fewer than 8 bytes can't hold the two header uints, so the file is treated as having
            // no entries.
            if (data.Length < 8) return table;

            // The DataSize uint is never read. Each text position is checked against the file
            // length instead.
            uint count    = BitConverter.ToUInt32(data, 0);

            int directoryStart = 8;
            // Each directory entry takes 8 bytes after the 8-byte header. For example, a count of
            // 3 puts the string block at byte 32. A directory claiming more entries than the file
            // can hold yields an empty table.
            int stringBlockStart = directoryStart + (int)count * 8;
            if (stringBlockStart > data.Length) return table;

            for (uint i = 0; i < count; i++)
            {
                int rec      = directoryStart + (int)i * 8;
                uint id      = BitConverter.ToUInt32(data, rec);
                uint offset  = BitConverter.ToUInt32(data, rec + 4);
                // Offsets are relative to the start of the string block, not the start of the
                // file.
                int  textPos = stringBlockStart + (int)offset;
                // An entry whose offset points past the end is skipped, not treated as an error,
                // so the other entries still load.
                if (textPos >= data.Length) continue;

                if (lengthPrefixed)
                {
                    if (textPos + 4 > data.Length) continue;
                    // The stored length includes the trailing NUL, so the text is len - 1 bytes.
                    // It is clamped to the bytes left in the file, and to 0 when len is 0.
                    int len = (int)BitConverter.ToUInt32(data, textPos);
                    textPos += 4;
                    int take = Math.Max(0, Math.Min(len - 1, data.Length - textPos));
                    // If an id appears twice, the later directory entry overwrites the earlier
                    // one.
                    table.Entries[id] = System.Text.Encoding.UTF8.GetString(data, textPos, take);
                }
                else
                {
                    int end = Array.IndexOf(data, (byte)0, textPos);
                    // With no terminating NUL, the text runs to the end of the file.
                    if (end < 0) end = data.Length;
                    table.Entries[id] = System.Text.Encoding.UTF8.GetString(data, textPos, end - textPos);
                }
            }
        }
        catch
        {
            // A corrupt aux-strings file shouldn't stop a load outright; keep whatever
            // entries were read before the failure, but never write this table back over the file.
            table._incomplete = true;
        }
        return table;
    }

    /// <summary>Serialize to the on-disk .STRINGS/.DLSTRINGS/.ILSTRINGS byte layout:
    /// <c>[count][dataSize][directory (count × {id,offset})][UTF-8 blocks…]</c>.
    /// Entries are written in ascending id order.</summary>
    public byte[] Build()
    {
        // Sorting by id makes the output independent of dictionary insertion order.
        var sortedEntries = Entries.OrderBy(kv => kv.Key).ToList();

        var directory = new List<byte>(sortedEntries.Count * 8);
        var stringData = new List<byte>();
        foreach (var kv in sortedEntries)
        {
            uint offset = (uint)stringData.Count;
            directory.AddRange(BitConverter.GetBytes(kv.Key));
            directory.AddRange(BitConverter.GetBytes(offset));

            var utf8 = System.Text.Encoding.UTF8.GetBytes(kv.Value ?? "");
            if (LengthPrefixed)
            {
                // The length written counts the NUL, matching the reader's len - 1. For example,
                // "abc" becomes 4,'a','b','c',0, which is 8 bytes of block data.
                stringData.AddRange(BitConverter.GetBytes((uint)(utf8.Length + 1)));
                stringData.AddRange(utf8);
                stringData.Add(0);
            }
            else
            {
                stringData.AddRange(utf8);
                stringData.Add(0);
            }
        }

        // First uint is the entry count, second the string block's byte length.
        var table = new List<byte>(8 + directory.Count + stringData.Count);
        table.AddRange(BitConverter.GetBytes((uint)sortedEntries.Count));
        table.AddRange(BitConverter.GetBytes((uint)stringData.Count));
        table.AddRange(directory);
        table.AddRange(stringData);
        return table.ToArray();
    }

    public void Write(string path)
    {
        if (_incomplete)
            throw new InvalidOperationException("Strings table was not fully read; not overwriting " + path);
        var directory = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so nothing is created and the file lands
        // relative to the working directory.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        File.WriteAllBytes(path, Build());
    }
}

/// <summary>
/// Manages the companion string tables a plugin ships next to itself:
/// <c>Data/Strings/&lt;PluginName&gt;_&lt;lang&gt;.{STRINGS,DLSTRINGS,ILSTRINGS}</c>.
/// New string ids are handed out sequentially, starting above the highest id already
/// present in this plugin's tables within the allocation band.
/// </summary>
public sealed class PluginStrings
{
    public const string Strings   = "STRINGS";
    public const string DlStrings = "DLSTRINGS";
    public const string IlStrings = "ILSTRINGS";

    /// <summary>Lowest id this class allocates.</summary>
    private const uint AllocBase = 0x0100_0000u;
    private readonly string _dir;
    private readonly string _prefix;                       // "<PluginName>_<lang>"
    private readonly StringsTable _s, _dl, _il;
    private uint _next;                                   // next id to assign
    public PluginStrings(string dataDir, string pluginFileName, string lang = "en")
    {
        _dir    = Path.Combine(dataDir, "Strings");
        var baseName = Path.GetFileNameWithoutExtension(pluginFileName);
        _prefix = baseName + "_" + lang;

        _s  = StringsTable.Read(PathFor(Strings),   lengthPrefixed: false);
        _dl = StringsTable.Read(PathFor(DlStrings), lengthPrefixed: true);
        _il = StringsTable.Read(PathFor(IlStrings), lengthPrefixed: true);

        // Hand out ids above whatever this plugin already has, so repeated
        // backfills don't collide. Only count ids already in *our* allocation
        // band (>= AllocBase).
        uint maxSeen = AllocBase - 1;
        foreach (var table in new[] { _s, _dl, _il })
            foreach (var id in table.Entries.Keys) if (id >= AllocBase && id > maxSeen) maxSeen = id;
        _next = maxSeen + 1;
    }

    private string PathFor(string ext) => Path.Combine(_dir, $"{_prefix}.{ext}");
    /// <summary>
    /// Any kind other than DLSTRINGS or ILSTRINGS, including null, goes to the STRINGS table.
    /// </summary>
    private StringsTable Table(string kind) => kind == DlStrings ? _dl : kind == IlStrings ? _il : _s;

    /// <summary>Add a strings entry to the table of the given kind; returns the newly
    /// allocated string id.</summary>
    public uint Add(string kind, string text)
    {
        // Ids come from one counter shared by all three tables, so an id is never reused across
        // kinds.
        uint id = _next++;
        Table(kind).Entries[id] = text ?? "";
        Dirty = true;
        return id;
    }

    /// <summary>True once any entry has been added.</summary>
    public bool Dirty { get; private set; }

    /// <summary>Write all three companion tables out to <c>Data/Strings/</c>. Returns the
    /// paths written.</summary>
    public List<string> Flush()
    {
        var written = new List<string>();
        if (!Dirty) return written;                            // nothing added, no need to rewrite
        void W(StringsTable t, string kind) { var p = PathFor(kind); t.Write(p); written.Add(p); }
        W(_s, Strings);
        W(_dl, DlStrings);
        W(_il, IlStrings);
        return written;
    }
}
