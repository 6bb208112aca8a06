/*
 * Extracts a named skeleton from a NIF. Load reads the local translation, rotation, scale and
 * child references of each block whose type ends in "Node", links each child to its parent, and
 * multiplies local matrices from every named node up to its root into a world matrix. One
 * dictionary holds these worlds and another holds per-bone debug data. AddAlias, AddAliasFlippedZ
 * and MergeFrom can add or overwrite entries in both afterwards. TryGetBoneWorld and DescribeChain
 * read them, and names match without regard to case.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Server76.Logic.ESM.Raw
{
    /// <summary>
    /// Named bone world transforms of a skinned creature/robot NIF's scene-graph skeleton.
    /// </summary>
    public sealed class NifSkeleton
    {
        private readonly Dictionary<string, Matrix4x4> _boneWorld = new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-bone debug record: parent bone name (null at a root), local translation, uniform
        /// scale taken from the local matrix's determinant, and whether that determinant is
        /// negative (a mirrored basis).
        /// </summary>
        private readonly Dictionary<string, (string Parent, Vector3 Local, float Scale, bool Flip)> _chain = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Composed world of a named bone node (false if it is not in the NIF).</summary>
        public bool TryGetBoneWorld(string boneName, out Matrix4x4 world) => _boneWorld.TryGetValue(boneName ?? "", out world);

        /// <summary>Make a renamed exposure resolve to a real bone's world.</summary>
        public bool AddAlias(string alias, string target)
        {
            // Fails without changing anything if the alias is empty or the target is not a known
            // bone; an existing entry under the alias is overwritten.
            if (string.IsNullOrEmpty(alias) || target is null || !_boneWorld.TryGetValue(target, out var w)) return false;
            _boneWorld[alias] = w;
            if (_chain.TryGetValue(target, out var ch)) _chain[alias] = ch;
            return true;
        }

        /// <summary>Alias for a bone rotated 180 degrees about Z around the bone's own position.</summary>
        public bool AddAliasFlippedZ(string alias, string target)
        {
            if (string.IsNullOrEmpty(alias) || target is null || !_boneWorld.TryGetValue(target, out var w)) return false;
            var p = w.Translation;
            // Moves the bone's world position p to the origin, turns 180 degrees about Z, then
            // moves back. With p=(1,2,3), the point (2,2,3) goes to (1,0,0), then (-1,0,0), then
            // (0,2,3).
            var flip = Matrix4x4.CreateTranslation(-p) * Matrix4x4.CreateRotationZ(MathF.PI) * Matrix4x4.CreateTranslation(p);
            // In System.Numerics' row-vector order the bone's world is applied first, so the flip
            // happens in world space about p; the copied chain record does not reflect the flip.
            _boneWorld[alias] = w * flip;
            if (_chain.TryGetValue(target, out var ch)) _chain[alias] = ch;
            return true;
        }

        /// <summary>Union the bones another skeleton contributes; its bones replace same-named ones.</summary>
        public void MergeFrom(NifSkeleton other)
        {
            if (other is null) return;
            // Entries from the other skeleton win on a name clash; null input leaves this skeleton
            // unchanged.
            foreach (var kv in other._boneWorld) _boneWorld[kv.Key] = kv.Value;
            foreach (var kv in other._chain) _chain[kv.Key] = kv.Value;
        }

        /// <summary>How many named bones were extracted.</summary>
        public int BoneCount => _boneWorld.Count;

        /// <summary>Chain from a bone up to its ancestors, with each bone's local translation, scale and world position.</summary>
        public string DescribeChain(string bone, int maxDepth = 12)
        {
            if (bone is null || !_chain.ContainsKey(bone)) return bone + ": <not a bone>";
            var s = new System.Text.StringBuilder();
            string cur = bone;
            // Follows parent names upward and stops after maxDepth steps, at a root, or at a
            // parent with no chain record.
            for (int i = 0; i < maxDepth && cur is not null && _chain.TryGetValue(cur, out var n); i++)
            {
                string world = _boneWorld.TryGetValue(cur, out var wm) ? $"w({wm.Translation.X:0.#},{wm.Translation.Y:0.#},{wm.Translation.Z:0.#})" : "w?";
                s.Append($"{cur}[t({n.Local.X:0.#},{n.Local.Y:0.#},{n.Local.Z:0.#}) s{n.Scale:0.##}{(n.Flip ? " FLIP" : "")} {world}]");
                cur = n.Parent;
                if (cur is not null) s.Append(" <- ");
            }
            return s.ToString();
        }

        /// <summary>Names of all extracted bones.</summary>
        public IEnumerable<string> BoneNames => _boneWorld.Keys;

        /// <summary>Reads every named *Node block's local transform and child list, then composes each
        /// bone's world transform up its parent chain.</summary>
        public static NifSkeleton Load(byte[] data)
        {
            var nif = NifFile.Parse(data);
            int n = nif.Blocks.Count;
            var local = new Matrix4x4[n];
            int[] parent = new int[n]; string[] name = new string[n];
            // Defaults keep blocks that are skipped or fail to parse neutral: an identity local
            // matrix and no parent.
            for (int i = 0; i < n; i++) { local[i] = Matrix4x4.Identity; parent[i] = -1; }
            var strs = nif.Strings;
            for (int i = 0; i < n; i++)
            {
                var b = nif.Blocks[i];
                if (b.Type is null || !b.Type.EndsWith("Node", System.StringComparison.Ordinal)) continue;
                try
                {
                    int p = b.Offset, end = b.Offset + (int)b.Size;
                    // The name is an index into the NIF string table; an out-of-range index gives
                    // an empty name, and such nodes are later left out of the lookup.
                    int nameIdx = System.BitConverter.ToInt32(data, p); p += 4;
                    name[i] = nameIdx >= 0 && nameIdx < strs.Count ? strs[nameIdx] : "";
                    // Skips the counted list of 4-byte extra-data references, then two further
                    // 4-byte fields.
                    uint extraCount = System.BitConverter.ToUInt32(data, p); p += 4 + (int)extraCount * 4;
                    p += 4 + 4;
                    float tx = System.BitConverter.ToSingle(data, p), ty = System.BitConverter.ToSingle(data, p + 4), tz = System.BitConverter.ToSingle(data, p + 8);
                    p += 12;
                    var rot = new float[9];
                    for (int k = 0; k < 9; k++) { rot[k] = System.BitConverter.ToSingle(data, p); p += 4; }
                    float sc = System.BitConverter.ToSingle(data, p); p += 4;
                    p += 4;
                    local[i] = Compose(rot, tx, ty, tz, sc);
                    // Children: each listed child gets this node as its parent.
                    if (p + 4 <= end)
                    {
                        uint cc = System.BitConverter.ToUInt32(data, p); p += 4;
                        for (int k = 0; k < cc && p + 4 <= end; k++)
                        {
                            int child = System.BitConverter.ToInt32(data, p); p += 4;
                            // A child reference outside the block range is ignored; if two nodes
                            // list the same child, the later node becomes its parent.
                            if (child >= 0 && child < n) parent[child] = i;
                        }
                    }
                }
                catch { }
            }
            var sk = new NifSkeleton();
            for (int i = 0; i < n; i++)
            {
                if (string.IsNullOrEmpty(name[i])) continue;
                var chain = Matrix4x4.Identity;
                // Multiplies the node's local matrix by each ancestor's in turn, so the child
                // transform is applied first. Unnamed ancestors still contribute.
                for (int c = i; c >= 0; c = parent[c]) chain *= local[c];
                sk._boneWorld[name[i]] = chain;
                var tov = local[i].Translation;
                float det = local[i].M11 * (local[i].M22 * local[i].M33 - local[i].M23 * local[i].M32)
                          - local[i].M12 * (local[i].M21 * local[i].M33 - local[i].M23 * local[i].M31)
                          + local[i].M13 * (local[i].M21 * local[i].M32 - local[i].M22 * local[i].M31);
                // For a uniform scale s on a rotation the determinant is s cubed, so a scale of 2
                // gives det 8 and a cube root of 2.
                float sc = MathF.Cbrt(MathF.Abs(det));
                sk._chain[name[i]] = (parent[i] >= 0 ? name[parent[i]] : null, tov, sc, det < 0f);
            }
            return sk;
        }

        /// <summary>
        /// The nine rotation floats are written transposed (r[0], r[1], r[2] become the first
        /// column), each multiplied by the scale, with the translation in the fourth row.
        /// </summary>
        private static Matrix4x4 Compose(float[] r, float tx, float ty, float tz, float s) =>
            new Matrix4x4(
                r[0] * s, r[3] * s, r[6] * s, 0,
                r[1] * s, r[4] * s, r[7] * s, 0,
                r[2] * s, r[5] * s, r[8] * s, 0,
                tx, ty, tz, 1);
    }
}
