/*
 * Loads a form record by reading its subrecord fields in stored order and assigning each
 * recognised signature to one property. Keyword count and keyword data fields both go to the same
 * KSIZ instance, which is passed the signature so it can tell them apart. Unknown signatures are
 * reported and their payload consumed, and Check runs after every field.
 */
using System.IO;
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.Signatures
{
    public class EMOT : ESMProcessor.TESForm 
    {
        public ObjectboundsStruct Objectbounds { get; set; }
        public ATXFLAG Atxflags { get; set; }
        public string Name { get; set; }
        public uint Rent { get; set; }
        public string Snam { get; set; }
        public ulong Xflg { get; set; }
        public uint Cnam { get; set; }
        public uint Dnam { get; set; }
        /// <summary>
        /// Created at construction, so the keyword list already exists when the first keyword field
        /// arrives.
        /// </summary>
        public KSIZ Keywordslist { get; set; } = new();

        public EMOT() { }

        public EMOT(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

        public override void Load()
        {
            var fields = GetFields();
            foreach (var currentField in fields) {
                switch (currentField.Signature) {
                    case "EDID":
                        EditorId = currentField.Reader.ReadNullTerminatedString();
                        break;
                    case "OBND":
                        Objectbounds = currentField.ReadObjectBounds();
                        break;
                    case "XALG":
                        // XALG is read as an unsigned value whose width comes from the field
                        // length, then cast to ATXFLAG.
                        Atxflags = (ATXFLAG)currentField.Reader.ReadULong(currentField.Length);
                        break;
                    case "FULL":
                        Name = currentField.ReadDisplayString();
                        break;
                    case "RENT":
                        Rent = currentField.Reader.ReadUInt32();
                        break;
                    case "SNAM":
                        Snam = currentField.Reader.ReadNullTerminatedString();
                        break;
                    case "XFLG":
                        // XFLG may be stored as 4 or 8 bytes; a 4-byte value is widened into the
                        // ulong property.
                        if (currentField.Length == 4)
                            Xflg = currentField.Reader.ReadUInt32();
                        else if (currentField.Length == 8)
                            Xflg = currentField.Reader.ReadUInt64();
                        break;
                    case "CNAM":
                        Cnam = currentField.Reader.ReadUInt32();
                        break;
                    case "DNAM":
                        Dnam = currentField.Reader.ReadUInt32();
                        break;
                    case "KSIZ":
                        // The signature is passed along so KSIZ can handle the count field and the
                        // data field differently.
                        Keywordslist.Load(currentField.Reader, currentField.Signature, this);
                        break;
                    case "KWDA":
                        Keywordslist.Load(currentField.Reader, currentField.Signature, this);
                        break;
                    default:
                        // Unknown fields are reported and their Length bytes read, so the next
                        // field starts at the right position.
                        ESMImporter.ReportMissingField(currentField.Signature, Signature);
                        currentField.Reader.ReadBytes(currentField.Length);
                        break;
                }
                // Check runs after every field, whichever branch handled it.
                currentField.Check();
            }
        }
    }
}
