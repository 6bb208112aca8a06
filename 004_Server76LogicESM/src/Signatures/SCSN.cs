/*
 * Reads a form that holds a 16-bit priority and one category and multiplier pair. Load walks the
 * record's fields in order: EDID gives the editor id, PNAM the priority, and CNAM a category
 * reference followed by a float multiplier. Any other signature is reported as missing, and its
 * bytes are read and dropped before field.Check() runs.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace Server76.Logic.ESM.Signatures {
    public class SCSN : TESForm {
        public ushort Priority { get; set; }
        public CategorymultipliersStruct Categorymultipliers { get; set; }

        public class CategorymultipliersStruct {
            [Key]
            public uint FormID { get; set; }
            public uint Category { get; set; }
            public float Multiplier { get; set; }
        }

        public SCSN() {
        }

        public SCSN(string signature, BinaryReader reader, long baseOffset = 0) : base(signature, reader, baseOffset) {
        }

        public override void Load() {
            foreach (var field in GetFields()) {
                switch (field.Signature) {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "PNAM":
                        Priority = field.Reader.ReadUInt16();
                        break;
                    case "CNAM":
                        // Each CNAM field builds a new object, so when a record carries several,
                        // only the last pair is kept. FormID is left at 0.
                        Categorymultipliers = new CategorymultipliersStruct();
                        Categorymultipliers.Category = field.Reader.ReadUInt32();
                        Categorymultipliers.Multiplier = field.Reader.ReadSingle();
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
