/*
 * Fills a TESForm-derived record from its subfields. Load takes the list from GetFields and
 * switches on each subfield's signature to set EditorId, Objectbounds or Spawn. It skips DATA
 * payloads, and reports any other signature through ESMImporter.ReportMissingField before skipping
 * it.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures
{
    public class MSCS : TESForm
    {
        /// <summary>
        /// Stays null when the record has no OBND subfield.
        /// </summary>
        public ObjectboundsStruct? Objectbounds { get; set; } // OBND
        public uint Spawn { get; set; } // SPWN

        public MSCS()
        {
        }
        
        public MSCS(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) {}
        
        public override void Load()
        {
            var fields = GetFields();

            foreach (var field in fields)
            {
                switch (field.Signature)
                {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "OBND":
                        Objectbounds = field.ReadObjectBounds();
                        break;
                    case "SPWN":
                        Spawn = field.Reader.ReadUInt32();
                        break;
                    case "DATA":
                        // The DATA payload is read and discarded, so no value from it is kept on
                        // the record.
                        field.Reader.ReadBytes(field.Length);
                        break;
                    default:
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }

                // Runs after every subfield, whichever branch handled it.
                field.Check();
            }
        }
    }
}
