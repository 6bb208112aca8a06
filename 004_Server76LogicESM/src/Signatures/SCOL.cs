/*
 * Reads a static-collection record by walking its subrecords in file order and filling the
 * properties below. Most fields are read straight into scalars. Some are skipped or consumed and
 * dropped. Model-related tags go to the shared MODL loader. ONAM and DATA subrecords work as a
 * pair: each ONAM starts a new static part, and each following DATA adds a placement to the most
 * recent part. After every subrecord except an empty DATA, field.Check() is called.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace Server76.Logic.ESM.Signatures {
    public class SCOL : TESForm {
        public ObjectboundsStruct Objectbounds { get; set; }
        public OPDSStruct Objectplacementdefaults { get; set; }
        public uint Previewtransform { get; set; }
        public uint Snaptemplate { get; set; }
        public uint Defaultlayer { get; set; }
        public ATXFLAG Atxflags { get; set; }
        /// <summary>
        /// Computed on each read from the base FormFlags, so it always matches whatever FormFlags
        /// holds at the time.
        /// </summary>
        public ACTI_STAT_SCOL_TREEFlags ScolFlags => (ACTI_STAT_SCOL_TREEFlags)FormFlags;
        public string Name { get; set; }
        public NAM1LODPStruct NAM1LODP { get; set; }
        /// <summary>
        /// Initialised up front so the default branch of Load can pass it to Modelgroup.Load
        /// without a null check.
        /// </summary>
        public MODL Modelgroup { get; set; } = new();
        /// <summary>
        /// Stays null unless a PRPS subrecord is present.
        /// </summary>
        public List<ScolPropertyStruct> Properties { get; set; }
        public string Fltr { get; set; }
        /// <summary>
        /// Initialised here because both ONAM and DATA append to it or index into it directly.
        /// </summary>
        public List<StaticpartStruct> Staticparts { get; set; } = new();

        public class ScolPropertyStruct {
            public uint Actorvalue { get; set; }
            public float Value { get; set; }
            public uint Curvetable { get; set; }
        }

        public class StaticStruct {
            [Key]
            public uint FormID { get; set; }
            public uint Static { get; set; }
            public uint Materialswap { get; set; }
        }

        /// <summary>
        /// Pairs one static reference from an ONAM subrecord with every DATA placement read after
        /// it, up to the next ONAM.
        /// </summary>
        public class StaticpartStruct {
            public StaticStruct Static { get; set; } = new();
            public List<PlacementStruct> Placements { get; set; } = new();
        }

        public class PlacementStruct {
            public float[] Position { get; set; }
            /// <summary>
            /// Holds degrees, not radians; Load converts the stored values.
            /// </summary>
            public float[] Rotation { get; set; }
        }

        public SCOL() {
        }

        public SCOL(string signature, BinaryReader reader, long baseOffset = 0) : base(signature, reader, baseOffset) {
        }

        /// <summary>
        /// The order of steps matters: a DATA placement always attaches to the last part present
        /// when it is read.
        /// </summary>
        public override void Load() {
            foreach (var field in GetFields()) {
                switch (field.Signature) {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "MNAM":
                    case "LDOP":
                        field.Reader.Skip();
                        break;
                    case "OBND":
                        Objectbounds = field.ReadObjectBounds();
                        break;
                    case "OPDS":
                        Objectplacementdefaults = new OPDSStruct(field.Reader);
                        break;
                    case "PTRN":
                        Previewtransform = field.Reader.ReadUInt32();
                        break;
                    case "SNTP":
                        Snaptemplate = field.Reader.ReadUInt32();
                        break;
                    case "LODP":
                        field.Reader.Skip();
                        break;
                    case "DEFL":
                        Defaultlayer = field.Reader.ReadUInt32();
                        break;
                    case "XALG":
                        Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
                        break;
                    case "FULL":
                        Name = field.ReadDisplayString();
                        break;
                    case "NAM1":
                        // Consumes the NAM1 payload without keeping it, so NAM1LODP is never
                        // assigned by this method.
                        field.Reader.ReadBytes(field.Length);
                        break;
                    case "PRPS":
                        Properties = new List<ScolPropertyStruct>();
                        // The end position is fixed before the loop, so the loop stops at the
                        // field boundary however many entries it holds.
                        var prpsEnd = field.Reader.BaseStream.Position + field.Length;

                        // Each entry takes 12 bytes (uint, float, uint). A 24-byte PRPS therefore
                        // yields two entries.
                        while (field.Reader.BaseStream.Position < prpsEnd) {
                            var s = new ScolPropertyStruct();
                            s.Actorvalue = field.Reader.ReadUInt32();
                            s.Value = field.Reader.ReadSingle();
                            s.Curvetable = field.Reader.ReadUInt32();

                            Properties.Add(s);
                        }
                        break;
                    case "FLTR":
                        Fltr = field.Reader.ReadNullTerminatedString();
                        break;
                    case "ONAM":
                        // Each ONAM begins a new part. Only its Static id is read; FormID and
                        // Materialswap keep their defaults.
                        Staticparts.Add(new StaticpartStruct {
                            Static = new() { Static = field.Reader.ReadUInt32() }
                        });
                        break;
                    case "DATA": {
                            // `continue` moves straight to the next field, so field.Check() is not
                            // called for an empty DATA.
                            if (field.Length == 0) continue;
                            var p = new PlacementStruct();
                            p.Position = [field.Reader.ReadSingle(), field.Reader.ReadSingle(), field.Reader.ReadSingle()];
                            // Each component is multiplied by 180/π. For example, a stored 1.5708
                            // becomes about 90.0.
                            p.Rotation = [field.Reader.ReadSingle() * (180f / MathF.PI), field.Reader.ReadSingle() * (180f / MathF.PI), field.Reader.ReadSingle() * (180f / MathF.PI)];
                            // A DATA that arrives before any ONAM gets a part whose Static has
                            // all-default ids.
                            if (Staticparts.Count == 0)
                                Staticparts.Add(new StaticpartStruct());

                            Staticparts[^1].Placements.Add(p);
                        }
                        break;
                    default:
                        // Model tags are routed into Modelgroup, with this form passed along.
                        // Anything else is reported as unhandled, and its bytes are consumed so
                        // the stream stays aligned.
                        if (MODL.Tags.Contains(field.Signature)) {
                            Modelgroup.Load(field.Reader, field.Signature, this);
                        } else {
                            ESMImporter.ReportMissingField(field.Signature, Signature);
                            field.Reader.ReadBytes(field.Length);
                        }
                        break;
                }

                // Runs after every handled or skipped field, with the empty-DATA case as the only
                // exception.
                field.Check();
            }
        }
    }
}
