/*
 * Turns a NIF model held in a byte array into a block table, a string table, and decoded shapes
 * and meshes. Parse reads the fixed header and finds the block type table with a heuristic scan.
 * It then gives every block an offset by summing the declared block sizes; from then on, every ref
 * read from the data is an index into that one block list. Node blocks are read first so each
 * decoded mesh can take its parent transform, and the shape pass must come before the texture,
 * skin and alpha passes, which only visit shapes already collected. Geometry is not read from a
 * fixed layout: several guesses at the count fields and vertex stride are decoded, and the
 * best-scoring result is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Server76.Logic.ESM.Raw
{
    /// <summary>
    /// Built only through Parse; every list is filled once there and exposed read-only.
    /// </summary>
    public sealed class NifFile
    {
        /// <summary>
        /// Block type names in table order; a block's TypeIndex indexes into this list.
        /// </summary>
        private readonly List<string> _blockTypes = new List<string>();
        /// <summary>
        /// One entry per block in file order, so a block ref read from the data is an index into
        /// this list.
        /// </summary>
        private readonly List<NifBlockInfo> _blocks = new List<NifBlockInfo>();
        /// <summary>
        /// Every shape that TryReadShape returned, including shapes whose payload failed to parse
        /// and carry only a note.
        /// </summary>
        private readonly List<NifShapeInfo> _shapes = new List<NifShapeInfo>();
        /// <summary>
        /// Only the meshes that decoded; each one is also reachable through its shape's Mesh.
        /// </summary>
        private readonly List<NifMeshInfo> _meshes = new List<NifMeshInfo>();
        /// <summary>
        /// Header string table; name fields and other string indexes resolve through StringAt.
        /// </summary>
        private readonly List<string> _strings = new List<string>();
        /// <summary>
        /// Group values read after the string table, kept raw and not interpreted here.
        /// </summary>
        private readonly List<uint> _groups = new List<uint>();
        /// <summary>
        /// Indexed by block index and filled by ReadNodeHierarchy; a null entry means identity,
        /// either because the block has no parent or because every ancestor's local transform was
        /// identity.
        /// </summary>
        private float[][] _parentTransforms;

        public string Header { get; private set; }
        public uint Version { get; private set; }
        public byte Endian { get; private set; }
        public uint UserVersion { get; private set; }
        public uint NumBlocks { get; private set; }
        public uint BethesdaVersion { get; private set; }
        public string Author { get; private set; }
        public IReadOnlyList<string> BlockTypes => _blockTypes;
        public IReadOnlyList<NifBlockInfo> Blocks => _blocks;
        public IReadOnlyList<NifShapeInfo> Shapes => _shapes;
        public IReadOnlyList<NifMeshInfo> Meshes => _meshes;
        public IReadOnlyList<string> Strings => _strings;
        public IReadOnlyList<uint> Groups => _groups;
        /// <summary>
        /// True when the type table names this type, whether or not any block's type index points
        /// at it.
        /// </summary>
        public bool HasConnectPoints => _blockTypes.Contains("BSConnectPoint::Parents");

        public static NifFile Parse(byte[] data)
        {
            // 0x40 bytes is the smallest input accepted; null or shorter data is rejected before
            // any read.
            if (data == null || data.Length < 0x40)
                throw new InvalidDataException("NIF data is empty or too short.");

            var nif = new NifFile();
            var cur = new Cursor(data);
            // Line keeps the terminating newline byte, so Header ends with it; only the prefix is
            // checked.
            nif.Header = cur.Line();
            if (!nif.Header.StartsWith("Gamebryo File Format", StringComparison.Ordinal))
                throw new InvalidDataException("Not a Gamebryo NIF file.");

            nif.Version = cur.U32();
            nif.Endian = cur.U8();
            nif.UserVersion = cur.U32();
            nif.NumBlocks = cur.U32();
            nif.BethesdaVersion = cur.U32();
            nif.Author = cur.ShortString();

            // The type table has no fixed offset after the author string, so the next 160 bytes
            // are scanned for the first position that passes LooksLikeBlockTypeTable; -1 means
            // none was found.
            int typeTablePos = FindBlockTypeTable(data, cur.Position, nif.NumBlocks);
            if (typeTablePos < 0)
                throw new InvalidDataException("Could not locate the NIF block type table.");

            cur.Position = typeTablePos;
            ushort typeCount = cur.U16();
            for (int i = 0; i < typeCount; i++)
                nif._blockTypes.Add(cur.LenString());

            // One u16 type index per block, then one u32 size per block, both in block order.
            var typeIndexes = new ushort[nif.NumBlocks];
            for (int i = 0; i < typeIndexes.Length; i++)
                typeIndexes[i] = cur.U16();

            var blockSizes = new uint[nif.NumBlocks];
            for (int i = 0; i < blockSizes.Length; i++)
                blockSizes[i] = cur.U32();

            uint stringCount = cur.U32();
            uint maxStringLen = cur.U32();
            // Each entry is limited to the declared maximum length; StringAt resolves indexes by
            // position in this list.
            for (int i = 0; i < stringCount; i++)
                nif._strings.Add(cur.LenString(maxStringLen));

            uint groupCount = cur.U32();
            for (int i = 0; i < groupCount; i++)
                nif._groups.Add(cur.U32());

            // Block data starts right after the group list, and each block begins where the
            // previous one ends. Example: data at 0x300 with sizes 0x40 and 0x80 gives offsets
            // 0x300, 0x340 and 0x3C0.
            int offset = cur.Position;
            for (int i = 0; i < typeIndexes.Length; i++)
            {
                int typeIndex = typeIndexes[i];
                // An index past the type table keeps a placeholder name, so the block still fills
                // its slot and later block refs stay aligned.
                string type = typeIndex >= 0 && typeIndex < nif._blockTypes.Count
                    ? nif._blockTypes[typeIndex]
                    : "<type#" + typeIndex + ">";

                nif._blocks.Add(new NifBlockInfo
                {
                    Index = i,
                    TypeIndex = typeIndex,
                    Type = type,
                    Size = blockSizes[i],
                    Offset = offset
                });

                // The checked cast throws OverflowException for a size above int.MaxValue, which
                // aborts Parse instead of wrapping the running offset.
                offset += checked((int)blockSizes[i]);
            }

            // Must run before the loop below, which reads _parentTransforms through
            // ParentTransformOf.
            nif.ReadNodeHierarchy(data);
            // Fills _shapes and _meshes; the three Resolve passes after it only walk shapes
            // collected here.
            nif.ReadShapeBlocks(data);
            foreach (var mesh in nif._meshes)
                mesh.ParentTransform = nif.ParentTransformOf(mesh.ShapeBlockIndex);
            nif.ResolveTextureSets(data);
            // ResolveSkins needs BoneWeights, which only TryDecodeCandidate sets, so it depends on
            // ReadShapeBlocks having run.
            nif.ResolveSkins(data);
            nif.ResolveAlphaProperties(data);

            return nif;
        }

        /// <summary>
        /// Builds one line: counts of blocks, types, strings and shapes, then the five most
        /// frequent block types, with ties ordered by name, e.g. "12 blocks, 4 types, 9 strings, 2
        /// shape(s) (NiNode x5, BSTriShape x2, ...)".
        /// </summary>
        public string Summary()
        {
            var typeSummary = Blocks
                .GroupBy(b => b.Type)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key)
                .Take(5)
                .Select(g => g.Key + " x" + g.Count());

            string shapeInfo = Shapes.Count == 0
                ? "no shapes"
                : Shapes.Count + " shape(s)";

            // NumBlocks is the header's count, while the type and string counts are what was
            // actually read.
            return NumBlocks + " blocks, "
                + BlockTypes.Count + " types, "
                + Strings.Count + " strings, "
                + shapeInfo
                + " (" + String.Join(", ", typeSummary) + ")";
        }

        /// <summary>
        /// Runs TryReadShape on each block whose type ends in TriShape or Mesh. When the shape has
        /// a mesh and a shader ref that is a valid block index, shader information is copied onto
        /// the mesh.
        /// </summary>
        private void ReadShapeBlocks(byte[] data)
        {
            foreach (var block in _blocks)
            {
                if (!IsShapeBlock(block.Type))
                    continue;

                var shape = TryReadShape(data, block);
                if (shape != null)
                {
                    if (shape.Mesh != null && shape.ShaderPropertyRef >= 0 && shape.ShaderPropertyRef < _blocks.Count)
                    {
                        var shader = _blocks[shape.ShaderPropertyRef];
                        // The flag is set only when the ref points at a block of exactly this
                        // type; any other shader type leaves it false.
                        shape.Mesh.IsEffectShader = shader.Type == "BSEffectShaderProperty";
                        if (shader.Offset + 4 <= data.Length)
                        {
                            // The shader block's first int32 is used as a string-table index;
                            // StringAt turns an out-of-range value into an empty string.
                            int diffusePath = BitConverter.ToInt32(data, shader.Offset);
                            shape.Mesh.MaterialPath = StringAt(diffusePath);
                        }
                        // Called for every valid shader ref, effect shader or not; null means no
                        // value was found.
                        shape.Mesh.HairTintRemap = ReadHairTintRemap(data, shader);
                    }
                    _shapes.Add(shape);
                }
            }
        }

        /// <summary>
        /// Scans the shader block in 4-byte steps, starting at its second word, for the first float
        /// exactly equal to 5.0, and returns the float just before it when that lies in 0..1. The
        /// first match decides: a NaN or out-of-range neighbour gives null, and no later match is
        /// tried. Example: 0.35 at offset 8 followed by 5.0 at offset 12 returns 0.35.
        /// </summary>
        private static float? ReadHairTintRemap(byte[] data, NifBlockInfo shader)
        {
            if (shader == null)
                return null;

            int start = shader.Offset;
            // Clamped to the data length, so a declared size running past the file cannot push
            // reads outside the array.
            int end = Math.Min(shader.Offset + (int)shader.Size, data.Length);

            for (int p = start + 4; p + 4 <= end; p += 4)
            {
                float value = BitConverter.ToSingle(data, p);
                if (value != 5.0f)
                    continue;

                float threshold = BitConverter.ToSingle(data, p - 4);
                if (float.IsNaN(threshold) || threshold < 0.0f || threshold > 1.0f)
                    return null;

                return threshold;
            }

            return null;
        }

        /// <summary>
        /// Works in two passes. First, every texture-set block is parsed into a list of path
        /// strings keyed by block index. Then each shape with a mesh and a valid shader ref picks
        /// one set and copies paths from it onto the mesh.
        /// </summary>
        private void ResolveTextureSets(byte[] data)
        {
            var sets = new Dictionary<int, List<string>>();
            foreach (var b in _blocks)
            {
                if (b.Type != "BSShaderTextureSet")
                    continue;
                try
                {
                    var c = new Cursor(data) { Position = b.Offset };
                    int end = b.Offset + checked((int)b.Size);
                    // More than 64 paths is taken to mean this is not a usable texture set, and
                    // the block is skipped.
                    uint count = c.U32();
                    if (count > 64)
                        continue;
                    var paths = new List<string>((int)count);
                    for (int i = 0; i < count; i++)
                    {
                        uint len = c.U32();
                        // A path longer than 4096 bytes, or one running past the block, ends the
                        // list early; the paths read so far are kept.
                        if (len > 4096 || c.Position + len > end)
                            break;
                        string p = Encoding.UTF8.GetString(data, c.Position, (int)len).TrimEnd('\0');
                        c.Position += (int)len;
                        paths.Add(p);
                    }
                    // Any read failure throws before this line, so that block gets no entry at
                    // all.
                    sets[b.Index] = paths;
                }
                catch { }
            }
            if (sets.Count == 0)
                return;

            foreach (var shape in _shapes)
            {
                if (shape.Mesh == null || shape.ShaderPropertyRef < 0 || shape.ShaderPropertyRef >= _blocks.Count)
                    continue;

                List<string> paths = null;
                // Looks forward from the shader block for the first texture set before the next
                // block whose type contains ShaderProperty. TryGetValue sets paths to null on a
                // miss, so paths is non-null after the loop only when a set was found.
                for (int i = shape.ShaderPropertyRef + 1; i < _blocks.Count; i++)
                {
                    string t = _blocks[i].Type;
                    if (t != null && t.Contains("ShaderProperty", StringComparison.Ordinal))
                        break;
                    if (sets.TryGetValue(i, out paths))
                        break;
                }

                // Fallback: the set whose block index is nearest the shader's. Example: shader at
                // 10, sets at 7 and 14, and a shader block at 12 that ends the forward search; the
                // distances are 3 and 4, so set 7 is used. On equal distances the set enumerated
                // first stays.
                if (paths == null)
                {
                    int best = int.MaxValue;
                    foreach (var kv in sets)
                    {
                        int d = Math.Abs(kv.Key - shape.ShaderPropertyRef);
                        if (d < best)
                        {
                            best = d;
                            paths = kv.Value;
                        }
                    }
                }

                if (paths == null || paths.Count == 0)
                    continue;

                // Slot 0 is the diffuse path and slot 3 the palette path; both have forward
                // slashes turned into backslashes, and blank entries are ignored.
                string diffuse = paths[0];
                if (!string.IsNullOrWhiteSpace(diffuse))
                    shape.Mesh.DiffuseTexturePath = diffuse.Replace('/', '\\');

                if (paths.Count > 3 && !string.IsNullOrWhiteSpace(paths[3]))
                    shape.Mesh.PaletteTexturePath = paths[3].Replace('/', '\\');
            }
        }

        // Pulls the alpha-blend / alpha-test / threshold off each shape's NiAlphaProperty block, so
        // see-through geometry can be drawn instead of treating every mesh as opaque.
        private void ResolveAlphaProperties(byte[] data)
        {
            foreach (var shape in _shapes)
            {
                if (shape.Mesh == null || shape.AlphaPropertyRef < 0 || shape.AlphaPropertyRef >= _blocks.Count)
                    continue;

                // Only a block of exactly this type and at least 3 bytes long is read.
                var ap = _blocks[shape.AlphaPropertyRef];
                if (ap.Type != "NiAlphaProperty" || ap.Size < 3)
                    continue;

                try
                {
                    int end = ap.Offset + checked((int)ap.Size);
                    // A block running past the data is skipped, leaving the mesh's alpha fields as
                    // they were.
                    if (end > data.Length)
                        continue;
                    // The values come from the last three bytes of the block, not from a fixed
                    // offset after its start: a little-endian u16 of flags, then a threshold byte.
                    // Example: trailing bytes ED 12 80 give flags 0x12ED, which sets both bits
                    // 0x0001 and 0x0200, and a threshold of 128/255, about 0.502.
                    ushort flags = (ushort)(data[end - 3] | (data[end - 2] << 8));
                    byte threshold = data[end - 1];
                    shape.Mesh.AlphaBlend = (flags & 0x0001) != 0;
                    shape.Mesh.AlphaTest = (flags & 0x0200) != 0;
                    shape.Mesh.AlphaThreshold = threshold / 255.0f;
                }
                catch { }
            }
        }

        // Builds the skin palette for skinned shapes: for each of the shape's bones its name, the
        // rotation of the bone's node block, and the bind transforms from BSSkin::BoneData.
        private void ResolveSkins(byte[] data)
        {
            foreach (var shape in _shapes)
            {
                // Only shapes whose mesh decoded with bone weights, and whose skin ref is a valid
                // block index, are processed. Bone weights only come from a descriptor layout that
                // has skin data.
                if (shape.Mesh?.BoneWeights == null || shape.SkinRef < 0 || shape.SkinRef >= _blocks.Count)
                    continue;
                var skin = _blocks[shape.SkinRef];
                if (skin.Type != "BSSkin::Instance")
                    continue;
                try
                {
                    // The skin instance is read as one skipped int32, the bone-data block ref, the
                    // bone count, then one int32 node ref per bone.
                    int p = skin.Offset;
                    int end = skin.Offset + checked((int)skin.Size);
                    p += 4; // Skeleton Root Ref
                    int boneDataRef = BitConverter.ToInt32(data, p); p += 4;
                    uint numBones = BitConverter.ToUInt32(data, p); p += 4;
                    // Zero bones, more than 1024, or bone refs running past the block skip the
                    // shape entirely.
                    if (numBones == 0 || numBones > 1024 || p + numBones * 4 > end)
                        continue;

                    var names = new string[numBones];
                    // Nine floats per bone: bone i's rotation occupies rot[i*9] through
                    // rot[i*9+8].
                    var rot = new float[numBones * 9];
                    for (int i = 0; i < numBones; i++)
                    {
                        int boneRef = BitConverter.ToInt32(data, p); p += 4;
                        // A ref outside the block list gives an empty name, and no rotation is
                        // read for that slot.
                        if (boneRef < 0 || boneRef >= _blocks.Count)
                        {
                            names[i] = "";
                            continue;
                        }
                        int boneOff = _blocks[boneRef].Offset;
                        // As with the shader path, the first int32 of the bone's block is treated
                        // as a string index for its name.
                        names[i] = StringAt(BitConverter.ToInt32(data, boneOff)) ?? "";
                        ReadNodeRotation(data, boneOff, _blocks[boneRef].Offset + checked((int)_blocks[boneRef].Size), rot, i * 9);
                    }

                    shape.Mesh.SkinBoneNames = names;
                    shape.Mesh.SkinBoneRotations = rot;
                    // May be null when the bone-data ref is not a valid bone-data block or has too
                    // few entries; names and rotations are set either way.
                    shape.Mesh.SkinBoneBind = ReadSkinBoneBind(data, boneDataRef, (int)numBones);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns one 16-float matrix per bone, in bone-ref order. Returns null when the bone-data
        /// block is out of range, of the wrong type, too short, or declares fewer entries than the
        /// palette.
        /// </summary>
        private float[] ReadSkinBoneBind(byte[] data, int boneDataRef, int numBones)
        {
            if (boneDataRef < 0 || boneDataRef >= _blocks.Count)
                return null;
            var block = _blocks[boneDataRef];
            if (block.Type != "BSSkin::BoneData")
                return null;
            int p = block.Offset;
            int end = block.Offset + checked((int)block.Size);
            uint declared = BitConverter.ToUInt32(data, p);
            p += 4;
            if (declared < numBones) // per-bone transform (68 bytes) must cover the whole palette
                return null;
            // numBones entries of 68 bytes must fit: 16 bytes of bounding sphere, 36 of rotation,
            // 12 of translation and 4 of scale.
            if (p + numBones * 68 > end)
                return null;

            var bind = new float[numBones * 16]; // row-major bind matrices
            for (int i = 0; i < numBones; i++)
            {
                int t = p + i * 68 + 16; // skip the bone bounding sphere (center + radius)
                float m11 = BitConverter.ToSingle(data, t + 0);  float m12 = BitConverter.ToSingle(data, t + 4);  float m13 = BitConverter.ToSingle(data, t + 8);
                float m21 = BitConverter.ToSingle(data, t + 12); float m22 = BitConverter.ToSingle(data, t + 16); float m23 = BitConverter.ToSingle(data, t + 20);
                float m31 = BitConverter.ToSingle(data, t + 24); float m32 = BitConverter.ToSingle(data, t + 28); float m33 = BitConverter.ToSingle(data, t + 32);
                float tx  = BitConverter.ToSingle(data, t + 36); float ty  = BitConverter.ToSingle(data, t + 40); float tz  = BitConverter.ToSingle(data, t + 44);
                float scale = BitConverter.ToSingle(data, t + 48);
                int o = i * 16;
                // The stored rotation is written transposed: row r of the result holds column r of
                // the on-disk rotation times the scale, the translation goes in the last row, and
                // the last column is 0,0,0,1. Example: bone 2 reads its rotation from p + 2*68 +
                // 16 = p + 152 and is written to bind[32..47].
                bind[o + 0] =  m11 * scale; bind[o + 1] =  m21 * scale; bind[o + 2] =  m31 * scale; bind[o + 3] = 0;
                bind[o + 4] =  m12 * scale; bind[o + 5] =  m22 * scale; bind[o + 6] =  m32 * scale; bind[o + 7] = 0;
                bind[o + 8] =  m13 * scale; bind[o + 9] =  m23 * scale; bind[o + 10] = m33 * scale; bind[o + 11] = 0;
                bind[o + 12] =  tx;          bind[o + 13] =  ty;          bind[o + 14] =  tz;          bind[o + 15] = 1;
            }

            return bind;
        }

        // The block's composed parent transform (in the row-major format ReadNodeHierarchy produces),
        // or null if it has none.
        public float[] ParentTransformOf(int blockIndex)
        {
            // Null both for a block whose parent transform is identity and for an index outside
            // the array or before ReadNodeHierarchy has run.
            if (_parentTransforms == null || blockIndex < 0 || blockIndex >= _parentTransforms.Length)
                return null;
            return _parentTransforms[blockIndex];
        }

        // Walks the node hierarchy once: every block whose type ends in "Node" carries its local
        // NiAVObject transform and a list of child block refs. _parentTransforms[i] then holds the
        // composed transform of block i's ancestors (null stands for identity).
        private void ReadNodeHierarchy(byte[] data)
        {
            int count = _blocks.Count;
            // Allocated before the early return, so ParentTransformOf sees an array even when
            // there are no blocks.
            _parentTransforms = new float[count][];
            if (count == 0)
                return;

            var local = new float[count][]; // per-block local transform (NiNode-derived; null otherwise)
            // parent[i] is the block index of i's parent, or -1 while none is known.
            var parent = new int[count];
            for (int i = 0; i < count; i++)
                parent[i] = -1;

            for (int i = 0; i < count; i++)
            {
                var b = _blocks[i];
                if (b.Type == null || !b.Type.EndsWith("Node", StringComparison.Ordinal))
                    continue; // not a transform-bearing node

                int end = b.Offset + checked((int)b.Size);
                float[] matrix;
                int after;
                // A node whose base cannot be read gets no local transform and claims no children,
                // so the blocks it lists keep no parent from it.
                if (!TryReadAvObject(data, b.Offset, end, out matrix, out after))
                    continue;

                local[i] = matrix;

                // After the AVObject base: one u32, then the child count and the child block refs.
                int p = after + 4;
                if (p + 4 > end)
                    continue;
                uint numChildren = BitConverter.ToUInt32(data, p);
                p += 4;
                // A child count larger than the block count, or child refs running past the block,
                // drop all of this node's children.
                if (numChildren > count || p + numChildren * 4 > end)
                    continue;

                for (uint c = 0; c < numChildren; c++)
                {
                    int childRef = BitConverter.ToInt32(data, p);
                    // Self-references are ignored, and a child already claimed keeps its first
                    // parent, so each block has at most one parent.
                    if (childRef >= 0 && childRef < count && childRef != i && parent[childRef] < 0)
                        parent[childRef] = i; // first parent wins
                    p += 4;
                }
            }

            // Compose without recursion: collect each chain up to the first ancestor already done,
            // then compose back down, root-most first. Null stands for identity. The bounded walk
            // guards against cyclic references.
            var done = new bool[count];
            var chain = new List<int>();
            for (int start = 0; start < count; start++)
            {
                chain.Clear();
                int cur = start;
                // chain.Count <= count stops the walk after count+1 entries, so a cycle of parent
                // links ends it.
                while (cur >= 0 && !done[cur] && chain.Count <= count)
                {
                    chain.Add(cur);
                    cur = parent[cur];
                }

                for (int k = chain.Count - 1; k >= 0; k--)
                {
                    int node = chain[k];
                    int par = parent[node];
                    // A node's parent transform is local[par] times par's own parent transform.
                    // Example: root R with local LR, child A with local LA and grandchild B give R
                    // null, A = LR and B = LA·LR. A null (identity) local passes the parent's
                    // value through unchanged.
                    float[] acc = par >= 0 ? _parentTransforms[par] : null; // parent's own parent transform, or identity
                    if (par >= 0 && local[par] != null)
                        acc = acc == null ? local[par] : Multiply(local[par], acc);
                    _parentTransforms[node] = acc;
                    done[node] = true;
                }
            }
        }

        // Reads the NiAVObject base of a node block into `matrix` (row-major 4x4 built from rotation,
        // scale and translation; null when it is the identity) and reports through `after` the byte
        // offset just past the base.
        private static bool TryReadAvObject(byte[] data, int blockOffset, int blockEnd, out float[] matrix, out int after)
        {
            matrix = null;
            after = blockOffset;
            try
            {
                int p = blockOffset + 4; // skip the name index
                uint nameLen = BitConverter.ToUInt32(data, p);
                // Example: with a name-list count of 2, the translation starts at +24, the
                // rotation at +36 and the scale at +72, and after ends at +76.
                p += 4 + checked((int)nameLen) * 4; // count + u32 entries
                p += 8;
                // 12 bytes of translation, 36 of rotation and 4 of scale must fit inside the
                // block.
                if (p + 12 + 36 + 4 > blockEnd)
                    return false;
                float tx = BitConverter.ToSingle(data, p);
                float ty = BitConverter.ToSingle(data, p + 4);
                float tz = BitConverter.ToSingle(data, p + 8);
                p += 12;
                float[] r = new float[9];
                for (int i = 0; i < 9; i++)
                    r[i] = BitConverter.ToSingle(data, p + i * 4); // row-major, as on disk
                p += 36;
                float scale = BitConverter.ToSingle(data, p);
                p += 4;
                after = p;
                // A non-positive or NaN scale is replaced by 1 before the identity test and the
                // matrix build.
                if (scale <= 0f || float.IsNaN(scale))
                    scale = 1f;

                // Translation within 1e-4, and scale and rotation within 1e-5, of the identity
                // values counts as identity.
                bool identity = Math.Abs(tx) < 0.0001f && Math.Abs(ty) < 0.0001f && Math.Abs(tz) < 0.0001f
                    && Math.Abs(scale - 1f) < 0.00001f
                    && Math.Abs(r[0] - 1f) < 0.00001f && Math.Abs(r[4] - 1f) < 0.00001f && Math.Abs(r[8] - 1f) < 0.00001f
                    && Math.Abs(r[1]) < 0.00001f && Math.Abs(r[2]) < 0.00001f && Math.Abs(r[3]) < 0.00001f
                    && Math.Abs(r[5]) < 0.00001f && Math.Abs(r[6]) < 0.00001f && Math.Abs(r[7]) < 0.00001f;
                if (identity)
                    return true; // contributes nothing — leave matrix null

                // As in ReadSkinBoneBind, row r holds column r of the stored rotation times the
                // scale, with the translation in the last row.
                matrix = new float[16]
                {
                    r[0] * scale, r[3] * scale, r[6] * scale, 0,
                    r[1] * scale, r[4] * scale, r[7] * scale, 0,
                    r[2] * scale, r[5] * scale, r[8] * scale, 0,
                    tx,           ty,           tz,           1,
                };
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Row-major 4x4 product a·b.
        private static float[] Multiply(float[] a, float[] b)
        {
            var o = new float[16];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                    o[r * 4 + c] = a[r * 4 + 0] * b[0 + c] + a[r * 4 + 1] * b[4 + c] + a[r * 4 + 2] * b[8 + c] + a[r * 4 + 3] * b[12 + c];
            }
            return o;
        }

        // Reads the 3x3 rotation (row-major) out of a node block's NiAVObject base. Falls back to
        // identity if the block is too short or cannot be read.
        private static void ReadNodeRotation(byte[] data, int blockOffset, int blockEnd, float[] dest, int destOff)
        {
            // The slots are first set to identity (ones at 0, 4 and 8), so any early return or
            // exception leaves identity.
            for (int i = 0; i < 9; i++)
                dest[destOff + i] = (i % 4 == 0) ? 1.0f : 0.0f;
            try
            {
                int p = blockOffset + 4;
                uint nameLen = BitConverter.ToUInt32(data, p);
                p += 4 + (int)nameLen * 4;
                // 20 is the 8 skipped bytes plus the 12-byte translation in TryReadAvObject's
                // layout, so this lands on the same rotation that method reads.
                p += 20; // skip to the rotation
                if (p + 36 > blockEnd)
                    return;
                for (int i = 0; i < 9; i++)
                    dest[destOff + i] = BitConverter.ToSingle(data, p + i * 4);
            }
            catch { }
        }

        /// <summary>
        /// Matches by suffix, so any type ending in TriShape or Mesh goes to TryReadShape, which
        /// decodes geometry for only four named types.
        /// </summary>
        private static bool IsShapeBlock(string type)
        {
            return type != null && (type.EndsWith("TriShape", StringComparison.Ordinal)
                || type.EndsWith("Mesh", StringComparison.Ordinal));
        }

        /// <summary>
        /// Reads the common base with a cursor bounded by the data array, checking the extra-data
        /// array against the block end. Any exception returns a shape holding only the block's
        /// identity and a note with the message, so the caller still lists it.
        /// </summary>
        private NifShapeInfo TryReadShape(byte[] data, NifBlockInfo block)
        {
            var cur = new Cursor(data) { Position = block.Offset };
            int end = block.Offset + checked((int)block.Size);

            try
            {
                int nameRef = cur.I32();
                uint extraCount = cur.U32();
                cur.SkipChecked(extraCount, 4, end);
                int controllerRef = cur.I32();
                uint flags = cur.U32();
                var translation = new NifVector3(cur.F32(), cur.F32(), cur.F32());
                var rotation = new float[9];
                for (int i = 0; i < rotation.Length; i++)
                    rotation[i] = cur.F32();
                float scale = cur.F32();
                int collisionRef = cur.I32();

                var shape = new NifShapeInfo
                {
                    BlockIndex = block.Index,
                    Type = block.Type,
                    Name = StringAt(nameRef),
                    Offset = block.Offset,
                    Size = block.Size,
                    ControllerRef = controllerRef,
                    Flags = flags,
                    Translation = translation,
                    Rotation = rotation,
                    Scale = scale,
                    CollisionRef = collisionRef
                };

                // For this type the three refs sit at a fixed place, after 40 bytes of bounds.
                if (block.Type == "BSSubIndexTriShape")
                {
                    cur.Skip(16); // min/max bound
                    cur.Skip(24); // bounding sphere
                    shape.SkinRef = cur.I32();
                    shape.ShaderPropertyRef = cur.I32();
                    shape.AlphaPropertyRef = cur.I32();
                    shape.VertexDesc = cur.U64();
                    // Bits 44..51 and bits 0..3 of the descriptor are kept as separate fields;
                    // DeriveLayout decodes the full descriptor itself.
                    shape.VertexAttributeFlags = (byte)((shape.VertexDesc >> 44) & 0xFF);
                    shape.VertexSizeNibble = (byte)(shape.VertexDesc & 0x0F);
                    // Only records a diagnostic hint; mesh decoding does not use it.
                    InferCountsFromRemainingBytes(data, cur.Position, end, shape);
                    shape.Mesh = TryDecodeMesh(data, cur.Position, end, shape);
                    if (shape.Mesh != null)
                        _meshes.Add(shape.Mesh);
                }
                else if (block.Type == "BSTriShape" || block.Type == "BSMeshLODTriShape" || block.Type == "BSDynamicTriShape")
                {
                    // Two candidate positions for the Skin/Shader/Alpha refs; the vertex descriptor
                    // follows them, so the position whose descriptor gives a valid layout is used.
                    int activePos = cur.Position+16;
                    // skyPos is 24 bytes past activePos. Each candidate's descriptor is read 12
                    // bytes past its position, after three int32 refs. Example: a cursor at 0x100
                    // gives fhPos 0x110 and skyPos 0x128, with descriptors read at 0x11C and
                    // 0x134.
                    int skyPos = activePos + 24;
                    int fhPos = activePos;
                    long first64Sky = skyPos + 12 + 8 <= end ? (long)BitConverter.ToUInt64(data, skyPos + 12) : 0;
                    ulong first64fh = fhPos + 12 + 8 <= end ? (ulong)(long)BitConverter.ToUInt64(data, fhPos + 12) : 0;
                    bool prefersSky = DeriveLayout((ulong)first64Sky).Valid;
                    bool prefersFh = DeriveLayout(first64fh).Valid;
                    // skyPos is used when its descriptor is valid or when neither is; fhPos is
                    // used only when its descriptor alone is valid.
                    int refsPos = (prefersSky || !prefersFh) ? skyPos : fhPos;
                    cur.Position = refsPos;
                    // Refs and descriptor are read only if they fit; a shape too close to the
                    // block end gets no mesh.
                    if (cur.Position + 12 <= end)
                    {
                        shape.SkinRef = cur.I32();
                        shape.ShaderPropertyRef = cur.I32();
                        shape.AlphaPropertyRef = cur.I32();
                    }
                    if (cur.Position + 8 <= end)
                    {
                        shape.VertexDesc = cur.U64();
                        shape.VertexAttributeFlags = (byte)((shape.VertexDesc >> 44) & 0xFF);
                        shape.VertexSizeNibble = (byte)(shape.VertexDesc & 0x0F);
                        InferCountsFromRemainingBytes(data, cur.Position, end, shape);
                        shape.Mesh = TryDecodeMesh(data, cur.Position, end, shape);
                        if (shape.Mesh != null)
                            _meshes.Add(shape.Mesh);
                    }
                }
                else
                {
                    // Other types matched by IsShapeBlock keep the base fields and this note, but
                    // get no refs and no mesh.
                    shape.Notes = "Shape base parsed; specialized payload parser not implemented.";
                }

                return shape;
            }
            catch (Exception ex)
            {
                return new NifShapeInfo
                {
                    BlockIndex = block.Index,
                    Type = block.Type,
                    Offset = block.Offset,
                    Size = block.Size,
                    Notes = "Shape parse failed: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Returns an empty string, not null, for any index outside the table, including negative
        /// refs.
        /// </summary>
        private string StringAt(int index)
        {
            if (index < 0 || index >= _strings.Count)
                return "";
            return _strings[index];
        }

        /// <summary>
        /// Scans up to 32 bytes ahead in 2-byte steps for the first u32, u16, u32 triple in
        /// plausible ranges. It records that triple, with its offset from the block start, as text.
        /// </summary>
        private static void InferCountsFromRemainingBytes(byte[] data, int start, int end, NifShapeInfo shape)
        {
            for (int p = start; p <= Math.Min(end - 12, start + 32); p += 2)
            {
                uint possibleTriangleBytes = BitConverter.ToUInt32(data, p);
                ushort possibleVertexCount = BitConverter.ToUInt16(data, p + 4);
                uint possibleVertexDataBytes = BitConverter.ToUInt32(data, p + 6);
                if (possibleTriangleBytes > 0 && possibleTriangleBytes < 200000
                    && possibleVertexCount > 0
                    && possibleVertexDataBytes > 0 && possibleVertexDataBytes < 100000000)
                {
                    shape.GeometryHint =
                        "candidate counts at +0x" + (p - shape.Offset).ToString("X") +
                        ": u32 " + possibleTriangleBytes +
                        ", u16 " + possibleVertexCount +
                        ", u32 " + possibleVertexDataBytes;
                    return;
                }
            }

            shape.GeometryHint = "geometry counts not pinned";
        }

        /// <summary>
        /// Decodes every candidate and keeps the best score: eight per valid triangle, plus one per
        /// vertex, minus fifty per out-of-range vertex, minus 500 more if no triangles survive.
        /// Example: 100 valid triangles, 60 vertices and 2 bad vertices score 800 + 60 - 100 = 760.
        /// Ties keep the earlier candidate; null when none decodes.
        /// </summary>
        private static NifMeshInfo TryDecodeMesh(byte[] data, int countStart, int blockEnd, NifShapeInfo shape)
        {
            var layout = DeriveLayout(shape.VertexDesc);
            NifMeshInfo best = null;
            int bestScore = int.MinValue;

            foreach (var candidate in BuildMeshCandidates(data, countStart, blockEnd, layout))
            {
                var mesh = TryDecodeCandidate(data, candidate, blockEnd, shape, layout);
                if (mesh == null)
                    continue;

                int score = mesh.ValidTriangleCount * 8
                    + mesh.Vertices.Count
                    - mesh.InvalidVertexCount * 50;
                if (mesh.Triangles.Count == 0)
                    score -= 500;
                if (score > bestScore)
                {
                    best = mesh;
                    bestScore = score;
                }
            }

            return best;
        }

        // Derives a vertex layout from the BSVertexDesc, or VertexLayout.None when the descriptor
        // is unset. Starting from the stride in the descriptor beats guessing it from the payload.
        private static VertexLayout DeriveLayout(ulong desc)
        {
            if (desc == 0) return VertexLayout.None;
            // The four-bit fields count dwords: bits 0..3 give the stride, 8..11 the UV offset and
            // 28..31 the skin offset; bits 44..59 are attribute flags. Example: nibbles 8 and 4
            // give a stride of 32 and a UV offset of 16.
            int vertexDwords = (int)(desc & 0x0F);
            int uvDwords = (int)((desc >> 8) & 0x0F);
            int skinDwords = (int)((desc >> 28) & 0x0F);
            int attrs = (int)((desc >> 44) & 0xFFFF);
            bool hasVertices = (attrs & 0x001) != 0;
            bool hasUVs = (attrs & 0x002) != 0;
            bool hasNormals = (attrs & 0x400) != 0;
            // The skin block needs 12 bytes (four half weights and four index bytes) inside the
            // stride. Example: a skin nibble of 5 gives offset 20 and needs a stride of at least
            // 32.
            bool hasSkin = (attrs & 0x040) != 0 && skinDwords * 4 >= 4 && skinDwords * 4 + 12 <= vertexDwords * 4;
            int stride = vertexDwords * 4;
            int uvOffset = uvDwords * 4;
            int skinOffset = skinDwords * 4;
            // Full precision needs the vertex flag and a 4-aligned stride of 8 to 128 bytes. When
            // UVs are present, it also needs a UV offset of at least 4 with room for two halves.
            bool fullPrec = hasVertices && stride >= 8 && stride <= 128 && stride % 4 == 0
                && (!hasUVs || (uvOffset >= 4 && uvOffset + 4 <= stride));
            return new VertexLayout(stride, uvOffset, hasNormals, hasUVs, fullPrec, skinOffset, hasSkin);
        }

        /// <summary>
        /// Lazily proposes candidates by treating each 2-byte step, up to 40 bytes past start, as a
        /// count header in three arrangements. The vertex data is taken to follow that header
        /// directly. The first two arrangements read two u16 counts in either order plus a u32
        /// size; the third reads a u32 triangle count, a u16 vertex count and a u32 size.
        /// </summary>
        private static IEnumerable<MeshCandidate> BuildMeshCandidates(byte[] data, int start, int end, VertexLayout layout)
        {
            int scanEnd = Math.Min(end - 12, start + 40);
            for (int pos = start; pos <= scanEnd; pos += 2)
            {
                if (pos + 8 <= end)
                {
                    ushort firstCount = BitConverter.ToUInt16(data, pos);
                    ushort secondCount = BitConverter.ToUInt16(data, pos + 2);
                    uint dataSize = BitConverter.ToUInt32(data, pos + 4);
                    foreach (var c in CandidatesFromCounts(pos + 8, firstCount, secondCount, dataSize, "u16 tri, u16 vert, u32 data", layout))
                        yield return c;
                    foreach (var c in CandidatesFromCounts(pos + 8, secondCount, firstCount, dataSize, "u16 vert, u16 tri, u32 data", layout))
                        yield return c;
                }

                if (pos + 10 <= end)
                {
                    uint triangles = BitConverter.ToUInt32(data, pos);
                    ushort vertices = BitConverter.ToUInt16(data, pos + 4);
                    uint dataSize = BitConverter.ToUInt32(data, pos + 6);
                    foreach (var c in CandidatesFromCounts(pos + 10, triangles, vertices, dataSize, "u32 tri, u16 vert, u32 data", layout))
                        yield return c;
                }
            }
        }

        private static IEnumerable<MeshCandidate> CandidatesFromCounts(int dataStart, uint triangles, uint vertices, uint dataSize, string layoutName, VertexLayout layout)
        {
            // A vertex count of 0 or above 250000, or a triangle count above 500000, yields
            // nothing.
            if (vertices == 0 || vertices > 250000 || triangles > 500000)
                yield break;

            // With a valid descriptor layout, only its stride is tried and the size read from the
            // data is ignored.
            if (layout.Valid)
            {
                yield return new MeshCandidate(dataStart, (int)vertices, (int)triangles, layout.Stride,
                    (uint)(vertices * layout.Stride), layoutName + ", desc stride " + layout.Stride);
                yield break;
            }

            // Without one, a data size that divides evenly gives a stride; 3200 bytes for 100
            // vertices gives 32. The fixed strides below are yielded as well.
            if (dataSize >= vertices * 8 && dataSize <= vertices * 160 && dataSize % vertices == 0)
            {
                int inferredStride = (int)(dataSize / vertices);
                if (inferredStride >= 8 && inferredStride <= 160)
                    yield return new MeshCandidate(dataStart, (int)vertices, (int)triangles, inferredStride, dataSize, layoutName);
            }

            foreach (int stride in new int[] { 16, 20, 24, 28, 32, 36, 40, 44, 48, 52, 56, 60, 64, 72, 80 })
            {
                yield return new MeshCandidate(dataStart, (int)vertices, (int)triangles, stride,
                    (uint)(vertices * stride), layoutName + ", stride " + stride);
            }
        }

        /// <summary>
        /// Rejects a candidate whose vertex data would run past the block. It then decodes
        /// positions, UVs and skin per vertex, and reads triangles from the bytes right after the
        /// vertices.
        /// </summary>
        private static NifMeshInfo TryDecodeCandidate(byte[] data, MeshCandidate candidate, int blockEnd, NifShapeInfo shape, VertexLayout layout)
        {
            long vertexBytes = (long)candidate.VertexCount * candidate.Stride;
            if (candidate.VertexCount <= 0 || candidate.VertexDataOffset < 0
                || candidate.VertexDataOffset + vertexBytes > blockEnd)
                return null;

            // The descriptor's offsets are trusted only when the candidate uses its stride.
            // Otherwise positions are read as half floats, and UVs are taken at offset 8 for
            // strides of 12 or more.
            bool derived = layout.Valid && candidate.Stride == layout.Stride;
            bool fullPrec = derived && layout.FullPrec && candidate.Stride >= 12;
            int uvOffset = derived ? (layout.HasUV ? layout.UvOffset : -1) : (candidate.Stride >= 12 ? 8 : -1);
            bool hasSkin = derived && layout.HasSkin;
            int skinOffset = layout.SkinOffset;
            var vertices = new List<NifVector3>(Math.Min(candidate.VertexCount, 100000));
            var uvs = uvOffset >= 0 ? new List<NifVector2>(Math.Min(candidate.VertexCount, 100000)) : null;
            var bw = hasSkin ? new float[candidate.VertexCount * 4] : null;
            var bi = hasSkin ? new int[candidate.VertexCount * 4] : null;

            int invalid = 0;
            for (int i = 0; i < candidate.VertexCount; i++)
            {
                int vertexPos = candidate.VertexDataOffset + (i * candidate.Stride);
                float x, y, z;
                if (fullPrec)
                {
                    x = BitConverter.ToSingle(data, vertexPos);
                    y = BitConverter.ToSingle(data, vertexPos + 4);
                    z = BitConverter.ToSingle(data, vertexPos + 8);
                }
                else
                {
                    x = HalfAt(data, vertexPos);
                    y = HalfAt(data, vertexPos + 2);
                    z = HalfAt(data, vertexPos + 4);
                }

                if (!IsSanePosition(x, y, z))
                {
                    invalid++;
                    // Bad positions are still added; decoding gives up only once they exceed
                    // max(32, count/4), e.g. 250 for 1000 vertices.
                    if (invalid > Math.Max(32, candidate.VertexCount / 4))
                        return null;
                }

                vertices.Add(new NifVector3(x, y, z));
                if (uvs != null)
                {
                    float u = HalfAt(data, vertexPos + uvOffset);
                    float v = HalfAt(data, vertexPos + uvOffset + 2);
                    // A non-finite UV component becomes 0.
                    uvs.Add(new NifVector2(float.IsFinite(u) ? u : 0.0f, float.IsFinite(v) ? v : 0.0f));
                }

                if (hasSkin)
                {
                    // Four little-endian float16 bone weights, then four u8 bone indices.
                    for (int wi = 0; wi < 4; wi++)
                    {
                        bw[i * 4 + wi] = HalfAt(data, vertexPos + skinOffset + wi * 2);
                        bi[i * 4 + wi] = data[vertexPos + skinOffset + 8 + wi];
                    }
                }
            }

            if (!HasSaneBounds(vertices))
                return null;

            int triangleDataOffset = candidate.VertexDataOffset + (int)vertexBytes;
            var triangles = new List<NifTriangle>();
            int validTriangles = 0;
            // Each triangle is three u16 indexes (6 bytes); all three must be below the vertex
            // count and distinct to be kept. If the whole list does not fit in the block, none are
            // read.
            if (candidate.TriangleCount > 0 && triangleDataOffset + (candidate.TriangleCount * 6) <= blockEnd)
            {
                for (int i = 0; i < candidate.TriangleCount; i++)
                {
                    int p = triangleDataOffset + (i * 6);
                    ushort a = BitConverter.ToUInt16(data, p);
                    ushort b = BitConverter.ToUInt16(data, p + 2);
                    ushort c = BitConverter.ToUInt16(data, p + 4);
                    if (a < candidate.VertexCount && b < candidate.VertexCount && c < candidate.VertexCount && a != b && b != c && a != c)
                    {
                        triangles.Add(new NifTriangle(a, b, c));
                        validTriangles++;
                    }
                }
            }

            // Fewer than half of min(declared, 64) valid triangles discards the list, leaving a
            // point cloud. Example: with 200 declared, 32 are needed, so 31 valid clears them all.
            if (candidate.TriangleCount > 0 && validTriangles < Math.Min(candidate.TriangleCount, 64) / 2)
                triangles.Clear();

            return new NifMeshInfo
            {
                ShapeBlockIndex = shape.BlockIndex,
                ShapeName = shape.Name,
                ShapeType = shape.Type,
                ShapeTranslation = shape.Translation,
                ShapeRotation = shape.Rotation,
                ShapeScale = shape.Scale,
                VertexDataOffset = candidate.VertexDataOffset,
                TriangleDataOffset = triangleDataOffset,
                VertexCount = candidate.VertexCount,
                TriangleCount = candidate.TriangleCount,
                VertexStride = candidate.Stride,
                Vertices = vertices,
                UVs = uvs ?? new List<NifVector2>(),
                BoneWeights = bw,
                BoneIndices = bi,
                Triangles = triangles,
                ValidTriangleCount = validTriangles,
                InvalidVertexCount = invalid,
                DecodeStatus = triangles.Count > 0
                    ? "decoded " + vertices.Count + " vertices, " + triangles.Count + " triangles (" + candidate.Layout + ")"
                    : "decoded " + vertices.Count + " vertices as point cloud (" + candidate.Layout + ")"
            };
        }

        /// <summary>
        /// Reads two bytes in machine byte order and reinterprets them as an IEEE half.
        /// </summary>
        private static float HalfAt(byte[] data, int offset)
        {
            ushort bits = BitConverter.ToUInt16(data, offset);
            return (float)BitConverter.UInt16BitsToHalf(bits);
        }

        /// <summary>
        /// Each axis must be finite and strictly within ±100000.
        /// </summary>
        private static bool IsSanePosition(float x, float y, float z)
        {
            return float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z)
                && Math.Abs(x) < 100000
                && Math.Abs(y) < 100000
                && Math.Abs(z) < 100000;
        }

        /// <summary>
        /// Fewer than 3 vertices fails, and the largest axis extent must lie between 0.001 and
        /// 100000, so a mesh collapsed to one point is rejected.
        /// </summary>
        private static bool HasSaneBounds(List<NifVector3> vertices)
        {
            if (vertices.Count < 3)
                return false;

            float minX = vertices.Min(v => v.X);
            float maxX = vertices.Max(v => v.X);
            float minY = vertices.Min(v => v.Y);
            float maxY = vertices.Max(v => v.Y);
            float minZ = vertices.Min(v => v.Z);
            float maxZ = vertices.Max(v => v.Z);
            float dx = maxX - minX;
            float dy = maxY - minY;
            float dz = maxZ - minZ;
            float maxDim = Math.Max(dx, Math.Max(dy, dz));
            return maxDim > 0.001f && maxDim < 100000;
        }

        private static int FindBlockTypeTable(byte[] data, int start, uint numBlocks)
        {
            // Positions stop 160 bytes after start or 8 bytes before the data end, whichever comes
            // first; every byte offset is tried, not just aligned ones.
            int limit = Math.Min(data.Length - 8, start + 160);
            for (int p = start; p <= limit; p++)
            {
                ushort count = BitConverter.ToUInt16(data, p);
                if (count == 0 || count > 4096)
                    continue;

                if (LooksLikeBlockTypeTable(data, p, count, numBlocks))
                    return p;
            }

            return -1;
        }

        private static bool LooksLikeBlockTypeTable(byte[] data, int pos, ushort typeCount, uint numBlocks)
        {
            var cur = new Cursor(data) { Position = pos + 2 };
            var types = new List<string>(typeCount);
            for (int i = 0; i < typeCount; i++)
            {
                // A null from LenString means the length ran past the data, which rejects this
                // position.
                string s = cur.LenString();
                if (s == null)
                    return false;
                if (s.Length < 2 || s.Length > 96)
                    return false;
                // Names are limited to letters, digits and a few punctuation characters, which
                // rules out most random bytes.
                if (!s.All(ch => char.IsLetterOrDigit(ch) || ch == ':' || ch == '_' || ch == ' ' || ch == '*' || ch == '-'))
                    return false;
                types.Add(s);
            }

            // At least one name must contain "Ni" or "BS".
            if (!types.Any(t => t.Contains("Ni", StringComparison.Ordinal)
                || t.Contains("BS", StringComparison.Ordinal)))
                return false;

            // Type index table follows the strings, then the block sizes.
            for (int i = 0; i < numBlocks; i++)
            {
                ushort t = cur.U16();
                // Every block's type index must fall inside the table just read.
                if (t >= typeCount)
                    return false;
            }

            // Room must remain for numBlocks u32 sizes plus 12 bytes: the three u32 values Parse
            // reads next (string count, maximum string length and group count).
            return cur.Position + (numBlocks * 4) + 12 <= data.Length;
        }

        /// <summary>
        /// Sequential reader over the array. Each read calls Require first and throws
        /// EndOfStreamException rather than reading past the end; Position can be set directly to
        /// jump.
        /// </summary>
        private sealed class Cursor
        {
            private readonly byte[] _data;

            public Cursor(byte[] data)
            {
                _data = data;
            }

            public int Position { get; set; }

            public byte U8()
            {
                Require(1);
                return _data[Position++];
            }

            public ushort U16()
            {
                Require(2);
                ushort value = BitConverter.ToUInt16(_data, Position);
                Position += 2;
                return value;
            }

            public uint U32()
            {
                Require(4);
                uint value = BitConverter.ToUInt32(_data, Position);
                Position += 4;
                return value;
            }

            public int I32()
            {
                Require(4);
                int value = BitConverter.ToInt32(_data, Position);
                Position += 4;
                return value;
            }

            public ulong U64()
            {
                Require(8);
                ulong value = BitConverter.ToUInt64(_data, Position);
                Position += 8;
                return value;
            }

            public float F32()
            {
                Require(4);
                float value = BitConverter.ToSingle(_data, Position);
                Position += 4;
                return value;
            }

            public void Skip(int count)
            {
                Require(count);
                Position += count;
            }

            public void SkipChecked(uint count, int elementSize, int maxPosition)
            {
                // count * elementSize is computed as long, so the bound checks see the full
                // product.
                long bytes = checked(count * elementSize);
                if (bytes > int.MaxValue || Position + bytes > maxPosition)
                    throw new InvalidDataException("NIF block array exceeds block size.");
                Skip((int)bytes);
            }

            public string Line()
            {
                int start = Position;
                // Reads up to and including the first 0x0A byte, or to the end of the data if
                // there is none.
                while (Position < _data.Length && _data[Position++] != 0x0A) { }
                return Encoding.ASCII.GetString(_data, start, Position - start);
            }

            public string ShortString()
            {
                int len = U8();
                if (len == 0)
                    return "";

                // The declared length includes a trailing NUL; if the final byte is a NUL it is
                // dropped from the text, but all declared bytes are still consumed.
                Require(len);
                int textLen = len;
                if (_data[Position + textLen - 1] == 0)
                    textLen--;
                string value = Encoding.UTF8.GetString(_data, Position, textLen);
                Position += len;
                return value;
            }

            /// <summary>
            /// Returns null, without throwing, when the length exceeds maxLen or the remaining
            /// bytes; the four length bytes are consumed either way. Trailing NULs are trimmed from
            /// the result.
            /// </summary>
            public string LenString(uint maxLen = 1048576)
            {
                uint len = U32();
                if (len > maxLen || len > (uint)(_data.Length - Position))
                    return null;
                string value = Encoding.UTF8.GetString(_data, Position, (int)len);
                Position += (int)len;
                return value.TrimEnd('\0');
            }

            private void Require(int count)
            {
                // A negative Position also fails, so a bad jump is caught on the next read.
                if (Position < 0 || Position + count > _data.Length)
                    throw new EndOfStreamException();
            }
        }
    }
}
