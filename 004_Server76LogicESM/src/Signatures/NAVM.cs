/*
 * Parses a navmesh record, decoding the NVNM geometry field into triangles that carry their own
 * copied vertex coordinates, plus links to other meshes. Load walks the record's fields once: NNAM
 * and MNAM are skipped, EDID fills the editor ID, and any unmatched signature is reported and its
 * bytes consumed. NavmeshEdgeLink is the immutable value stored for each link.
 */
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;


namespace Server76.Logic.ESM.Signatures
{
    public class NAVM : TESForm
    {
        public uint Version { get; set; }
        public uint ParentWorldSpace { get; set; }
        public short CellX { get; set; }
        public short CellY { get; set; }
        public uint ParentCell { get; set; }
        public List<TriangleStruct> Triangles { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is non-null when no NVNM field is read, unlike Triangles,
        /// which stays null in that case.
        /// </summary>
        public List<NavmeshEdgeLink> EdgeLinks { get; set; } = new();
        public NAVM() { }

        public NAVM(string signature, BinaryReader reader, long baseOffset)
            : base(signature, reader, baseOffset) { }

        public override void Load()
        {
            foreach (var field in GetFields())
            {
                switch (field.Signature)
                {
                    case "NNAM":
                        field.Reader.Skip(); break;
                    case "MNAM":
                        field.Reader.Skip(); break;
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "NVNM":
                        // An empty NVNM moves straight to the next field, so the Check call at the
                        // end of the loop body is not reached for it.
                        if (field.Length == 0) continue;
                        Version = field.Reader.ReadUInt32();
                        // A second 32-bit value follows the version and is read only to advance
                        // the stream.
                        field.Reader.ReadUInt32();
                        ParentWorldSpace = field.Reader.ReadUInt32();
                        // A nonzero worldspace form is followed by two 16-bit cell coordinates,
                        // stored Y before X. A zero one instead sets both to -32768 and is
                        // followed by a parent cell form: for example, ParentWorldSpace 0 leaves
                        // CellX = CellY = -32768 and takes ParentCell from the next 4 bytes.
                        if (ParentWorldSpace > 0)
                        {
                            CellY = field.Reader.ReadInt16();
                            CellX = field.Reader.ReadInt16();
                        }
                        else
                        {
                            CellY = -32768;
                            CellX = -32768;
                            ParentCell = field.Reader.ReadUInt32();
                        }
                        uint numVertices = field.Reader.ReadUInt32();
                        // Each vertex is three 4-byte floats, 12 bytes, and is kept only in this
                        // local list until the triangles copy it.
                        var vertices = new List<float[]>((int)numVertices);
                        for (int i = 0; i < numVertices; i++)
                        {
                            vertices.Add(new float[] {
                                field.Reader.ReadSingle(),  // X
                                field.Reader.ReadSingle(),  // Y
                                field.Reader.ReadSingle()   // Z
                            });
                        }
                        uint numTriangles = field.Reader.ReadUInt32();
                        var triangles = new List<TriangleStruct>((int)numTriangles);
                        // Each triangle is 21 bytes: three vertex indices and three edge values,
                        // then a float and a byte that are discarded, then 16-bit triangle flags
                        // and 16-bit cover flags.
                        for (int i = 0; i < numTriangles; i++)
                        {
                            short v0 = field.Reader.ReadInt16();
                            short v1 = field.Reader.ReadInt16();
                            short v2 = field.Reader.ReadInt16();
                            short edge01 = field.Reader.ReadInt16();
                            short edge12 = field.Reader.ReadInt16();
                            short edge20 = field.Reader.ReadInt16();
                            field.Reader.ReadSingle();  // Angle
                            field.Reader.ReadByte();    // Unknown
                            TriFlags flags = (TriFlags)field.Reader.ReadUInt16();
                            CoverFlags coverFlags = (CoverFlags)field.Reader.ReadUInt16(); // Cover

                            // Vertex positions are copied in by index, so every index must fall
                            // within the vertex list; a negative or too large index makes the List
                            // indexer throw ArgumentOutOfRangeException.
                            TriangleStruct triangle = new TriangleStruct
                            {
                                V0 = v0,
                                V1 = v1,
                                V2 = v2,
                                Edge01 = edge01,
                                Edge12 = edge12,
                                Edge20 = edge20,
                                Vec0X = vertices[v0][0],
                                Vec0Y = vertices[v0][1],
                                Vec0Z = vertices[v0][2],
                                Vec1X = vertices[v1][0],
                                Vec1Y = vertices[v1][1],
                                Vec1Z = vertices[v1][2],
                                Vec2X = vertices[v2][0],
                                Vec2Y = vertices[v2][1],
                                Vec2Z = vertices[v2][2],
                                Flags = flags,
                                CoverFlags = coverFlags
                            };
                            triangles.Add(triangle);
                        }
                        Triangles = triangles;
                        uint numEdgeLinks = field.Reader.ReadUInt32();
                        var edgeLinks = new List<NavmeshEdgeLink>((int)numEdgeLinks);
                        // Each edge link is 11 bytes: a 32-bit link type, a 32-bit navmesh form, a
                        // 16-bit triangle index and one edge byte.
                        for (int i = 0; i < numEdgeLinks; i++)
                        {
                            NavmeshEdgeLinkType linkType = (NavmeshEdgeLinkType)field.Reader.ReadUInt32();
                            uint navmesh = field.Reader.ReadUInt32();
                            short triangle = field.Reader.ReadInt16();
                            byte edge = field.Reader.ReadByte();
                            edgeLinks.Add(new NavmeshEdgeLink(linkType, navmesh, triangle, edge));
                        }
                        EdgeLinks = edgeLinks;
                        // Discards whatever the field holds after the edge links, sized as the
                        // field length minus the current stream position.
                        field.Reader.ReadBytes((int)(field.Length - field.Reader.BaseStream.Position));
                        break;
                    default:
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }

                field.Check();
            }
        }
    }
    /// <summary>
    /// Immutable record of one edge link as read from NVNM, holding the raw type, navmesh form,
    /// triangle index and edge byte without validating them.
    /// </summary>
    public readonly struct NavmeshEdgeLink
    {
        public readonly NavmeshEdgeLinkType Type;
        public readonly uint Navmesh;
        public readonly short Triangle;
        public readonly byte Edge;
        public NavmeshEdgeLink(NavmeshEdgeLinkType type, uint navmesh, short triangle, byte edge)
        {
            Type = type;
            Navmesh = navmesh;
            Triangle = triangle;
            Edge = edge;
        }
    }
}
