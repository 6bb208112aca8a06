/*
 * Holds the results of inspecting NIF files (blocks, shapes, decoded meshes and small vector
 * types) and fetches asset bytes by relative path. NifAssetLoader first looks for a loose file
 * under a data directory. If there is none, it uses a NifAssetIndex when one is supplied, and
 * otherwise scans every BA2 archive. NifAssetIndex is built once from a BA2Importer into two
 * case-insensitive maps, one keyed by normalized full path and one by bare file name, and later
 * lookups read only those maps until Clear empties them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Server76.Logic.ESM.Raw
{
    public sealed class NifBlockInfo
    {
        public int Index { get; set; }
        public int TypeIndex { get; set; }
        public string Type { get; set; }
        public uint Size { get; set; }
        public int Offset { get; set; }
    }

    public sealed class NifShapeInfo
    {
        public int BlockIndex { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public int Offset { get; set; }
        public uint Size { get; set; }
        public uint Flags { get; set; }
        public int ControllerRef { get; set; }
        public int CollisionRef { get; set; }
        public NifVector3 Translation { get; set; }
        public float[] Rotation { get; set; }
        public float Scale { get; set; }
        public ulong VertexDesc { get; set; }
        public byte VertexAttributeFlags { get; set; }
        public byte VertexSizeNibble { get; set; }
        public string GeometryHint { get; set; }
        public string Notes { get; set; }
        public NifMeshInfo Mesh { get; set; }
        /// <summary>
        /// The three reference fields default to -1, meaning no reference; Summary prints the skin,
        /// shader and alpha part only when SkinRef or ShaderPropertyRef is non-negative.
        /// </summary>
        public int SkinRef { get; set; } = -1;
        public int ShaderPropertyRef { get; set; } = -1;
        public int AlphaPropertyRef { get; set; } = -1;

        /// <summary>
        /// Builds one line of text, and each optional part is an empty string when its field is
        /// null, empty or zero. For example, BlockIndex 3, Type BSTriShape and Name Body with
        /// nothing else set give #3 BSTriShape "Body".
        /// </summary>
        public string Summary()
        {
            string namePart = string.IsNullOrEmpty(Name) ? "" : " \"" + Name + "\"";
            // VertexDesc is printed as sixteen hex digits and the attribute flags as two, both
            // only when VertexDesc is non-zero.
            string vdescPart = VertexDesc == 0 ? "" : $" vdesc 0x{VertexDesc:X16} attrs 0x{VertexAttributeFlags:X2}";
            // AlphaPropertyRef alone never triggers this part; it is shown only alongside a set
            // skin or shader reference.
            string skinPart = (SkinRef >= 0 || ShaderPropertyRef >= 0)
                ? $" skin {SkinRef}, shader {ShaderPropertyRef}, alpha {AlphaPropertyRef}"
                : "";
            string geomPart = string.IsNullOrEmpty(GeometryHint) ? "" : " (" + GeometryHint + ")";
            // Only DecodeStatus is taken from the mesh, so a mesh with a null status adds just a
            // space.
            string meshPart = Mesh == null ? "" : " " + Mesh.DecodeStatus;
            string notesPart = string.IsNullOrEmpty(Notes) ? "" : " - " + Notes;
            return $"#{BlockIndex} {Type}{namePart}{vdescPart}{skinPart}{geomPart}{meshPart}{notesPart}";
        }
    }

    public sealed class NifMeshInfo
    {
        public int ShapeBlockIndex { get; set; }
        public string ShapeType { get; set; }
        public string ShapeName { get; set; }
        public NifVector3 ShapeTranslation { get; set; }
        public float[] ShapeRotation { get; set; }
        public float[] ParentTransform { get; set; }
        public int VertexDataOffset { get; set; }
        public int TriangleDataOffset { get; set; }
        public int VertexCount { get; set; }
        public int TriangleCount { get; set; }
        public int VertexStride { get; set; }
        public int ValidTriangleCount { get; set; }
        public int InvalidVertexCount { get; set; }
        public string DecodeStatus { get; set; }
        public bool IsEffectShader { get; set; }
        public float? HairTintRemap { get; set; }
        public string DiffuseTexturePath { get; set; }
        public string MaterialPath { get; set; }
        public string PaletteTexturePath { get; set; }
        public bool AlphaTest { get; set; }
        public bool AlphaBlend { get; set; }
        public float[] BoneWeights { get; set; }
        public int[] BoneIndices { get; set; }
        public string[] SkinBoneNames { get; set; }
        public float[] SkinBoneBind { get; set; }
        public float[] SkinBoneRotations { get; set; }
        /// <summary>
        /// Defaults to 1.0 so an unset scale leaves positions unchanged in size.
        /// </summary>
        public float ShapeScale { get; set; } = 1.0f;
        public List<NifVector3> Vertices { get; set; } = new List<NifVector3>();
        public List<NifVector2> UVs { get; set; } = new List<NifVector2>();
        public List<NifTriangle> Triangles { get; set; } = new List<NifTriangle>();
        public float AlphaThreshold { get; set; } = 0.5f;
        /// <summary>
        /// True only when all three skin arrays are non-null; their lengths are not compared here.
        /// </summary>
        public bool HasSkin { get { return BoneWeights != null && BoneIndices != null && SkinBoneNames != null; } }
        /// <summary>
        /// Requires exactly one UV per vertex and at least one UV. Vertices is read for its count,
        /// so it must be non-null whenever UVs is.
        /// </summary>
        public bool HasUVs { get { return UVs != null && UVs.Count == Vertices.Count && UVs.Count > 0; } }
    }

    public readonly struct NifTriangle
    {
        /// <summary>
        /// Indices are ushort, so a triangle can only address vertices 0 to 65535.
        /// </summary>
        public readonly ushort A, B, C;
        public NifTriangle(ushort a, ushort b, ushort c) { A = a; B = b; C = c; }
    }

    public readonly struct NifVector3
    {
        public readonly float X, Y, Z;
        public NifVector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        /// <summary>
        /// Each component is shown with at most three decimals, e.g. 1.23456 prints as 1.235.
        /// </summary>
        public override string ToString() { return $"{X:0.###}, {Y:0.###}, {Z:0.###}"; }
    }

    public readonly struct NifVector2
    {
        public readonly float U, V;
        public NifVector2(float u, float v) { U = u; V = v; }
        public override string ToString() { return $"{U:0.###}, {V:0.###}"; }
    }

    internal readonly struct VertexLayout
    {
        public readonly int Stride;
        public readonly int UvOffset;
        public readonly bool FullPrec;
        public readonly bool HasUV;
        public readonly bool Valid;
        public readonly int SkinOffset;
        public readonly bool HasSkin;

        public VertexLayout(int stride, int uvOffset, bool fullPrec, bool hasUV, bool valid, int skinOffset = 0, bool hasSkin = false)
        {
            Stride = stride; UvOffset = uvOffset; FullPrec = fullPrec; HasUV = hasUV; Valid = valid; SkinOffset = skinOffset; HasSkin = hasSkin;
        }
        /// <summary>
        /// An all-default layout with Valid false and Stride 0, for when no layout applies.
        /// </summary>
        public static readonly VertexLayout None = new VertexLayout(0, 0, false, false, false, 0, false);
    }

    internal readonly struct MeshCandidate
    {
        public readonly int VertexDataOffset;
        public readonly int VertexCount;
        public readonly int TriangleCount;
        public readonly int Stride;
        public readonly uint DataSize;
        public readonly string Layout;
        public MeshCandidate(int vertexDataOffset, int vertexCount, int triangleCount, int stride, uint dataSize, string layout)
        {
            VertexDataOffset = vertexDataOffset; VertexCount = vertexCount;
            TriangleCount = triangleCount; Stride = stride; DataSize = dataSize; Layout = layout;
        }
    }

    public sealed class NifAssetIndex
    {
        /// <summary>
        /// Holds one entry per normalized path. When two archives contain the same path, the first
        /// one added wins.
        /// </summary>
        private readonly Dictionary<string, SharpBSABA2.ArchiveEntry> _byPath =
            new Dictionary<string, SharpBSABA2.ArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keeps every entry that shares a file name, in the order archives and files were
        /// enumerated, so Find can choose among them.
        /// </summary>
        private readonly Dictionary<string, List<SharpBSABA2.ArchiveEntry>> _byFileName =
            new Dictionary<string, List<SharpBSABA2.ArchiveEntry>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null importer gives an empty index whose Load always returns null. Entries that are
        /// null or have blank paths are skipped.
        /// </summary>
        public static NifAssetIndex Create(BA2Importer ba2)
        {
            var idx = new NifAssetIndex();
            if (ba2 == null) return idx;
            foreach (SharpBSABA2.Archive archive in ba2.GetBA2List())
            {
                foreach (SharpBSABA2.ArchiveEntry entry in archive.Files)
                {
                    if (entry == null || string.IsNullOrWhiteSpace(entry.FullPath)) continue;
                    string key = NormalizeKey(entry.FullPath);
                    if (!idx._byPath.ContainsKey(key)) idx._byPath.Add(key, entry);
                    // The name comes from the normalized key. A key ending in a separator gives an
                    // empty name, which is not indexed by name.
                    string byName = FileNameOf(key);
                    if (!string.IsNullOrWhiteSpace(byName))
                    {
                        List<SharpBSABA2.ArchiveEntry> list;
                        if (!idx._byFileName.TryGetValue(byName, out list))
                        {
                            list = new List<SharpBSABA2.ArchiveEntry>(1);
                            idx._byFileName.Add(byName, list);
                        }
                        list.Add(entry);
                    }
                }
            }
            return idx;
        }

        private static readonly char[] PathSeparators = new char[] { '\\', '/' };

        /// <summary>
        /// Returns null for a blank path or when no entry matches; otherwise returns the bytes read
        /// from the matched entry's data stream.
        /// </summary>
        public byte[] Load(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) return null;
            string key = NormalizeKey(relativePath);
            SharpBSABA2.ArchiveEntry match = Find(key);
            return match == null ? null : match.GetDataStream().ToArray();
        }

        public void Clear()
        {
            _byPath.Clear();
            _byFileName.Clear();
        }

        /// <summary>
        /// First tries the exact path, then falls back to the file name alone. A single entry with
        /// that name is returned even if its folders differ: a lookup of meshes\a\x.nif finds
        /// meshes\b\x.nif when that is the only x.nif.
        /// </summary>
        private SharpBSABA2.ArchiveEntry Find(string normalized)
        {
            SharpBSABA2.ArchiveEntry exact;
            if (_byPath.TryGetValue(normalized, out exact)) return exact;
            string name = FileNameOf(normalized);
            List<SharpBSABA2.ArchiveEntry> byName;
            if (string.IsNullOrWhiteSpace(name) || !_byFileName.TryGetValue(name, out byName)) return null;
            if (byName.Count == 1) return byName[0];
            // With several same-named entries, it prefers one whose path ends with the lookup key.
            // For a\x.nif against meshes\b\x.nif and meshes\a\x.nif, the second is chosen; with no
            // suffix match, the first listed is returned.
            var narrowed = byName.FirstOrDefault(e => NormalizeKey(e.FullPath).EndsWith(normalized, StringComparison.OrdinalIgnoreCase));
            return narrowed ?? byName[0];
        }

        private static string NormalizeKey(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            // Paths with no forward slash and no leading backslash are returned unchanged without
            // allocating. Case is left alone because both maps compare ignoring case.
            if (path.IndexOf('/') < 0 && path[0] != '\\') return path;
            // For example, /Meshes/x.nif becomes Meshes\x.nif.
            return path.Replace('/', '\\').TrimStart('\\');
        }

        private static string FileNameOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            // Both slash kinds count as separators, so a\b/c.nif gives c.nif.
            int sep = path.LastIndexOfAny(PathSeparators);
            return sep >= 0 ? path.Substring(sep + 1) : path;
        }
    }

    public static class NifAssetLoader
    {
        /// <summary>
        /// Without an index, any archive lookup falls back to the linear scan below.
        /// </summary>
        public static byte[] Load(string relativePath, string dataDirectory, BA2Importer ba2)
        {
            return Load(relativePath, dataDirectory, ba2, null);
        }

        public static byte[] Load(string relativePath, string dataDirectory, BA2Importer ba2, NifAssetIndex index)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) return null;
            // For example, /Data/Textures/a.dds becomes Data\Textures\a.dds and then
            // Textures\a.dds after the next line.
            string rel = relativePath.Replace('/', '\\').TrimStart('\\');
            // Substring(5) drops exactly the five characters of the Data\ prefix.
            if (rel.StartsWith(@"Data\", StringComparison.OrdinalIgnoreCase)) rel = rel.Substring(5);

            if (!string.IsNullOrEmpty(dataDirectory))
            {
                string loose = Path.Combine(dataDirectory, rel);
                // A loose file on disk takes precedence over any archive copy.
                if (File.Exists(loose)) return File.ReadAllBytes(loose);
            }

            // Without an importer, the index is not consulted even when one is passed.
            if (ba2 == null) return null;

            // When an index is given, its result is final, including null; the scan below does not
            // run.
            if (index != null) return index.Load(rel);

            string lower = rel.ToLowerInvariant();
            string baseName = Path.GetFileName(rel);
            // Archives are tried in GetBA2List order. Within each archive, a path-suffix match is
            // tried before a bare file-name match, and the first hit returns. Because the
            // comparisons ignore case, lowering rel does not change which entries match.
            foreach (SharpBSABA2.Archive a in ba2.GetBA2List())
            {
                var e = a.Files.FirstOrDefault(f => f.FullPath.Replace('/', '\\').EndsWith(lower, StringComparison.OrdinalIgnoreCase))
                     ?? a.Files.FirstOrDefault(f => f.FileName.Equals(baseName, StringComparison.OrdinalIgnoreCase));
                if (e != null) return e.GetDataStream().ToArray();
            }
            return null;
        }
    }
}
