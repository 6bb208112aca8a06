/*
 * Merges two plugin byte images by parsing each into a node tree, setting its TES4 header aside
 * and combining the remaining top-level nodes. Nodes are matched by key: matched groups merge
 * their children recursively, matched records take the incoming version, and unmatched nodes from
 * either side are kept. One MergeContext counts each record it writes and tracks the largest local
 * object id, so the body must be serialized before BuildHeader reads those totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Server76.Logic.ESM.Raw
{
    public static class PluginMerger
    {
        public static byte[] Merge(byte[] existing, byte[] incoming)
        {
            // An empty or null side short-circuits, returning the other array itself without
            // parsing.
            if (existing == null || existing.Length == 0) return incoming;
            if (incoming == null || incoming.Length == 0) return existing;

            var exTop = new EsmReader(existing, null).BuildTree();
            var inTop = new EsmReader(incoming, null).BuildTree();

            var exTes4 = exTop.FirstOrDefault(n => !n.IsGroup && n.Tag == "TES4");
            var inTes4 = inTop.FirstOrDefault(n => !n.IsGroup && n.Tag == "TES4");
            // If either tree lacks a top-level TES4 record, the incoming image wins whole and the
            // existing one is dropped.
            if (exTes4 == null || inTes4 == null) return incoming;

            // Only the one TES4 node is removed, by reference; all other nodes keep their order.
            var exWorld = exTop.Where(n => n != exTes4).ToList();
            var inWorld = inTop.Where(n => n != inTes4).ToList();

            var ctx = new MergeContext();
            List<byte> body = ctx.MergeSiblings(exWorld, inWorld);
            // Called after MergeSiblings because RecordCount and MaxObjectId are only filled while
            // the body is written.
            byte[] header = BuildHeader(inTes4, ctx.RecordCount, ctx.MaxObjectId);

            var outAll = new List<byte>(header.Length + body.Count);
            outAll.AddRange(header);
            outAll.AddRange(body);
            return outAll.ToArray();
        }

        // The incoming TES4 is kept; its HEDR record count and next object id
        // are rewritten to cover the merged body.
        static byte[] BuildHeader(EsmNode inTes4, int recordCount, uint maxObjectId)
        {
            byte[] data = inTes4.GetData();
            var replacements = new Dictionary<string, byte[]>(StringComparer.Ordinal);

            byte[] hedr = FindField(data, "HEDR");
            // Offset 4 holds the record count and offset 8 the next object id; a HEDR shorter than
            // 12 bytes is left as is.
            if (hedr != null && hedr.Length >= 12)
            {
                var patchedHedr = (byte[])hedr.Clone();
                BitConverter.GetBytes(recordCount).CopyTo(patchedHedr, 4);
                // The next id never decreases: with a stored 0x800 and a largest local id of 0x900
                // it becomes 0x901, but with a largest id of 0x100 it stays 0x800.
                BitConverter.GetBytes(Math.Max(BitConverter.ToUInt32(patchedHedr, 8), maxObjectId + 1)).CopyTo(patchedHedr, 8);
                replacements["HEDR"] = patchedHedr;
            }

            byte[] updatedData = PluginWriter.PatchRecordFields(data, replacements);
            var outHeader = new List<byte>(24 + updatedData.Length);
            // Writes the 24-byte record header; the size is that of the data from GetData, which
            // is why the compressed flag is cleared.
            WriteU32(outHeader, inTes4.Type);
            WriteU32(outHeader, (uint)updatedData.Length);
            WriteU32(outHeader, inTes4.Flags & ~EsmSig.RecordFlagCompressed);
            WriteU32(outHeader, inTes4.FormId);
            WriteU32(outHeader, 0);
            WriteU16(outHeader, inTes4.FormVersion);
            WriteU16(outHeader, 0);
            outHeader.AddRange(updatedData);
            return outHeader.ToArray();
        }

        static byte[] FindField(byte[] body, string tag)
        {
            // A null body reads as empty, and the first field with the tag wins.
            foreach (var raw in EsmReader.ReadFields(body ?? Array.Empty<byte>()))
                if (raw.Tag == tag) return raw.Data;
            return null;
        }

        /// <summary>
        /// Both helpers write little-endian.
        /// </summary>
        static void WriteU16(List<byte> b, ushort v) { b.Add((byte)v); b.Add((byte)(v >> 8)); }
        static void WriteU32(List<byte> b, uint v) { b.Add((byte)v); b.Add((byte)(v >> 8)); b.Add((byte)(v >> 16)); b.Add((byte)(v >> 24)); }

        sealed class MergeContext
        {
            // TES4 is excluded at the call site; HEDR count and next-free-ID
            // are recomputed across every written record.
            public int RecordCount;
            public uint MaxObjectId;

            /// <summary>
            /// Records key on form id alone, so 0x01000ABC gives "R:01000ABC" whatever its record
            /// type; groups key on type plus hex label.
            /// </summary>
            static string Key(EsmNode n) => n.IsGroup ? $"G:{n.GroupType}:{n.GroupLabel:X8}" : $"R:{n.FormId:X8}";

            public List<byte> MergeSiblings(IReadOnlyList<EsmNode> ex, IReadOnlyList<EsmNode> inc)
            {
                var aligned = new Dictionary<string, EsmNode>(StringComparer.Ordinal);
                // A later incoming node with a duplicate key replaces the earlier one here.
                foreach (var n in inc) aligned[Key(n)] = n;
                var used = new HashSet<string>(StringComparer.Ordinal);
                var outB = new List<byte>();

                foreach (var e in ex)
                {
                    var k = Key(e);
                    // Existing-only nodes keep their place in the existing order.
                    if (!aligned.TryGetValue(k, out var i)) { outB.AddRange(Serialize(e)); continue; }
                    used.Add(k);
                    // A matched group keeps the existing group's header and merges children; a
                    // matched record is replaced by the incoming one.
                    outB.AddRange(e.IsGroup ? MergeGroup(e, i) : Serialize(i));
                }
                // Incoming-only nodes go after all existing ones, in incoming order.
                foreach (var n in inc)
                    if (!used.Contains(Key(n))) outB.AddRange(Serialize(n));

                return outB;
            }

            List<byte> MergeGroup(EsmNode ex, EsmNode inc)
            {
                List<byte> ch = MergeSiblings(ex.Children, inc.Children);
                return WriteGroup(ex.GroupType, ex.GroupLabel, ex.FormVersion, ch);
            }

            List<byte> Serialize(EsmNode n)
            {
                if (n.IsGroup)
                {
                    var ch = new List<byte>();
                    // Unmatched groups are rewritten child by child, so every nested record still
                    // passes through WriteRecord and is counted.
                    foreach (var c in n.Children) ch.AddRange(Serialize(c));
                    return WriteGroup(n.GroupType, n.GroupLabel, n.FormVersion, ch);
                }
                return WriteRecord(n);
            }

            List<byte> WriteRecord(EsmNode n)
            {
                byte[] body = n.GetData();
                uint flags = n.Flags & ~EsmSig.RecordFlagCompressed;

                var b = new List<byte>(24 + body.Length);
                PluginMerger.WriteU32(b, n.Type);
                PluginMerger.WriteU32(b, (uint)body.Length);
                PluginMerger.WriteU32(b, flags);
                PluginMerger.WriteU32(b, n.FormId);
                PluginMerger.WriteU32(b, 0);
                PluginMerger.WriteU16(b, n.FormVersion);
                PluginMerger.WriteU16(b, 0);
                b.AddRange(body);
                RecordCount++;
                // Only the low 24 bits count, so form id 0x01000ABC contributes local id 0xABC.
                uint localId = n.FormId & 0x00FFFFFF;
                if (localId > MaxObjectId) MaxObjectId = localId;
                return b;
            }

            List<byte> WriteGroup(uint groupType, uint label, ushort formVersion, IReadOnlyList<byte> children)
            {
                var b = new List<byte>(24 + children.Count);
                PluginMerger.WriteU32(b, EsmSig.GRUP);
                // A group's size includes its own 24-byte header, unlike a record's.
                PluginMerger.WriteU32(b, (uint)(children.Count + 24));
                PluginMerger.WriteU32(b, label);
                PluginMerger.WriteU32(b, groupType);
                PluginMerger.WriteU32(b, 0);
                PluginMerger.WriteU16(b, formVersion);
                PluginMerger.WriteU16(b, 0);
                b.AddRange(children);
                return b;
            }
        }
    }
}
