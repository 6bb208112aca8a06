namespace Server76.Logic.ESM.Raw
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Build-once lookup structures over a parsed plugin set: records by FormID,
    /// by record type, by parent cell, by base object and by linked-reference target.
    /// </summary>
    public sealed class EsmIndex
    {
        /// <summary>Build the index from a parsed set.</summary>
        public EsmIndex(EsmReader reader) : this(reader.BuildTree()) { }

        /// <summary>Build from an already-forced node tree, avoiding a redundant parse.</summary>
        public EsmIndex(IReadOnlyList<EsmNode> roots)
        {
            // Walk must run first because the FormID table stores indices into _records, and
            // trimming afterwards does not move those indices.
            Walk(roots);
            _records.TrimExcess();
            foreach (var l in _byType.Values) l.TrimExcess();
            BuildFormIdTable();
        }

        private const uint NAME = 0x454D414E;
        private const uint XCRP = 0x50524358;
        private const uint XCRI = 0x49524358;

        /// <summary>
        /// Holds slot values of index+1 so that the default 0 can mean empty.
        /// </summary>
        private volatile int[] _formIdSlots;   // index+1 into _records, 0 = empty
        private uint _formIdMask;
        private Dictionary<uint, List<EsmNode>> _byBase; // built lazily
        private volatile ulong[] _byParent;              // (parent<<32)|recordIdx, sorted; built lazily
        private const uint XLKR = 0x524B4C58;
        private Dictionary<uint, List<EsmNode>> _byLinkTarget; readonly Dictionary<uint, List<EsmNode>> _byType = new Dictionary<uint, List<EsmNode>>();
        readonly List<EsmNode> _records = new List<EsmNode>();
        readonly object _parentLock = new object();
        readonly object _baseLock = new object();
        readonly object _linkLock = new object();

        /// <summary>
        /// Scrambles IDs before masking, so that closely spaced FormIDs do not all land in
        /// neighbouring slots of the power-of-two table.
        /// </summary>
        private static uint Mix(uint x)
        {
            x ^= x >> 16; x *= 0x7feb352d; x ^= x >> 15; return x; // lowbias32
        }

        /// <summary>
        /// Open addressing with linear probing. Records are added in _records order, so for a
        /// duplicate FormID the earliest record in the walk is the one returned.
        /// </summary>
        private void BuildFormIdTable()
        {
            int n = _records.Count, cap = 8;
            // Keeps the table at most 60% full, so at least one slot is always empty and probing
            // stops. For example, 1000 records gives need 1667, cap 2048 and about 49% load.
            long need = (long)n * 5 / 3 + 1;         // <= 60% load
            while (cap < need && cap < (1 << 30)) cap <<= 1;
            var slots = new int[cap];
            uint mask = (uint)(cap - 1);
            for (int i = 0; i < n; i++)
            {
                uint id = _records[i].FormId, p = Mix(id) & mask;
                while (slots[p] != 0)
                {
                    // uint.MaxValue cannot be a real slot because cap is at most 2^30, so it works
                    // as a "skip insert" marker.
                    if (_records[slots[p] - 1].FormId == id) { p = uint.MaxValue; break; } // dup: first wins
                    p = (p + 1) & mask;
                }
                if (p != uint.MaxValue) slots[p] = i + 1;
            }
            // Both stores come last, mask before the volatile slots write, so a reader that sees
            // the slots also sees the matching mask.
            _formIdMask = mask;
            _formIdSlots = slots;
        }

        /// <summary>Total records flattened into the index.</summary>
        public int Count => _records.Count;

        /// <summary>
        /// Groups are not indexed but are always descended. Records with children are descended
        /// too, so nested records keep file order in _records and _byType.
        /// </summary>
        private void Walk(IReadOnlyList<EsmNode> nodes)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                var n = nodes[i];
                if (!n.IsGroup)
                {
                    _records.Add(n);
                    _byType.TryGetValue(n.Type, out var list);
                    if (list == null) _byType[n.Type] = list = new List<EsmNode>();
                    list.Add(n);
                }
                if (n.Children.Count > 0) Walk(n.Children);
            }
        }

        private static uint Sig(string s) => (uint)(s[0] | (s[1] << 8) | (s[2] << 16) | (s[3] << 24));

        /// <summary>The record with this FormID wrapped as its form model.</summary>
        public TESForm GetForm(uint formId) => TESForm.Wrap(ByFormId(formId));

        /// <summary>Every record of a type, wrapped as its form model.</summary>
        public IEnumerable<TESForm> GetForms(string signature)
        {
            var group = ByFormType(signature);
            for (int i = 0; i < group.Count; i++) yield return TESForm.Wrap(group[i]);
        }

        public IEnumerable<TESForm> GetFormsByBaseObject(uint baseFormId)
        {
            var group = ByBaseObject(baseFormId);
            for (int i = 0; i < group.Count; i++) yield return TESForm.Wrap(group[i]);
        }

        /// <summary>The attack behavior of the form with this FormID, or null if there is no such form.</summary>
        public EsmAttackBehaviorPlan GetAttackBehavior(uint formId) => GetForm(formId)?.GetAttackBehavior(this);

        /// <summary>First record with this FormID, O(1); <c>null</c> if absent.</summary>
        public EsmNode ByFormId(uint formId)
        {
            var s = _formIdSlots;
            // Guards against a lookup that runs before the table is published.
            if (s == null) return null;
            uint p = Mix(formId) & _formIdMask;
            // This ends because the table always has an empty slot.
            while (true)
            {
                int v = s[p];
                if (v == 0) return null;
                var n = _records[v - 1];
                if (n.FormId == formId) return n;
                p = (p + 1) & _formIdMask;
            }
        }

        /// <summary>Placed children of a cell FormID (the cell-child index).</summary>
        public IReadOnlyList<EsmNode> CellChildren(uint cellFormId)
        {
            // Records outside any parent-keyed group are left out of the parent index, so 0 never
            // matches anything.
            if (cellFormId == 0) return Empty;
            var a = EnsureParentIndex();
            // Each entry is (parent << 32) | recordIndex, so one cell's children sit next to each
            // other, ordered by record index. For example, cell 0x0001A2B3 with record 17 becomes
            // 0x0001A2B300000011, and the lower bound of 0x0001A2B300000000 is the cell's first
            // child.
            ulong lo = ((ulong)cellFormId) << 32;
            int i = LowerBound(a, lo);
            if (i >= a.Length || (uint)(a[i] >> 32) != cellFormId) return Empty;
            var res = new List<EsmNode>();
            // Returns a new list on every call.
            for (; i < a.Length && (uint)(a[i] >> 32) == cellFormId; i++) res.Add(_records[(int)(a[i] & 0xFFFFFFFF)]);
            return res;
        }

        private static int LowerBound(ulong[] sorted, ulong key)
        {
            int lo = 0, hi = sorted.Length;
            // The unsigned shift keeps the midpoint right even if lo + hi overflows int.
            while (lo < hi) { int mid = (lo + hi) >>> 1; if (sorted[mid] < key) lo = mid + 1; else hi = mid; }
            return lo;
        }

        /// <summary>
        /// Double-checked build. The array is complete before the volatile write, so lock-free
        /// readers never see it half-filled.
        /// </summary>
        private ulong[] EnsureParentIndex()
        {
            var built = _byParent;
            if (built != null) return built;
            lock (_parentLock)
            {
                if (_byParent != null) return _byParent;
                int n = _records.Count;
                var byParent = new ulong[n];
                int k = 0;
                for (int i = 0; i < n; i++)
                {
                    uint p = _records[i].ParentObjectFormId;
                    // Records without a parent group are dropped, and the array is then shrunk to
                    // the k entries kept.
                    if (p != 0) byParent[k++] = ((ulong)p << 32) | (uint)i;
                }
                if (k != n) Array.Resize(ref byParent, k);
                Array.Sort(byParent);
                return _byParent = byParent;
            }
        }

        /// <summary>The base-object FormID a placed reference names in its NAME field, or 0 if it has none.</summary>
        public uint BaseObjectOf(EsmNode rec) => ReadBaseObject(rec);

        /// <summary>FormIDs listed in a cell's XCRP fields; empty for an unknown cell or unreadable data.</summary>
        public HashSet<uint> CellExcludedRefs(uint cellFormId)
        {
            var set = new HashSet<uint>();
            var cell = ByFormId(cellFormId);
            if (cell == null) return set;
            try
            {
                // Every XCRP field adds to the set. If reading fails part way, the IDs collected
                // so far are still returned.
                foreach (var f in cell.Fields()) if (f.Type == XCRP)
                {
                    var d = f.Data;
                    if (d != null && d.Length >= 8)
                    {
                        // Skips the first four bytes and reads each 4-byte ID after them. For
                        // example, a 12-byte field yields the IDs at offsets 4 and 8.
                        for (int i = 4; i + 4 <= d.Length; i += 4) set.Add(BitConverter.ToUInt32(d, i));
                    }
                }
            }
            catch { }
            return set;
        }

        /// <summary>FormIDs read from a cell's XCRI fields; empty for an unknown cell or unreadable data.</summary>
        public HashSet<uint> CellCombinedRefs(uint cellFormId)
        {
            var set = new HashSet<uint>();
            var cell = ByFormId(cellFormId);
            if (cell == null) return set;
            try
            {
                foreach (var f in cell.Fields()) if (f.Type == XCRI)
                {
                    var d = f.Data;
                    if (d != null && d.Length >= 16)
                    {
                        // The first 8 bytes give a count n. Reading skips a 16-byte lead plus n
                        // 8-byte entries, then takes the first 4 bytes of each 16-byte entry. For
                        // example, n = 2 and length 64 gives reads at offsets 32 and 48.
                        ulong n = BitConverter.ToUInt64(d, 0);
                        // Capping n keeps (int)n * 8 far from int overflow.
                        if (n <= 1_000_000) // sanity
                            for (int i = 16 + (int)n * 8; i + 16 <= d.Length; i += 16) set.Add(BitConverter.ToUInt32(d, i));
                    }
                }
            }
            catch { }
            return set;
        }

        // Secondary, lazily built indexes

        /// <summary>Every record of a type, in file order; empty if none.</summary>
        public IReadOnlyList<EsmNode> ByFormType(string signature) =>
            signature == null || signature.Length != 4 ? Empty : ByFormType(Sig(signature));

        /// <summary>
        /// Returns the live list from the index, which callers must not change.
        /// </summary>
        public IReadOnlyList<EsmNode> ByFormType(uint signature) =>
            _byType.TryGetValue(signature, out var list) ? list : Empty;

        /// <summary>Placed references whose base object is this FormID; the index is built on first use.</summary>
        public IReadOnlyList<EsmNode> ByBaseObject(uint baseFormId)
        {
            EnsureBaseIndex();
            return _byBase.TryGetValue(baseFormId, out var list) ? list : Empty;
        }

        private void EnsureBaseIndex()
        {
            // The map is filled locally and assigned only when complete, so a reader sees either
            // null or the whole map.
            if (_byBase != null) return;
            lock (_baseLock)
            {
                if (_byBase != null) return;
                var map = new Dictionary<uint, List<EsmNode>>();
                // Only the placed-reference types below are indexed. References of any other type
                // never appear here.
                foreach (uint t in PlacedRefTypes)
                    if (_byType.TryGetValue(t, out var group))
                        foreach (var r in group)
                        {
                            // References without a NAME field, or with unreadable data, give 0 and
                            // are not indexed.
                            uint b = ReadBaseObject(r);
                            if (b == 0) continue;
                            if (!map.TryGetValue(b, out var l)) map[b] = l = new List<EsmNode>();
                            l.Add(r);
                        }
                foreach (var l in map.Values) l.TrimExcess();
                _byBase = map;
            }
        }

        private static uint ReadBaseObject(EsmNode rec)
        {
            try
            {
                // The first NAME field with at least 4 bytes wins, and later NAME fields are
                // ignored.
                foreach (var f in rec.Fields())
                    if (f.Type == NAME && f.Data.Length >= 4) return BitConverter.ToUInt32(f.Data, 0);
            }
            catch { } // malformed record data reads as no base object
            return 0;
        }

        /// <summary>Placed references whose XLKR linked reference points at this FormID; the index is built on first use.</summary>
        public IReadOnlyList<EsmNode> ByLinkedRefTarget(uint targetRefId)
        {
            EnsureLinkIndex();
            return _byLinkTarget.TryGetValue(targetRefId, out var list) ? list : Empty;
        }

        private void EnsureLinkIndex()
        {
            if (_byLinkTarget != null) return;
            lock (_linkLock)
            {
                if (_byLinkTarget != null) return;
                var map = new Dictionary<uint, List<EsmNode>>();
                foreach (uint t in PlacedRefTypes)
                    if (_byType.TryGetValue(t, out var group))
                        foreach (var r in group)
                            try
                            {
                                foreach (var f in r.Fields())
                                {
                                    // Each XLKR field adds one entry, so a reference with two
                                    // links to the same target is listed twice for that target.
                                    if (f.Type != XLKR || f.Data.Length < 8) continue;
                                    uint target = BitConverter.ToUInt32(f.Data, 4); // keyword @0, linked ref @+4
                                    if (target == 0) continue;
                                    if (!map.TryGetValue(target, out var l)) map[target] = l = new List<EsmNode>();
                                    l.Add(r);
                                }
                            }
                            catch { }
                foreach (var l in map.Values) l.TrimExcess();
                _byLinkTarget = map;
            }
        }

        /// <summary>Record types of placed references.</summary>
        static readonly uint[] PlacedRefTypes = { Sig("REFR"), Sig("ACHR"), Sig("PGRE"), Sig("PHZD"), Sig("PMIS"), Sig("PARW"), Sig("PBEA"), Sig("PFLA"), Sig("PCON"), Sig("PBAR") };
        /// <summary>
        /// Shared empty result. Its array type keeps callers from adding to it.
        /// </summary>
        static readonly IReadOnlyList<EsmNode> Empty = Array.Empty<EsmNode>();
    }
}
