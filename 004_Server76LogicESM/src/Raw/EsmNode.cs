/*
 * Represents one node of a parsed plugin tree, either a record or a group, linked to its Parent
 * and Children, with record payload fetched from the owning reader only when GetData or Fields is
 * called. Groups reuse the header slots for label, group type and size. Several properties walk up
 * the Parent chain to find the enclosing group keyed by a parent FormID.
 */
namespace Server76.Logic.ESM.Raw
{
    using System;
    using System.Collections.Generic;

    /// <summary>A record or group of a parsed plugin; record data is read from the owning reader on demand.</summary>
    public sealed class EsmNode
    {
        public uint Type;
        public uint FormId;
        public uint Flags;
        public uint DataSize;
        /// <summary>
        /// Start of the record data in the owner's source; the 24-byte record header sits just
        /// before it, which ResourceId and GetHeaderBytes rely on.
        /// </summary>
        public int DataOffset;
        public ushort FormVersion;
        /// <summary>
        /// Stays null for childless nodes, which all share NoChildren through the Children
        /// property.
        /// </summary>
        private List<EsmNode> _children;
        internal EsmReader Owner;
        public EsmNode Parent;

        private static readonly List<EsmNode> NoChildren = new List<EsmNode>();

        public bool IsGroup => Type == EsmSig.GRUP;
        public bool Compressed => (Flags & EsmSig.RecordFlagCompressed) != 0;

        // A group stores its label, type and size in the record header's FormId, Flags and DataSize slots.
        public uint GroupLabel => FormId;
        public uint GroupType => Flags;
        public uint GroupSize => DataSize;

        /// <summary>Offset of the record header in its file; 0 for groups.</summary>
        public uint ResourceId => IsGroup ? 0u : (uint)(DataOffset - 24);

        public List<EsmNode> Children => _children ?? NoChildren;

        internal List<EsmNode> InitChildren() => _children ??= new List<EsmNode>();

        /// <summary>
        /// An empty list is dropped back to null so Children falls back to the shared empty list.
        /// </summary>
        internal List<EsmNode> TrimChildren()
        {
            if (_children == null) return null;
            if (_children.Count == 0) { _children = null; return null; }
            _children.TrimExcess();
            return _children;
        }

        public string Tag => EsmSig.ToText(IsGroup ? EsmSig.GRUP : Type);

        /// <summary>Label of the nearest enclosing group that is keyed by a parent FormID, or 0.</summary>
        public uint ParentObjectFormId
        {
            get
            {
                // The nearest matching ancestor wins, so a record inside a type 9 group within a
                // type 1 group gets the type 9 group's label.
                for (var g = Parent; g != null; g = g.Parent)
                    if (g.IsGroup && IsParentFormIdGroup(g.GroupType)) return g.GroupLabel;
                return 0;
            }
        }

        /// <summary>Type of the nearest enclosing group that is keyed by a parent FormID, or 0.</summary>
        public uint ChildGroupType
        {
            get
            {
                for (var g = Parent; g != null; g = g.Parent)
                    if (g.IsGroup && IsParentFormIdGroup(g.GroupType)) return g.GroupType;
                return 0;
            }
        }

        /// <summary>
        /// Group types 1 and 6 through 10 count as keyed by a parent FormID.
        /// </summary>
        private static bool IsParentFormIdGroup(uint t) => t == 1 || (t >= 6 && t <= 10);

        public string EditorId => Owner?.EditorIdOf(this);

        public string Label
        {
            get
            {
                if (IsGroup) return $"GRUP {GroupLabelText} (type {GroupType}) [{Children.Count}]";
                string compressed = Compressed ? " *" : "";
                string editorId = string.IsNullOrEmpty(EditorId) ? "" : "  \"" + EditorId + "\"";
                return $"{Tag}  {FormId:X8}{editorId}  fv{FormVersion}  res:{ResourceId:X8}{compressed}";
            }
        }

        public string GroupLabelText
        {
            get
            {
                switch (GroupType)
                {
                    case 0: return EsmSig.ToText(GroupLabel);
                    case 2:
                    case 3: return $"block {GroupLabel}";
                    case 4:
                    // The low 16 bits give the first signed coordinate and the high 16 bits the
                    // second: label 0xFFFF0002 reads as grid 2,-1.
                    case 5: return $"grid {(short)(GroupLabel & 0xFFFF)},{(short)(GroupLabel >> 16)}";
                    default: return $"{GroupLabel:X8}";
                }
            }
        }

        public bool PluginLocalized => Owner?.Header?.Localized ?? false;

        public string SourcePath => Owner?.Path;

        public IReadOnlyList<EsmNode> PathFromRoot()
        {
            var path = new List<EsmNode>();
            // Collects from this node up to the root, then reverses so the root comes first.
            for (var n = this; n != null; n = n.Parent) path.Add(n);
            path.Reverse();
            return path;
        }

        public byte[] GetData()
        {
            // Groups and nodes without an owner yield an empty array.
            if (Owner == null || IsGroup) return Array.Empty<byte>();
            return Owner.MaterializeData(Flags, DataOffset, DataSize);
        }

        public IEnumerable<EsmField> Fields()
        {
            if (IsGroup) return Array.Empty<EsmField>();
            return EsmReader.ReadFields(GetData());
        }

        public byte[] GetHeaderBytes()
        {
            if (Owner == null || IsGroup) return Array.Empty<byte>();
            // Copies the 24 header bytes that precede the record data.
            return Owner.CopyRaw(DataOffset - 24, 24);
        }
    }
}
