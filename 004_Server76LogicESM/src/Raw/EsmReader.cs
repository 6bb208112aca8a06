/*
 * Reads a binary record file either from a caller's byte array or from a memory-mapped view shared
 * per file version, and exposes both through one span so every read uses the same code. BuildTree
 * walks the whole file recursively into EsmNode lists, while FindRecord descends only into
 * top-level groups whose label matches the requested type; both refresh Header whenever they pass
 * a TES4 record. MaterializeData copies or zlib-inflates a record's payload, and ReadFields splits
 * it into subrecords, honouring XXXX size overrides. Editor ids are peeked from the first
 * subrecord and cached per node, and RemapFormId rewrites a file-local form id's top byte into a
 * global index.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Text;

namespace Server76.Logic.ESM.Raw;

using RecordType = EsmSig;
using SubRecord = EsmSig;

public sealed class EsmReader
{
    public string Path { get; }
    public long ByteLength => _length;
    /// <summary>
    /// A zero-length file gets an empty array in the path constructor, so it reports false here
    /// even though no array was passed in.
    /// </summary>
    public bool IsMapped => _array == null;
    public Tes4Header Header { get; private set; } = new Tes4Header();

    /// <summary>
    /// Non-null means heap mode: _ptr is then never set and Buf uses this array instead.
    /// </summary>
    private readonly byte[] _array;
    private readonly FileMapping _mapping;
    private readonly unsafe byte* _ptr;
    private readonly int _length;

    /// <summary>
    /// Process-wide cache, so every reader of the same file version shares one mapping and view.
    /// </summary>
    private static readonly ConcurrentDictionary<string, FileMapping> Mappings =
        new ConcurrentDictionary<string, FileMapping>(StringComparer.OrdinalIgnoreCase);

    private sealed class FileMapping
    {
        public MemoryMappedFile Mmf;
        public MemoryMappedViewAccessor View;
        public unsafe byte* Ptr;
        public int Length;
    }

    private static unsafe FileMapping MapShared(string path, int length)
    {
        // Key on path + write stamp + size: a rewritten file gets a fresh entry.
        var fi = new FileInfo(path);
        // The key has the form fullpath|ticks|size, so a file rewritten in place gets a new key
        // and a new mapping, while the old entry keeps its own view.
        string key = System.IO.Path.GetFullPath(path) + "|" + fi.LastWriteTimeUtc.Ticks + "|" + fi.Length;
        return Mappings.GetOrAdd(key, _ =>
        {
            // Length comes from the caller's FileInfo size, not from the view's capacity, which
            // may be rounded up to a page.
            var m = new FileMapping { Length = length };
            // FileShare.Delete so the file can still be replaced while mapped
            var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // leaveOpen is false, so the mapping owns the FileStream and closes it with itself.
            m.Mmf = MemoryMappedFile.CreateFromFile(fs, null, 0, MemoryMappedFileAccess.Read, HandleInheritability.None, false);
            m.View = m.Mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            byte* p = null;
            m.View.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
            // AcquirePointer yields the start of the page-aligned view; adding PointerOffset moves
            // it to file offset 0.
            m.Ptr = p + m.View.PointerOffset;
            return m;
        });
    }

    public EsmReader(byte[] fileBytes, string path = null)
    {
        // The array is used as is, not copied, so later changes by the caller show through this
        // reader; null becomes an empty file.
        _array = fileBytes ?? Array.Empty<byte>();
        _length = _array.Length;
        Path = path;
    }

    /// <summary>
    /// Memory-mapped reader: the OS pages the file in on demand and mappings are shared
    /// per file version. No large heap array per reader; spans read straight from the view.
    /// </summary>
    public unsafe EsmReader(string path)
    {
        Path = path;
        long sz = new FileInfo(path).Length;
        // An empty file leaves _length at 0, so every scan loop exits at once.
        if (sz == 0) { _array = Array.Empty<byte>(); return; }
        if (sz > int.MaxValue)   // >2GB: fall back to heap
        {
            _array = File.ReadAllBytes(path); _length = _array.Length; return;
        }
        _length = (int)sz;
        _mapping = MapShared(path, _length);
        _ptr = _mapping.Ptr;
    }

    /// <summary>
    /// Every peek, slice and copy goes through this span, so heap mode and mapped mode share all
    /// parsing code.
    /// </summary>
    private unsafe ReadOnlySpan<byte> Buf => _array ?? new ReadOnlySpan<byte>(_ptr, _length);

    // ---------------- headers ----------------

    public static Tes4Header ReadHeaderOnly(string path)
    {
        using (var fs = File.OpenRead(path))
        {
            Span<byte> rh = stackalloc byte[24];
            // A file shorter than one 24-byte record header, or not starting with TES4, yields
            // null rather than an exception.
            if (fs.Read(rh) != 24) return null;
            if (BinaryPrimitives.ReadUInt32LittleEndian(rh.Slice(0, 4)) != RecordType.TES4) return null;
            uint dataSize = BinaryPrimitives.ReadUInt32LittleEndian(rh.Slice(4, 4));
            uint flags = BinaryPrimitives.ReadUInt32LittleEndian(rh.Slice(8, 4));
            // Rejects a declared payload larger than what follows the header, so the buffer below
            // is never sized from a bogus field.
            if (dataSize > fs.Length - 24) return null;

            byte[] data = new byte[dataSize];
            // A short read also yields null instead of a partly filled header.
            if (fs.Read(data, 0, (int)dataSize) != dataSize) return null;

            var h = new Tes4Header { RecordFlags = flags };
            ParseTes4Fields(h, data);
            return h;
        }
    }

    // ---------------- tree ----------------

    private readonly ConcurrentDictionary<EsmNode, string> _editorIds = new ConcurrentDictionary<EsmNode, string>();

    internal string EditorIdOf(EsmNode node)
    {
        // Any exception while peeking becomes a null id, so callers never see parse errors from
        // this lookup.
        if (_editorIds.TryGetValue(node, out var cached)) return cached;
        string id;
        try { id = ReadFirstEditorId(node); } catch { id = null; }
        // Null results are cached only for compressed records; uncompressed ones are
        // cheap to peek again.
        if (id != null || node.Compressed)
            _editorIds[node] = id;
        return id;
    }

    // Bounds-checked LE reads for small header peeks — ReadFirstEditorId/FindRecord run per node.
    private uint U32(int o) { var b = Buf; return b[o] | ((uint)b[o+1] << 8) | ((uint)b[o+2] << 16) | ((uint)b[o+3] << 24); }
    /// <summary>
    /// U32 and U16 index the span byte by byte, so an offset past the end throws
    /// IndexOutOfRangeException rather than reading stray memory.
    /// </summary>
    private ushort U16(int o) { var b = Buf; return (ushort)(b[o] | (b[o+1] << 8)); }

    /// <summary>
    /// Scans the tree in order. Stops a level at a GRUP whose size is too small or runs
    /// past the enclosing scope.
    /// </summary>
    public List<EsmNode> BuildTree()
    {
        var nodes = new List<EsmNode>();
        // The whole file is the root scope, so top-level nodes have no parent.
        BuildScope(0, _length, nodes, null);
        // Release the children lists' spare capacity once the whole tree is parsed.
        TrimChildren(nodes);
        nodes.TrimExcess();
        return nodes;
    }

    private static void TrimChildren(List<EsmNode> nodes)
    {
        foreach (var n in nodes)
        {
            var sub = n.TrimChildren();
            if (sub != null) TrimChildren(sub);
        }
    }

    /// <summary>
    /// Record headers hold type at 0, data size at 4, flags at 8, form id at 12 and version at 20;
    /// group headers hold type, total size including the header, label, group type and version at
    /// 20. Example: a group of size 100 at offset 0 has children scanned in 24..100, and a record
    /// of data size 40 at 100 has data at 124, with the next header at 164.
    /// </summary>
    private void BuildScope(int start, int end, List<EsmNode> into, EsmNode parent)
    {
        int pos = start;
        while (pos + 24 <= end)
        {
            uint type = U32(pos);

            if (type == RecordType.GRUP)
            {
                uint gSize = U32(pos + 4);
                // A break ends only this level; the caller has already validated this group's size
                // and advances past it, so siblings of the enclosing group are still scanned.
                if (gSize < 24 || pos + gSize > end) break;
                // The label is stored in FormId and the group type in Flags, using the same fields
                // as records.
                var g = new EsmNode    // group OFFSET stays 0: children are materialised inside it
                {
                    Type = RecordType.GRUP, DataSize = gSize,
                    FormId = U32(pos + 8), Flags = U32(pos + 12), FormVersion = U16(pos + 20),
                    Owner = this, Parent = parent,
                };
                BuildScope(pos + 24, pos + (int)gSize, g.InitChildren(), g);
                into.Add(g);
                pos += (int)gSize;
            }
            else
            {
                uint dSize  = U32(pos + 4);
                uint flags  = U32(pos + 8);
                // pos + 24 + dSize is computed as long because dSize is uint, so a huge size
                // cannot wrap around and pass the check.
                if (pos + 24 + dSize > end) break;
                var n = new EsmNode
                {
                    Type = type, DataSize = dSize, Flags = flags,
                    FormId = U32(pos + 12), FormVersion = U16(pos + 20),
                    DataOffset = pos + 24,
                    Owner = this, Parent = parent,
                };
                if (type == RecordType.TES4)
                {
                    // Parsed as soon as it is met, so Header is valid before BuildTree returns; a
                    // later TES4 would overwrite it.
                    Header = ParseTes4(flags, MaterializeData(flags, n.DataOffset, dSize));
                }
                into.Add(n);
                pos += 24 + (int)dSize;
            }
        }
    }

    /// <summary>Raw bytes range.</summary>
    internal byte[] CopyRaw(int offset, int length)
    {
        // Slice throws ArgumentOutOfRangeException for a range outside the file.
        var b = Buf; return b.Slice(offset, length).ToArray();
    }

    /// <summary>
    /// Targeted scan from the start. Only descends into top-level GRUPs labelled with the
    /// requested record type; TES4 seen on the way refreshes the header.
    /// </summary>
    public EsmNode FindRecord(uint recordType, uint rawFormId)
    {
        int pos = 0;
        while (pos + 24 <= _length)
        {
            uint t = U32(pos);
            if (t == RecordType.GRUP)
            {
                uint gSize = U32(pos + 4);
                if (gSize < 24 || pos + gSize > _length) break;
                // only peek at GRUPs that could contain our record type
                if (U32(pos + 12) == 0 /* top */ && U32(pos + 8) == recordType)
                {
                    // Inside a matching group, nested groups are searched fully; on no match the
                    // scan continues with the next top-level group.
                    var found = FindRecordInScope(pos + 24, pos + (int)gSize, recordType, rawFormId);
                    if (found != null) return found;
                }
                pos += (int)gSize;
            }
            else if (t == RecordType.TES4)
            {
                uint dSize = U32(pos + 4);
                if (pos + 24 + dSize > _length) break;
                // The flags are read twice, once for the header and once to decide whether the
                // payload is compressed.
                Header = ParseTes4(U32(pos + 8), MaterializeData(U32(pos + 8), pos + 24, dSize));
                pos += 24 + (int)dSize;
            }
            else
            {
                uint dSize = U32(pos + 4);
                if (pos + 24 + dSize > _length) break;
                pos += 24 + (int)dSize;
            }
        }
        return null;
    }

    private EsmNode FindRecordInScope(int start, int end, uint recordType, uint rawFormId)
    {
        int pos = start;
        while (pos + 24 <= end)
        {
            uint t = U32(pos);
            if (t == RecordType.GRUP)
            {
                uint gSize = U32(pos + 4);
                // A malformed group ends the search of this scope only; the top-level loop then
                // moves past the whole enclosing group.
                if (gSize < 24 || pos + gSize > end) return null;
                var r = FindRecordInScope(pos + 24, pos + (int)gSize, recordType, rawFormId);
                if (r != null) return r;
                pos += (int)gSize;
            }
            else
            {
                uint dSize = U32(pos + 4);
                if (pos + 24 + dSize > end) return null;
                // The form id is compared raw, before any remapping, and the first match in file
                // order wins; the returned node has no Parent.
                if (t == recordType && U32(pos + 12) == rawFormId)
                    return new EsmNode
                    {
                        Type = t, DataSize = dSize, Flags = U32(pos + 8), FormId = rawFormId,
                        FormVersion = U16(pos + 20), DataOffset = pos + 24, Owner = this,
                    };
                pos += 24 + (int)dSize;
            }
        }
        return null;
    }

    /// <summary>
    /// Peeks only the first subrecord for the editor id; compressed records are
    /// decompressed first.
    /// </summary>
    internal string ReadFirstEditorId(EsmNode n)
    {
        // Fewer than 6 bytes cannot hold a subrecord header, so there is nothing to peek.
        if (n.IsGroup || n.DataSize < 6) return null;
        if ((n.Flags & EsmSig.RecordFlagCompressed) != 0)
        {
            // Compressed: check the first subrecord of the decompressed data.
            foreach (var f in ReadFields(MaterializeData(n.Flags, n.DataOffset, n.DataSize)))
                return f.Type == SubRecord.EDID ? CStr(f.Data) : null;
            return null;
        }
        int o = n.DataOffset;
        if (U32(o) != SubRecord.EDID) return null;   // not EDID
        ushort len = U16(o + 4);
        int start = o + 6;
        // The length is checked against the file end, not against the record's own DataSize.
        if (start + len > _length) return null;
        var span = Buf.Slice(start, len);
        int nul = span.IndexOf((byte)0);
        // The id stops at the first NUL; without one the whole field is decoded.
        return Encoding.UTF8.GetString(nul < 0 ? span : span.Slice(0, nul));
    }

    /// <summary>
    /// Returns the record's data. Compressed records hold a 4-byte decompressed size
    /// followed by a zlib stream, which is inflated here.
    /// </summary>
    internal unsafe byte[] MaterializeData(uint flags, int dataOff, uint dataSize)
    {
        // dataOff + dataSize is computed as long, so the bounds check cannot overflow.
        if (dataOff < 0 || dataOff + dataSize > _length)
            throw new InvalidDataException("Record data runs past the end of the file.");

        // Empty compressed records are returned as empty arrays without reading a size prefix.
        if ((flags & EsmSig.RecordFlagCompressed) == 0 || dataSize == 0)
        {
            var b = Buf; return b.Slice(dataOff, (int)dataSize).ToArray();
        }

        if (dataSize < 4)
            throw new InvalidDataException("Compressed record is too short.");

        uint decompressedSize = U32(dataOff);
        if (decompressedSize > (uint)Array.MaxLength)
            throw new InvalidDataException("Compressed record declares an invalid size.");
        // Example: a compressed record of data size 100 has a 4-byte size prefix followed by 96
        // bytes of zlib stream.
        int deflateLen = (int)dataSize - 4;

        using Stream ms = _array != null
            ? new MemoryStream(_array, dataOff + 4, deflateLen, false)
            : new UnmanagedMemoryStream(_ptr + dataOff + 4, deflateLen);
        // Reads straight from the array or the mapped view, so the compressed bytes are never
        // copied first.
        using var z = new ZLibStream(ms, CompressionMode.Decompress);
        // The output grows with the bytes actually inflated, up to the declared size.
        using var output = new MemoryStream();
        var chunk = new byte[81920];
        long remaining = decompressedSize;
        while (remaining > 0)
        {
            // Each read is capped by what remains, so output never exceeds the declared size; a
            // stream that ends early gives a shorter array without an error.
            int r = z.Read(chunk, 0, (int)Math.Min(chunk.Length, remaining));
            if (r == 0) break;
            output.Write(chunk, 0, r);
            remaining -= r;
        }
        return output.ToArray();
    }

    /// <summary>Iterates XXXX-aware subrecords over a decompressed buffer.</summary>
    public static IEnumerable<EsmField> ReadFields(byte[] data)
    {
        // Each subrecord has a 6-byte header: a 4-byte type and a 16-bit little-endian size.
        int pos = 0, len = data.Length;
        while (pos + 6 <= len)
        {
            uint type = (uint)(data[pos] | (data[pos + 1] << 8) | (data[pos + 2] << 16) | (data[pos + 3] << 24));
            int size = data[pos + 4] | (data[pos + 5] << 8);
            pos += 6;

            // An XXXX subrecord carries a 32-bit size for the next subrecord, whose own 16-bit
            // size is skipped. Example: XXXX holding 70000, then a header of any type, then 70000
            // data bytes returned under that type.
            if (type == SubRecord.XXXX)
            {
                // Truncated input ends the iteration silently, so callers get the fields read so
                // far.
                if (pos + 4 > len) yield break;
                long big = (uint)(data[pos] | (data[pos + 1] << 8) | (data[pos + 2] << 16) | (data[pos + 3] << 24));
                pos += 4;
                if (pos + 6 > len) yield break;
                uint realType = (uint)(data[pos] | (data[pos + 1] << 8) | (data[pos + 2] << 16) | (data[pos + 3] << 24));
                pos += 6;
                if (pos + big > len) yield break;
                var chunk = new byte[big];
                Array.Copy(data, pos, chunk, 0, (int)big);
                pos += (int)big;
                yield return new EsmField(realType, chunk);
            }
            else
            {
                if (pos + size > len) yield break;
                var chunk = new byte[size];
                Array.Copy(data, pos, chunk, 0, size);
                pos += size;
                yield return new EsmField(type, chunk);
            }
        }
    }

    // ---------------- TES4 ----------------

    private static Tes4Header ParseTes4(uint recordFlags, byte[] data)
    {
        var h = new Tes4Header { RecordFlags = recordFlags };
        ParseTes4Fields(h, data);
        return h;
    }

    private static void ParseTes4Fields(Tes4Header h, byte[] data)
    {
        foreach (var f in ReadFields(data))
        {
            switch (f.Type)
            {
                // HEDR holds a float version, a record count and the next object id; a shorter
                // HEDR is ignored.
                case SubRecord.HEDR when f.Data.Length >= 12:
                    h.Version = BitConverter.ToSingle(f.Data, 0);
                    h.NumRecords = BitConverter.ToUInt32(f.Data, 4);
                    h.NextObjectId = BitConverter.ToUInt32(f.Data, 8);
                    break;
                case SubRecord.CNAM: h.Author = CStr(f.Data); break;
                case SubRecord.SNAM: h.Description = CStr(f.Data); break;
                // Masters and MasterSizes are appended in file order; a DATA shorter than 8 bytes
                // adds nothing.
                case SubRecord.MAST: h.Masters.Add(CStr(f.Data)); break;
                case SubRecord.DATA when f.Data.Length >= 8:
                    h.MasterSizes.Add(BitConverter.ToUInt64(f.Data, 0));
                    break;
            }
        }
    }

    private static string CStr(byte[] b)
    {
        // Decodes up to the first NUL, or the whole array when there is none.
        int nul = Array.IndexOf(b, (byte)0);
        return Encoding.UTF8.GetString(b, 0, nul < 0 ? b.Length : nul);
    }

    // ---------------- helpers ----------------

    /// <summary>
    /// Global FormID remap: raw is FILE-local — map the master index (masters + self) to the
    /// ordered-file-list global index.
    /// </summary>
    public static uint RemapFormId(uint rawFormId, IReadOnlyList<string> masters,
                                   byte thisFileGlobalIndex, Func<string, byte> globalIndexOf)
    {
        // The top byte indexes the file's master list; any index at or past its count refers to
        // this file itself. Example: masters [A], raw 0x01000ABC, this file's index 3 gives
        // 0x03000ABC, while raw 0x00000ABC takes A's global index.
        int idx = (int)(rawFormId >> 24);
        byte global = idx >= masters.Count ? thisFileGlobalIndex : globalIndexOf(masters[idx]);
        return (rawFormId & 0x00FFFFFF) | ((uint)global << 24);
    }
}
