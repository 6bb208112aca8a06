/*
 * Turns one AACT record's subfields into properties. Load walks the subfields in stream order and
 * reads EDID, ANAM and DNAM as null-terminated strings, CNAM as a color and TNAM as a 32-bit
 * integer; any other signature is reported and skipped.
 */
using System.IO;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using Server76.Common;
namespace Server76.Logic.ESM.Signatures
{
    public class AACT : ESMProcessor.TESForm
    {
        public ColorStruct Color { get; set; }
        public string Dnam { get; set; }
        public int Tnam { get; set; }
        public string ActionName { get; set; }


        public AACT() { }

        public AACT(string signature, BinaryReader reader, long baseOffset)
            : base(signature, reader, baseOffset)
        {

        }

        /// <summary>
        /// If a signature appears twice, the later read overwrites the earlier value, so the last
        /// occurrence wins.
        /// </summary>
        public override void Load()
        {
            foreach (FieldData field in GetFields())
            {
                switch (field.Signature)
                {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "ANAM":
                        ActionName = field.Reader.ReadNullTerminatedString();
                        break;
                    case "CNAM":
                        Color = field.ReadColor();
                        break;
                    case "DNAM":
                        Dnam = field.Reader.ReadNullTerminatedString();
                        break;
                    case "TNAM":
                        Tnam = field.Reader.ReadInt32();
                        break;
                    default:
                        // Reading field.Length bytes consumes the whole unrecognized payload
                        // before field.Check runs for it.
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }

                field.Check();
            }
        }
    }
}
