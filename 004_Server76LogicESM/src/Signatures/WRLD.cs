/*
 * Reads one world-space record by walking its subrecords and storing each payload in a typed
 * property. Load takes the fields from GetFields in stream order and switches on each
 * four-character signature. It reads the payload through that field's reader and then calls
 * field.Check before moving on. Single-value fields overwrite their property. Repeating fields
 * such as XCLW, WHGT, NAM0/NAM9 and WLEV add entries to lists. The activeBound field carries state
 * from a NAM0 to the NAM9 that follows it. The nested classes hold the grouped values read from
 * multi-part fields.
 */
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Server76.Logic.ESM.Signatures
{
    public class WRLD : TESForm
    {
        /// <summary>
        /// Holds the bounds entry most recently opened by NAM0. NAM9 writes its Max into this same
        /// object, so each NAM9 depends on an earlier NAM0 in the same record.
        /// </summary>
        ObjectboundsStruct activeBound;

        public WRLD() { }
        /// <summary>
        /// Passes the signature, reader and offset to TESForm. The subrecords are read only later,
        /// when Load is called.
        /// </summary>
        public WRLD(string signature, BinaryReader reader, long baseOffset)
        : base(signature, reader, baseOffset)
        { }

        public string Name { get; set; }
        public uint WorldSpace { get; set; }
        public byte Pnam { get; set; }
        public short FixeddimensionscentercellX { get; set; }
        public short FixeddimensionscentercellY { get; set; }
        public uint Interiorlighting { get; set; }
        public uint Encounterzone { get; set; }
        public uint Location { get; set; }
        public uint Climate { get; set; }
        public uint Water { get; set; }
        public uint Lodwatertype { get; set; }
        public float Lodwaterheight { get; set; }
        public LanddataStruct Landdata { get; set; }
        public string Mapimage { get; set; }
        public MapdataStruct Mapdata { get; set; }
        public WorldmapoffsetdataStruct Worldmapoffsetdata { get; set; }
        public float Distantlodmult { get; set; }
        public ulong Flags { get; set; }
        public uint Landscapetextures { get; set; }
        public uint Music { get; set; }
        public string Canopyshadow { get; set; }
        public string Waterenvmap { get; set; }
        public string Hdloddiffusetexture { get; set; }
        public string Hdlodnormaltexture { get; set; }
        /// <summary>
        /// Stays null until an OFST field is read. Each OFST then replaces the list instead of
        /// adding to it.
        /// </summary>
        public List<uint> Offsetdatarows { get; set; }
        public CELL.HeightMapData heightMapData { get; set; }
        /// <summary>
        /// These collections start out empty, so repeated subrecords can add to them without a null
        /// check.
        /// </summary>
        public MODL Modelgroup { get; set; } = new MODL();
        public List<ObjectboundsStruct> Objectbounds { get; set; } = new List<ObjectboundsStruct>();
        public List<short[]> Cellwaterheightlocations { get; set; } = new List<short[]>();
        public List<float> Waterheights { get; set; } = new List<float>();

        public List<WorlddefaultleveldataStruct> Worlddefaultleveldata { get; set; } = new List<WorlddefaultleveldataStruct>();

        /// <summary>
        /// Each case must consume exactly its own payload, because the next field is read from
        /// wherever the stream position ends up.
        /// </summary>
        public override void Load()
        {
            foreach (var field in GetFields())
            {
                switch (field.Signature) {
                    case "EDID": EditorId = field.Reader.ReadNullTerminatedString(); break;
                    case "FULL": Name = field.ReadDisplayString(); break;
                    // RNAM payloads are passed to TypeHelpers.Skip and nothing from them is kept.
                    case "RNAM": TypeHelpers.Skip(field.Reader); break;
                    // The first Int16 is X and the second Y.
                    case "WCTR": // Fixed dimensions center cell (Int16), probably a hint for map rendering
                        FixeddimensionscentercellX = field.Reader.ReadInt16();
                        FixeddimensionscentercellY = field.Reader.ReadInt16();
                        break;
                    case "LTMP": Interiorlighting = field.Reader.ReadUInt32(); break;
                    case "XEZN": Encounterzone = field.Reader.ReadUInt32(); break;
                    case "XLCN": Location = field.Reader.ReadUInt32(); break;
                    case "WNAM": WorldSpace = field.Reader.ReadUInt32(); break;
                    // Only the first byte is stored. The second byte is read and discarded, so a
                    // two-byte payload is consumed.
                    case "PNAM": Pnam = field.Reader.ReadByte(); field.Reader.ReadBytes(1); break;
                    case "CNAM": Climate = field.Reader.ReadUInt32(); break;
                    case "NAM2": Water = field.Reader.ReadUInt32(); break;
                    case "NAM3": Lodwatertype = field.Reader.ReadUInt32(); break;
                    case "NAM4": Lodwaterheight = field.Reader.ReadSingle(); break;
                    // The two singles are read in declaration order, land height first and then
                    // water height. Object initializers evaluate in written order, so the order of
                    // the reads is kept.
                    case "DNAM": Landdata = new LanddataStruct() { Defaultlandheight = field.Reader.ReadSingle(), Defaultwaterheight = field.Reader.ReadSingle() }; break;
                    // NAM5 also writes Mapimage, so when both fields are present the one that
                    // comes later in the record wins.
                    case "ICON": Mapimage = field.Reader.ReadNullTerminatedString(); break;
                    // No bytes are consumed for MHDT before field.Check runs.
                    case "MHDT": // Unknown, only FO3
                        break;

                    case "MNAM": // Map Data. Contains information about the world map for the worldspace. Not present if 'Show all' flag set
                        // Eight bytes of Int32 dimensions are followed by four Int16 corner
                        // coordinates, 16 bytes in all. The Int16 values are widened into int
                        // properties, and the reads happen in the written order.
                        Mapdata = new MapdataStruct()
                        {
                            UsabledimensionsX = field.Reader.ReadInt32(),
                            UsabledimensionsY = field.Reader.ReadInt32(),
                            Cellcoordinates = new CellcoordinatesStruct()
                            {
                                NwcellX = field.Reader.ReadInt16(),
                                NwcellY = field.Reader.ReadInt16(),
                                SecellX = field.Reader.ReadInt16(),
                                SecellY = field.Reader.ReadInt16()
                            }
                        };
                        break;
                    case "ONAM": // World Map Scale. Scale for the world map used in special effects, example: the scale of the snow flakes.
                        // Four singles make 16 bytes, read as scale and then the X, Y and Z
                        // offsets.
                        Worldmapoffsetdata = new WorldmapoffsetdataStruct()
                        {
                            Worldmapscale = field.Reader.ReadSingle(),
                            CellOffsetX = field.Reader.ReadSingle(),
                            CellOffsetY = field.Reader.ReadSingle(),
                            CellOffsetZ = field.Reader.ReadSingle()
                        };
                        break;
                    case "NAMA": Distantlodmult = field.Reader.ReadSingle(); break; // Was previously thought to be used by the renderer to adjust distant LAND. Although it effects the scale, it has nothing to do with the LOD of the LAND records. Values are positive floats. Seems to act as a global or local scaler and multiplier. Does not seem to have any visual effect on distant LOD.
                    case "DATA":
                        // The field's own length is passed to ReadULong rather than a fixed width.
                        Flags = field.Reader.ReadULong(field.Length);
                        break;

                    case "NAM0": // Usable Min (carried across while multiple NAM0/NAM9 pairs)
                        // The new entry goes into the list before its Min is set. It is the same
                        // object that activeBound refers to, so the later NAM9 assignment shows up
                        // in the listed entry. For example, the sequence NAM0, NAM9, NAM0, NAM9
                        // gives two entries, each with its own Min and Max.
                        activeBound = new ObjectboundsStruct();
                        Objectbounds.Add(activeBound);
                        activeBound.Min = new float[] { field.Reader.ReadSingle(), field.Reader.ReadSingle() };
                        break;
                    case "NAM9": // Usable Max
                        // If a second NAM9 follows with no new NAM0, it overwrites Max on the same
                        // entry.
                        activeBound.Max = new float[] { field.Reader.ReadSingle(), field.Reader.ReadSingle() };
                        break;
                    case "LNAM": Landscapetextures = field.Reader.ReadUInt32(); break;
                    case "NAM5": Mapimage = field.Reader.ReadNullTerminatedString(); break;
                    // The three signatures share one skip, so their payloads are consumed without
                    // being kept.
                    case "CLSZ":
                    case "VISI": // unknowm only FO3
                    case "NAM6": //  ESM Only - Parent Light Mask, 4 bytes always int (E3 3E 88 B2) Not used in game. Possibly boolean.
                        TypeHelpers.Skip(field.Reader);
                        break;
                    case "ZNAM": Music = field.Reader.ReadUInt32(); break; // Music type. See Music Tracks). If not set, then defaults to PUBLIC.
                    case "NNAM": Canopyshadow = field.Reader.ReadNullTerminatedString(); break; // Canopy shadow
                    case "XWEM": Waterenvmap = field.Reader.ReadNullTerminatedString(); break; // Water environment map
                    case "TNAM": Hdloddiffusetexture = field.Reader.ReadNullTerminatedString(); break;
                    case "UNAM": Hdlodnormaltexture = field.Reader.ReadNullTerminatedString(); break;


                    case "XCLW":
                        // The end position is fixed once, as the start plus the length. Whole
                        // Int16 pairs are then read until the reader reaches it. For example, a
                        // 12-byte payload gives three rows of X and Y.
                        for (var i = field.Reader.BaseStream.Position + field.Length; field.Reader.BaseStream.Position < i;)
                        {
                            var row = new short[] { field.Reader.ReadInt16(), field.Reader.ReadInt16() };
                            Cellwaterheightlocations.Add(row);
                        }
                        break;
                    case "WHGT":
                        for (
                            var i = field.Reader.BaseStream.Position + field.Length; field.Reader.BaseStream.Position < i;)
                        {
                            // Each pass reads four bytes, so an 8-byte WHGT adds two heights to
                            // the list.
                            Waterheights.Add(field.Reader.ReadSingle());
                        }
                        break;
                    case "WLEV":
                        var entry = new WorlddefaultleveldataStruct();
                        entry.Dimension = new DimensionStruct();
                        // The bytes are cast through sbyte, so a byte of 0xFE becomes -2 and then
                        // widens to short. This lets the north-west cell lie at negative
                        // coordinates. Height and Width stay unsigned.
                        entry.Dimension.Nwcell = new short[] { (sbyte)field.Reader.ReadByte(), (sbyte)field.Reader.ReadByte() };
                        entry.Dimension.Size = new SizeStruct();
                        entry.Dimension.Size.Height = field.Reader.ReadByte();
                        entry.Dimension.Size.Width = field.Reader.ReadByte();
                        // Each WLEV is four bytes and adds one entry, so several WLEV fields build
                        // up a list in record order.
                        Worlddefaultleveldata.Add(entry);
                        break;

                    case "OFST": //Offset Data (World Height Map). If not set, then no Height Map for the worldspace.
                        Offsetdatarows = new List<uint>();
                        for (var i = field.Reader.BaseStream.Position + field.Length; field.Reader.BaseStream.Position < i;)
                        {
                            // Each entry is a four-byte UInt32, so a 40-byte OFST gives ten rows.
                            var position = field.Reader.ReadUInt32();
                            Offsetdatarows.Add(position);
                        }
                        break;
                    default:
                        // Any signature listed in MODL.Tags is handed to the model group together
                        // with this form, which lets several model subrecords build up one MODL.
                        if (SubSignatures.MODL.Tags.Contains(field.Signature)) {
                            Modelgroup.Load(field.Reader, field.Signature, this);
                        }
                        else {
                            // An unknown signature is reported for this record type. Its bytes are
                            // then read and thrown away, so the stream stays lined up with the
                            // next field.
                            ESMImporter.ReportMissingField(field.Signature, Signature);
                            field.Reader.ReadBytes(field.Length);
                        }
                        break;
                }
                // Runs after every case, including the skipped and unknown ones.
                field.Check();
            }
        }

        /// <summary>
        /// Filled by DNAM: the default land height and the default water height, each read as a
        /// single.
        /// </summary>
        [System.Serializable]
        public class LanddataStruct
        {
            public float Defaultlandheight { get; set; }
            public float Defaultwaterheight { get; set; }
        }

        [System.Serializable]
        public class CellcoordinatesStruct
        {
            /// <summary>
            /// These are int properties, but MNAM fills them from Int16 reads.
            /// </summary>
            public int NwcellX { get; set; }
            public int NwcellY { get; set; }
            public int SecellX { get; set; }
            public int SecellY { get; set; }
        }

        [System.Serializable]
        public class MapdataStruct
        {
            /// <summary>
            /// The usable map size comes from the first two Int32 values of MNAM.
            /// </summary>
            public int UsabledimensionsX { get; set; }
            public int UsabledimensionsY { get; set; }
            public CellcoordinatesStruct Cellcoordinates { get; set; }
        }

        [System.Serializable]
        public class WorldmapoffsetdataStruct
        {
            /// <summary>
            /// Filled by ONAM as four consecutive singles.
            /// </summary>
            public float Worldmapscale { get; set; }
            public float CellOffsetX { get; set; }
            public float CellOffsetY { get; set; }
            public float CellOffsetZ { get; set; }
        }

        [System.Serializable]
        public class ObjectboundsStruct
        {
            /// <summary>
            /// Each is a two-element array taken from NAM0 or NAM9. Max stays null on an entry
            /// whose NAM0 is not followed by a NAM9.
            /// </summary>
            public float[] Min { get; set; }
            public float[] Max { get; set; }
        }


        [System.Serializable]
        public class SizeStruct
        {
            /// <summary>
            /// Each comes from a single unsigned byte of WLEV, so its range is 0 to 255.
            /// </summary>
            public byte Height { get; set; }
            public byte Width { get; set; }
        }

        [System.Serializable]
        public class DimensionStruct
        {
            /// <summary>
            /// A two-element array of the sign-extended north-west cell X and Y from WLEV.
            /// </summary>
            public short[] Nwcell { get; set; }
            public SizeStruct Size { get; set; }
        }

        [System.Serializable]
        public class WorlddefaultleveldataStruct
        {
            /// <summary>
            /// One WLEV field is stored as one instance, made of a corner cell and a size.
            /// </summary>
            public DimensionStruct Dimension { get; set; }
        }

    }
}
