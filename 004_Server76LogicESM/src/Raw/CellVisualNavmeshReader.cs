/*
 * Reads navigation-mesh records to decide whether one belongs to a cell and to pull out its
 * triangles for drawing. Both paths parse the same NVNM field. Its header holds two skipped 32-bit
 * values and a parent worldspace id, then either two 16-bit grid coordinates or a parent cell id.
 * MatchesCell needs only that header, read by ReadHeader, while ReadTriangles continues into the
 * vertex and triangle tables through ReadNvnm. No state is kept.
 */
using System.Numerics;
using Server76.Common;

namespace Server76.Logic.ESM.Raw;

public static class CellVisualNavmeshReader
{
    /// <summary>
    /// Returns false for a missing or non-NAVM record, or one with no NVNM field of at least 16
    /// bytes. A worldspace navmesh matches only when the plan has the same nonzero worldspace id
    /// and both grid coordinates equal the header's, so a plan without CellX or CellY never matches
    /// it. An interior navmesh matches on parent cell id alone.
    /// </summary>
    public static bool MatchesCell(EsmNode? navmRecord, CellVisualPlan plan)
    {
        var header = ReadHeader(navmRecord);
        if (header == null)
            return false;
        if (header.ParentWorldSpace != 0)
            return plan.WorldSpaceFormId != 0 &&
                header.ParentWorldSpace == plan.WorldSpaceFormId &&
                plan.CellX.HasValue &&
                plan.CellY.HasValue &&
                header.CellX == plan.CellX.Value &&
                header.CellY == plan.CellY.Value;
        return header.ParentCell == plan.CellFormId;
    }

    /// <summary>
    /// Parses only the first NVNM field, whatever its length; a record without one gives an empty
    /// list.
    /// </summary>
    public static List<CellVisualNavTriangle> ReadTriangles(EsmNode navmRecord)
    {
        var form = TESForm.Wrap(navmRecord);
        foreach (var field in form.Fields())
        {
            if (field.Tag == "NVNM")
                return ReadNvnm(field.Data);
        }
        return new List<CellVisualNavTriangle>();
    }

    private static NavmeshHeader? ReadHeader(EsmNode? navmRecord)
    {
        if (navmRecord == null || navmRecord.IsGroup || navmRecord.Tag != "NAVM")
            return null;
        foreach (var field in TESForm.Wrap(navmRecord).Fields())
        {
            if (field.Tag != "NVNM" || field.Data.Length < 16)
                continue;
            using var stream = new MemoryStream(field.Data, writable: false);
            using var reader = new BinaryReader(stream);
            reader.ReadUInt32();
            reader.ReadUInt32();
            var worldspace = reader.ReadUInt32();
            if (worldspace != 0)
            {
                // Y is stored before X, so the reads run in that order.
                var y = reader.ReadInt16();
                var x = reader.ReadInt16();
                return new NavmeshHeader { ParentWorldSpace = worldspace, CellX = x, CellY = y };
            }
            return new NavmeshHeader { ParentCell = reader.ReadUInt32() };
        }
        return null;
    }

    private static List<CellVisualNavTriangle> ReadNvnm(byte[] data)
    {
        var result = new List<CellVisualNavTriangle>();
        // Under 20 bytes, the 16-byte header plus the vertex count cannot be present.
        if (data == null || data.Length < 20)
            return result;

        using var stream = new MemoryStream(data, writable: false);
        using var reader = new BinaryReader(stream);
        try
        {
            reader.ReadUInt32();
            reader.ReadUInt32();
            var parentWorldspace = reader.ReadUInt32();
            if (parentWorldspace != 0)
            {
                reader.ReadInt16();
                reader.ReadInt16();
            }
            else
            {
                reader.ReadUInt32();
            }

            var vertexCount = reader.ReadUInt32();
            // Counts above these caps return an empty list before allocating, which bounds memory
            // on corrupt data.
            if (vertexCount > 1000000)
                return result;
            var vertices = new Vector3[vertexCount];
            for (var i = 0; i < vertices.Length; i++)
                vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

            var triangleCount = reader.ReadUInt32();
            if (triangleCount > 2000000)
                return result;
            for (var i = 0; i < triangleCount; i++)
            {
                // Each triangle entry is 21 bytes: three vertex indices, then three 16-bit values,
                // a float and a byte that are skipped, then triangle and cover flags.
                var a = reader.ReadInt16();
                var b = reader.ReadInt16();
                var c = reader.ReadInt16();
                reader.ReadInt16();
                reader.ReadInt16();
                reader.ReadInt16();
                reader.ReadSingle();
                reader.ReadByte();
                var flags = (TriFlags)reader.ReadUInt16();
                var cover = (CoverFlags)reader.ReadUInt16();
                // Bad indices drop just that triangle, not the mesh.
                if (a < 0 || b < 0 || c < 0 || a >= vertices.Length || b >= vertices.Length || c >= vertices.Length)
                    continue;
                result.Add(new CellVisualNavTriangle
                {
                    A = vertices[a],
                    B = vertices[b],
                    C = vertices[c],
                    Flags = flags,
                    CoverFlags = cover,
                });
            }
        }
        catch
        {
            // Any read error, such as data ending mid-table, discards what was gathered, so
            // callers get every in-range triangle or none.
            result.Clear();
        }

        return result;
    }

    private sealed class NavmeshHeader
    {
        public uint ParentWorldSpace { get; set; }
        public short CellX { get; set; }
        public short CellY { get; set; }
        public uint ParentCell { get; set; }
    }
}
