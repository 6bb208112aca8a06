/*
 * Rewrites a plugin's bytes so that one FormID value is swapped for another wherever it appears as
 * an aligned 32-bit word in subrecord data, and reports how many records and occurrences changed.
 * Replace parses the file into a tree with EsmReader, then Emit walks it depth first. Each group
 * is rebuilt from its children's bytes and each record from its fields, so header sizes match the
 * new content. In a dry run the same walk runs without output buffers and only the Result counters
 * are filled.
 */
using System;
using System.Collections.Generic;

namespace Server76.Logic.ESM.Raw;

/// <summary>
/// Replaces every 4-byte-aligned occurrence of one 32-bit FormID with another inside each
/// subrecord of a plugin's record bodies, regardless of which field the reference lives in.
/// Records are written back uncompressed.
/// </summary>
public static class PluginFormIdReplacer
{
    /// <summary>
    /// Limits only the list of affected FormIDs; the counters keep growing past it.
    /// </summary>
    private const int AffectedListCap = 500;

    /// <summary>
    /// <paramref name="dryRun"/> counts the changes without building the output.
    /// </summary>
    public static Result Replace(byte[] plugin, uint oldId, uint newId, bool dryRun)
    {
        var r = new Result();
        // Nothing to do: a dry run returns null Output, otherwise the input array itself is
        // returned unchanged.
        if (plugin == null || plugin.Length == 0 || oldId == newId) { r.Output = dryRun ? null : plugin; return r; }

        var top = new EsmReader(plugin, null).BuildTree();
        var outb = dryRun ? null : new List<byte>(plugin.Length);
        foreach (var node in top) Emit(node, oldId, newId, dryRun, r, outb);
        if (!dryRun) r.Output = outb.ToArray();
        return r;
    }

    static void Emit(EsmNode n, uint oldId, uint newId, bool dryRun, Result r, List<byte> outb)
    {
        if (n.IsGroup)
        {
            // Children go into their own buffer first because the group header needs their total
            // size.
            var inner = dryRun ? null : new List<byte>();
            foreach (var c in n.Children) Emit(c, oldId, newId, dryRun, r, inner);
            if (!dryRun) WriteGroup(outb, n, inner);
            return;
        }

        byte[] data;
        // A record whose data cannot be read is skipped in a dry run but aborts a real write,
        // since it could not be re-emitted.
        try { data = n.GetData(); }
        catch { if (!dryRun) throw; return; }

        int hits = ReplaceInBody(data, oldId, newId, out var body);
        if (hits > 0)
        {
            r.RecordsAffected++;
            r.Occurrences += hits;
            if (r.AffectedRecords.Count < AffectedListCap) r.AffectedRecords.Add(n.FormId.ToString("X8"));
        }
        // Records without hits are still rewritten, because the whole output is rebuilt
        // uncompressed.
        if (!dryRun) WriteRecordRaw(outb, n, hits > 0 ? body : data);
    }

    // ---------------------------------------------------------------------

    static int ReplaceInBody(byte[] body, uint oldId, uint newId, out byte[] newBody)
    {
        int hits = 0;
        var b = new List<byte>(body.Length);
        byte[] newBytes = BitConverter.GetBytes(newId);
        foreach (var f in EsmReader.ReadFields(body ?? Array.Empty<byte>()))
        {
            // Only offsets 0, 4, 8 and so on are tested, so in a 10-byte field an ID starting at
            // offset 2 is not found and the last two bytes are never compared.
            byte[] d = f.Data;
            for (int i = 0; i + 4 <= d.Length; i += 4)
                if (BitConverter.ToUInt32(d, i) == oldId)
                {
                    if (ReferenceEquals(d, f.Data)) d = (byte[])f.Data.Clone();   // copy on first hit
                    newBytes.CopyTo(d, i);
                    hits++;
                }
            WriteField(b, f.Type, d);
        }
        // With no matches the original array is returned, so Emit writes the record data exactly
        // as it was read.
        newBody = hits > 0 ? b.ToArray() : body;
        return hits;
    }

    // 24-byte record header; the compression bit of the source flags is cleared because the
    // data is written uncompressed.
    static void WriteRecordRaw(List<byte> outb, EsmNode n, byte[] data)
    {
        uint flags = n.Flags & ~EsmSig.RecordFlagCompressed;
        WriteU32(outb, n.Type);
        WriteU32(outb, (uint)data.Length);
        WriteU32(outb, flags);
        WriteU32(outb, n.FormId);
        // The four bytes after the FormID and the two after the form version are written as zero,
        // not copied from the source.
        WriteU32(outb, 0);
        WriteU16(outb, n.FormVersion);
        WriteU16(outb, 0);
        outb.AddRange(data);
    }

    static void WriteGroup(List<byte> outb, EsmNode n, List<byte> children)
    {
        WriteU32(outb, EsmSig.GRUP);
        // The group size includes its 24-byte header: 100 bytes of children give 124.
        WriteU32(outb, (uint)(children.Count + 24));
        WriteU32(outb, n.GroupLabel);
        WriteU32(outb, n.GroupType);
        WriteU32(outb, 0);
        WriteU16(outb, n.FormVersion);
        WriteU16(outb, 0);
        outb.AddRange(children);
    }

    static void WriteField(List<byte> b, uint type, byte[] data)
    {
        WriteU32(b, type);
        // The field length is written as 16 bits.
        WriteU16(b, (ushort)data.Length);
        b.AddRange(data);
    }

    static void WriteU16(List<byte> b, ushort v) { b.Add((byte)v); b.Add((byte)(v >> 8)); }

    /// <summary>
    /// Values are written least significant byte first.
    /// </summary>
    static void WriteU32(List<byte> b, uint v)
    {
        b.Add((byte)v); b.Add((byte)(v >> 8)); b.Add((byte)(v >> 16)); b.Add((byte)(v >> 24));
    }

    public sealed class Result
    {
        /// <summary>
        /// Counted in dry runs as well as real writes.
        /// </summary>
        public int RecordsAffected;
        public int Occurrences;
        public byte[] Output;
        public readonly List<string> AffectedRecords = new();
    }
}
