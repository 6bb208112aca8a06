/*
 * Converts a parsed NIF model into one anonymous object for a preview view: a text summary,
 * per-shape and per-block rows, block counts per type, and flattened mesh geometry. Build
 * assembles everything and calls Flatten and Tris once for each mesh that has vertices. Offsets
 * become hex strings. Every mesh gets null Uvs and a TextureId of -1.
 */
using Server76.Logic.ESM.Raw;

namespace Server76.Launcher.Classes.Preview;

internal static class NifDetailsPayload
{
    /// <summary>
    /// Types are sorted by count, highest first, with ties ordered by name. Blocks whose type is
    /// null form one group, shown as "". A shape's Vertex text stays empty when VertexDesc is zero.
    /// </summary>
    public static object Build(string path, NifFile nif) =>
        new
        {
            Path = path,
            Summary = $"Path: {path}\r\n" +
                      $"Header: {nif.Header?.TrimEnd()}\r\n" +
                      $"Version: 0x{nif.Version:X8}  UserVersion: {nif.UserVersion}  BSVersion: {nif.BethesdaVersion}  Endian: {nif.Endian}\r\n" +
                      $"Author: {nif.Author}\r\n{nif.Summary()}",
            Shapes = nif.Shapes.Select(s => new
            {
                Index = s.BlockIndex,
                Type = s.Type ?? "",
                Name = s.Name ?? "",
                Offset = "0x" + s.Offset.ToString("X"),
                Size = s.Size,
                Refs = $"skin {s.SkinRef}, shader {s.ShaderPropertyRef}, alpha {s.AlphaPropertyRef}",
                Vertex = s.VertexDesc == 0 ? "" : $"0x{s.VertexDesc:X16} attrs 0x{s.VertexAttributeFlags:X2}",
                Geometry = s.GeometryHint + (string.IsNullOrEmpty(s.Notes) ? "" : " " + s.Notes)
            }).ToList(),
            Blocks = nif.Blocks.Select(b => new
            {
                Index = b.Index,
                Type = b.Type ?? "",
                TypeId = b.TypeIndex,
                Offset = "0x" + b.Offset.ToString("X"),
                Size = b.Size
            }).ToList(),
            Types = nif.Blocks.GroupBy(b => b.Type)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key)
                .Select(g => new { Type = g.Key ?? "", Count = g.Count() }).ToList(),
            Meshes = nif.Meshes.Where(m => m.Vertices.Count > 0).Select(m => new
            {
                Name = m.ShapeName ?? "",
                Vertices = Flatten(m),
                Triangles = Tris(m),
                Uvs = (float[]?)null,
                TextureId = -1
            }).ToList()
        };

    /// <summary>
    /// Packs vertices as consecutive x, y, z floats, each rounded to two decimals. For example,
    /// vertex 0 at (1.234, 2.5, 3) fills slots 0 to 2 with 1.23, 2.5 and 3.
    /// </summary>
    private static float[] Flatten(NifMeshInfo mesh)
    {
        var arr = new float[mesh.Vertices.Count * 3];
        for (var i = 0; i < mesh.Vertices.Count; i++)
        {
            arr[i * 3] = MathF.Round(mesh.Vertices[i].X, 2);
            arr[i * 3 + 1] = MathF.Round(mesh.Vertices[i].Y, 2);
            arr[i * 3 + 2] = MathF.Round(mesh.Vertices[i].Z, 2);
        }

        return arr;
    }

    /// <summary>
    /// Outputs three indices per kept triangle, in the order stored, so they index straight into
    /// Flatten's vertex triples.
    /// </summary>
    private static int[] Tris(NifMeshInfo mesh)
    {
        var vertexCount = mesh.Vertices.Count;
        var list = new List<int>(mesh.Triangles.Count * 3);
        foreach (var t in mesh.Triangles)
        {
            // A triangle is dropped whole if any corner is at or past the vertex count. With 3
            // vertices, (0, 1, 3) is skipped while (0, 1, 2) is kept.
            if (t.A < vertexCount && t.B < vertexCount && t.C < vertexCount)
            {
                list.Add(t.A);
                list.Add(t.B);
                list.Add(t.C);
            }
        }

        return list.ToArray();
    }
}
