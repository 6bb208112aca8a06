/*
 * Reads a form holding a packed flags and reverb-send field, a signed type, a 16-bit value, a
 * float and up to two effect references. Load handles the fields in the order they appear. The
 * ENAM fields are assigned by state: the first one fills Effect and later ones fill Effectchain.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace Server76.Logic.ESM.Signatures {
    public class SOPM : TESForm {
        public class SopmDataStruct {
            [Key]
            public uint FormID { get; set; }
            public byte Flags { get; set; }
            public byte Reverbsendpercent { get; set; }
        }

        public SopmDataStruct Data { get; set; }
        public int Type { get; set; }
        public short Val100 { get; set; }
        public float Floatwnam { get; set; }
        public uint Effect { get; set; }
        public uint Effectchain { get; set; }

        public SOPM() {
        }

        public SOPM(string signature, BinaryReader reader, long baseOffset = 0) : base(signature, reader, baseOffset) {
        }

        public override void Load() {
            foreach (var field in GetFields()) {
                switch (field.Signature) {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "NAM1":
                        // NAM1 is read as four bytes: one flag byte, two skipped bytes, then the
                        // reverb send percentage.
                        Data = new SopmDataStruct();
                        Data.Flags = field.Reader.ReadByte();
                        field.Reader.ReadBytes(2);
                        Data.Reverbsendpercent = field.Reader.ReadByte();
                        break;
                    case "MNAM":
                        Type = field.Reader.ReadInt32();
                        break;
                    case "VNAM":
                        Val100 = field.Reader.ReadInt16();
                        break;
                    case "WNAM":
                        Floatwnam = field.Reader.ReadSingle();
                        break;
                    case "ENAM":
                        // Which property gets the value depends on Effect still being 0. If the
                        // first ENAM reads 0, the next ENAM also goes to Effect. A third nonzero
                        // ENAM overwrites Effectchain.
                        if (Effect == 0)
                            Effect = field.Reader.ReadUInt32();
                        else
                            Effectchain = field.Reader.ReadUInt32();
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
