/*
 * Reads a sound-category record by walking its subrecords in order and storing each known one in a
 * property. Ids and flags are read as raw uint values, and the multipliers as floats. The two
 * 16-bit volume-style values are scaled into the 0 to 1 range. Unknown subrecords are reported and
 * their bytes consumed, and field.Check() runs after every field.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using System.IO;

namespace Server76.Logic.ESM.Signatures {
    public class SNCT : TESForm {
        public string Name { get; set; }
        public uint Flags { get; set; }
        public uint Parentcateogry { get; set; }
        public uint Menuslidercategory { get; set; }
        /// <summary>
        /// Ranges from 0 to 1: the raw ushort is divided by 65535.
        /// </summary>
        public float Div65535 { get; set; }
        public float Div65535Unam { get; set; }
        public float Minfrequencymult { get; set; }
        public float Sidechaintargetmult { get; set; }

        public SNCT() {
        }

        public SNCT(string signature, BinaryReader reader, long baseOffset = 0) : base(signature, reader, baseOffset) {
        }

        public override void Load() {
            foreach (var field in GetFields()) {
                switch (field.Signature) {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "FULL":
                        Name = field.ReadDisplayString();
                        break;
                    case "FNAM":
                        Flags = field.Reader.ReadUInt32();
                        break;
                    case "PNAM":
                        Parentcateogry = field.Reader.ReadUInt32();
                        break;
                    case "ONAM":
                        Menuslidercategory = field.Reader.ReadUInt32();
                        break;
                    case "VNAM":
                        // For example, a raw 65535 gives 1.0, 32768 gives about 0.5, and 0 gives
                        // 0.
                        Div65535 = field.Reader.ReadUInt16() / 65535f;
                        break;
                    case "UNAM":
                        // Uses the same scaling as VNAM, so an all-ones value gives 1.0.
                        Div65535Unam = field.Reader.ReadUInt16() / 65535f;
                        break;
                    case "MNAM":
                        Minfrequencymult = field.Reader.ReadSingle();
                        break;
                    case "CNAM":
                        Sidechaintargetmult = field.Reader.ReadSingle();
                        break;
                    // The unhandled tag is reported together with this record's signature, and its
                    // remaining bytes are read so the next field starts at the right offset.
                    default:
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }

                // Runs after every field, including unknown ones, because no case leaves the loop
                // early.
                field.Check();
            }
        }
    }
}
