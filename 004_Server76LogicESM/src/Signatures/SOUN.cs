/*
 * Reads a form holding bounds, placement defaults, a sound-descriptor reference, repeat timing and
 * one byte and one float value. Load maps each field signature to a property in the order the
 * fields appear. Other signatures are reported, and their bytes are read and dropped before
 * field.Check().
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace Server76.Logic.ESM.Signatures {
    public class SOUN : TESForm {
        public ObjectboundsStruct Objectbounds { get; set; }
        public OPDSStruct Objectplacementdefaults { get; set; }
        public uint Sounddescriptor { get; set; }
        public RepeatStruct Repeat { get; set; }
        public byte Boolvalue { get; set; }
        public float Floatvalue { get; set; }

        /// <summary>
        /// Repeat timing from REPT: a minimum and a maximum time as floats, and a stackable flag
        /// read from an optional third byte.
        /// </summary>
        public class RepeatStruct {
            [Key]
            public uint FormID { get; set; }
            public float Mintime { get; set; }
            public float Maxtime { get; set; }
            public bool Stackable { get; set; }
        }

        public SOUN() {
        }

        public SOUN(string signature, BinaryReader reader, long baseOffset = 0) : base(signature, reader, baseOffset) {
        }

        public override void Load() {
            foreach (var field in GetFields()) {
                switch (field.Signature) {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "OBND":
                        Objectbounds = field.ReadObjectBounds();
                        break;
                    case "OPDS":
                        Objectplacementdefaults = new OPDSStruct(field.Reader);
                        break;
                    case "SDSC":
                        Sounddescriptor = field.Reader.ReadUInt32();
                        break;
                    case "REPT":
                        // Each REPT builds a new object, so the last REPT in a record is the one
                        // kept.
                        Repeat = new RepeatStruct();
                        Repeat.Mintime = field.Reader.ReadSingle();
                        Repeat.Maxtime = field.Reader.ReadSingle();
                        // The stackable byte is read only when the reader's stream position is
                        // below field.Length. Any nonzero byte means true; otherwise Stackable
                        // stays false.
                        if (field.Reader.BaseStream.Position < field.Length)
                            Repeat.Stackable = field.Reader.ReadByte() > 0;
                        break;
                    case "BEVA":
                        // Kept as the raw byte instead of being turned into a bool.
                        Boolvalue = field.Reader.ReadByte();
                        break;
                    case "FEVA":
                        Floatvalue = field.Reader.ReadSingle();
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
}
