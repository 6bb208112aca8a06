/*
 * Reads a static object form in one pass over its subrecords, filling bounds, placement defaults,
 * layer, preview and snap references, flags, forced location ref types, property curves, name,
 * destructible data, direction/material values and a navigation mesh. Model and destruction data
 * come from helper groups matched by tag set in the default branch; the destruction helper gets
 * the index by reference so it can take in following subrecords. The NVNM branch decodes a vertex
 * table and a triangle table and stores each triangle as resolved coordinates in MeshTriangles.
 * Signatures not matched anywhere are reported and their bytes skipped.
 */
namespace Server76.Logic.ESM.Signatures
{
    using Common;
    using ESM;
    using ESM.SubSignatures;
    using Newtonsoft.Json;
    using Server76.Logic.ESM;
    using Services.ServiceClasses;
    using System.ComponentModel.DataAnnotations;
    using System.Reflection.Metadata;
    using Server76.Common;
    using Server76.Logic.ESM.ESMProcessor;
    using static Signatures.ACTI;
    using static Signatures.STAT;

    /// <summary>
    /// Static
    /// </summary>
    public class STAT : ESMProcessor.TESForm
    {
        public STAT()
        {
        }

        public STAT(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
        {
        }

        /// <summary>
        /// Reinterprets FormFlags as ACTI_STAT_SCOL_TREEFlags on every access; nothing is stored.
        /// </summary>
        public ACTI_STAT_SCOL_TREEFlags StatFlags => (ACTI_STAT_SCOL_TREEFlags)FormFlags;

        public VMAD Virtualmachineadapter {get; set;}

        public ObjectboundsStruct Objectbounds {get; set;}

        public OPDSStruct Objectplacementdefaults {get; set;}

        public uint Previewtransform {get; set;}

        public uint Defaultlayer {get; set;}

        /// <summary>
        /// Modelgroup and Destructible start as empty instances because their Load methods are fed
        /// several subrecords in turn; Forcedlocreftypes and Properties have no initializer and
        /// stay null unless FTYP or PRPS appear.
        /// </summary>
        public MODL Modelgroup { get; set; } = new MODL();

        public uint Snaptemplate {get; set;}

        public DEST Destructible {get; set;} = new DEST();

        public ATXFLAG Atxflags {get; set;}

        public List<uint> Forcedlocreftypes {get; set;}

        public List<ActorCurveStruct> Properties {get; set;}

        public string Name {get; set;}

        public DestructibleobjectfactionsStruct Destructibleobjectfactions {get; set;}

        /// <summary>
        /// Four 4-byte values from DNAM, 16 bytes, read in declaration order.
        /// </summary>
        public class DirectionmaterialStruct
        {
            public float f30120Degrees {get; set;}
            public uint Material {get; set;}
            public float Leafamplitude {get; set;}
            public float Leaffrequency {get; set;}
        }

        public DirectionmaterialStruct Directionmaterial {get; set;}

        public NAM1LODPStruct NAM1LODP {get; set;}

        /// <summary>
        /// Only Load assigns this; it stays null when the form has no non-empty NVNM.
        /// </summary>
        public List<TriangleStruct> MeshTriangles {get; private set;}

        public override void Load()
        {
            var subrecords = GetFields();
            // Indexed so DEST.Load can advance i over subrecords it takes in; the loop's i++ then
            // moves past the last one consumed.
            for (var i = 0; i < subrecords.Count; i++)
            {
                var subrecord = subrecords[i];
                switch (subrecord.Signature)
                {
                    // PHST content is discarded through Reader.Skip.
                    case "PHST":
                    {
                        subrecord.Reader.Skip();
                        break;
                    }
                    case "EDID":
                    {
                        EditorId = subrecord.Reader.ReadNullTerminatedString(0);
                        break;
                    }
                    case "VMAD":
                    {
                        Virtualmachineadapter = subrecord.ReadVMAD();
                        break;
                    } 
                    case "OBND":
                    {
                        Objectbounds = subrecord.ReadObjectBounds();
                        break;
                    }
                    case "OPDS":
                    {
                        Objectplacementdefaults = new OPDSStruct(subrecord.Reader);
                        break;
                    }
                    case "PTRN":
                    {
                        Previewtransform = subrecord.Reader.ReadUInt32();
                        break;
                    }
                    case "DEFL":
                    {
                        Defaultlayer = subrecord.Reader.ReadUInt32();
                        break;
                    }
                    case "SNTP":
                    {
                        Snaptemplate = subrecord.Reader.ReadUInt32();
                        break;
                    }
                    case "XALG":
                    {
                        // ReadULong is passed the subrecord length before the value is cast to
                        // ATXFLAG.
                        Atxflags = (ATXFLAG)subrecord.Reader.ReadULong(subrecord.Length);
                        break;
                    }
                    // Reads 4-byte form ids until the stream reaches the subrecord's end, so a
                    // 12-byte FTYP yields three ids; each FTYP replaces the previous list.
                    case "FTYP":
                    {
                        Forcedlocreftypes = [];
                        // The end position is fixed before reading, since the loop condition
                        // compares against the moving stream position.
                        var end = subrecord.Reader.BaseStream.Position + subrecord.Length;

                        while (subrecord.Reader.BaseStream.Position < end)
                        {
                            Forcedlocreftypes.Add(subrecord.Reader.ReadUInt32());
                        }
                        break;
                    }
                    // Each entry is 12 bytes: actor value id, float value and curve table id; a
                    // 36-byte PRPS gives three entries, and each PRPS replaces the previous list.
                    case "PRPS":
                    {
                        Properties = [];
                        var end = subrecord.Reader.BaseStream.Position + subrecord.Length;

                        while (subrecord.Reader.BaseStream.Position < end)
                        {
                            var a = new ActorCurveStruct();
                            a.Actorvalue = subrecord.Reader.ReadUInt32();
                            a.Value = subrecord.Reader.ReadSingle();
                            a.Curvetable = subrecord.Reader.ReadUInt32();
                            Properties.Add(a);
                        }
                        break;
                    }
                    case "FULL":
                    {
                        Name = subrecord.ReadDisplayString();
                        break;
                    }
                    default:
                    {
                        // Tag-set groups are checked before the individual signatures below, so a
                        // signature in MODL.Tags or DEST.Tags never reaches them.
                        if (MODL.Tags.Contains(subrecord.Signature))
                        {
                            Modelgroup.Load(subrecord.Reader, subrecord.Signature, this);
                        }
                        else if (DEST.Tags.Contains(subrecord.Signature))
                        {
                            // Receives the whole subrecord list and i by reference, letting it
                            // read subrecords after the current one.
                            Destructible.Load(subrecord.Reader, subrecord.Signature, this, subrecords, ref i);
                        }
                        else if (subrecord.Signature == "DOFA")
                        {
                            Destructibleobjectfactions = subrecord.ReadDestructibleObjectFactions();
                        }
                        else if (subrecord.Signature == "DNAM")
                        {
                            Directionmaterial = new DirectionmaterialStruct
                            {
                                f30120Degrees = subrecord.Reader.ReadSingle(),
                                Material = subrecord.Reader.ReadUInt32(),
                                Leafamplitude = subrecord.Reader.ReadSingle(),
                                Leaffrequency = subrecord.Reader.ReadSingle()
                            };
                        }
                        else if (subrecord.Signature == "NVNM")
                        {
                            // An empty NVNM is left untouched; break exits the switch, and Check
                            // still runs for it.
                            if (subrecord.Length == 0)
                            {
                                break;
                            }

                            // Header: two 4-byte values discarded, then a flag; a non-zero flag
                            // means one more 4-byte value to discard, and one further 4-byte value
                            // precedes the vertex count.
                            subrecord.Reader.ReadBytes(4);

                            subrecord.Reader.ReadBytes(4);
                            var hasnavmesh = subrecord.Reader.ReadUInt32();

                            if (hasnavmesh != 0)
                            {
                                subrecord.Reader.ReadBytes(4);
                            }

                            subrecord.Reader.ReadBytes(4);
                            var vertexcount = subrecord.Reader.ReadUInt32();
                            // Each vertex is three floats, 12 bytes; the list is pre-sized from
                            // the count read just above.
                            var verticesx = new List<float[]>((int)vertexcount);

                            for (var a = 0; a < vertexcount; a++)
                            {
                                verticesx.Add([
                                    subrecord.Reader.ReadSingle(),
                                    subrecord.Reader.ReadSingle(),
                                    subrecord.Reader.ReadSingle()
                                ]);
                            }

                            var trianglecount = subrecord.Reader.ReadUInt32();
                            var triangles = new List<TriangleStruct>();

                            // Each triangle takes 21 bytes: three 16-bit vertex indices, three
                            // 16-bit edge values, a float weight, one material byte and two 16-bit
                            // flag fields. Edges, weight and material are read only to keep the
                            // stream in step.
                            for (var a = 0; a < trianglecount; a++)
                            {
                                var vec0 = subrecord.Reader.ReadInt16();
                                var vec1 = subrecord.Reader.ReadInt16();
                                var vec2 = subrecord.Reader.ReadInt16();

                                var edge01 = subrecord.Reader.ReadInt16();
                                var edge12 = subrecord.Reader.ReadInt16();
                                var edge20 = subrecord.Reader.ReadInt16();

                                var weight = subrecord.Reader.ReadSingle();
                                var material = subrecord.Reader.ReadByte();

                                var flags = (TriFlags)subrecord.Reader.ReadUInt16();

                                var coverFlags = (CoverFlags)subrecord.Reader.ReadUInt16();

                                // Indices are resolved here into coordinates, so the stored
                                // triangle carries positions rather than indices; for example
                                // index 2 copies verticesx[2][0], [1] and [2] into the matching X,
                                // Y and Z. An index that is negative or not below the vertex count
                                // makes the list indexer throw ArgumentOutOfRangeException.
                                var newtri = new TriangleStruct
                                {
                                    Vec0X = verticesx[vec0][0],
                                    Vec0Y = verticesx[vec0][1],
                                    Vec0Z = verticesx[vec0][2],

                                    Vec1X = verticesx[vec1][0],
                                    Vec1Y = verticesx[vec1][1],
                                    Vec1Z = verticesx[vec1][2],

                                    Vec2X = verticesx[vec2][0],
                                    Vec2Y = verticesx[vec2][1],
                                    Vec2Z = verticesx[vec2][2],

                                    Flags = flags,
                                    CoverFlags = coverFlags
                                };

                                triangles.Add(newtri);
                            }

                            // Replaces any earlier mesh; the break here leaves the switch
                            // directly.
                            MeshTriangles = triangles;
                            break;
                        }
                        else if (subrecord.Signature == "MNAM")
                        {
                            // MNAM content is read past without being kept.
                            subrecord.Reader.ReadBytes(subrecord.Length);
                        }
                        else if (subrecord.Signature == "NAM1")
                        {

                        }
                        else if (subrecord.Signature == "LODP")
                        {

                        }

                        else
                        {
                            // Anything not matched above is reported against this form's signature
                            // and its Length bytes consumed.
                            ESMImporter.ReportMissingField(subrecord.Signature, Signature);
                            subrecord.Reader.ReadBytes(subrecord.Length);
                        }
                        break;
                    }
                }
                // Runs after every subrecord, including the NVNM early exit.
                subrecord.Check();
            }
        }
    }
}
