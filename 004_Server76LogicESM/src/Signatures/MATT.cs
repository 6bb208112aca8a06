/*
 * Parses a material record by matching each subfield signature to one property. Form references
 * and flags are read as 4-byte integers, names as null-terminated strings and buoyancy as a float.
 * The Havok display colour is read as three floats converted to bytes. MODT creates a fresh MODL
 * and loads it, and unknown subfields are reported and skipped.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;

using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.ESM.Signatures
{
    /// <summary>
    /// Material
    /// </summary>
    public class MATT : TESForm
    {
        public uint Materialparent { get; set; }

        public string Materialname { get; set; }

        public ColorStruct Havokdisplaycolor { get; set; }

        public float Buoyancy { get; set; }

        public uint Flags { get; set; }

        public uint Havokimpactdataset { get; set; }

        public string Brekablefx { get; set; }

        /// <summary>
        /// Null unless a MODT field is present; each MODT field replaces the previous instance.
        /// </summary>
        public SubSignatures.MODL Modelinformation { get; set; }

        public MATT(){}

        public MATT(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
        {
        } //called from decompression

        /// <summary>
        /// Load the object, splits to records and sets the appropriate variables
        /// </summary>
        public override void Load()
        {
            List<FieldData> listFields = GetFields();
            foreach (FieldData field in listFields)
            {
                //here we go!
                switch (field.Signature)
                {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "PNAM":
                        Materialparent = field.Reader.ReadUInt32();
                        break;
                    case "MNAM":
                        Materialname = field.Reader.ReadNullTerminatedString();
                        break;
                    case "CNAM":
                        // Each channel is a float scaled by 255 and cast to byte, which drops the
                        // fraction: 0.5 becomes 127.5 and then 127, and 1.0 becomes 255. Only red,
                        // green and blue are set here.
                        Havokdisplaycolor = new ColorStruct();
                        Havokdisplaycolor.Red = (byte)(field.Reader.ReadSingle() * 255);
                        Havokdisplaycolor.Green = (byte)(field.Reader.ReadSingle() * 255);
                        Havokdisplaycolor.Blue = (byte)(field.Reader.ReadSingle() * 255);
                        break;
                    case "BNAM":
                        Buoyancy = field.Reader.ReadSingle();
                        break;
                    case "FNAM":
                        Flags = field.Reader.ReadUInt32();
                        break;
                    case "HNAM":
                        Havokimpactdataset = field.Reader.ReadUInt32();
                        break;
                    case "ANAM":
                        Brekablefx = field.Reader.ReadNullTerminatedString();
                        break;
                    case "MODT":
                        Modelinformation = new MODL();
                        Modelinformation.Load(field.Reader, field.Signature, this);
                        break;
                    default:
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        // Reporting the field and consuming its field.Length bytes lets the load
                        // go on past an unknown subfield.
                        field.Reader.ReadBytes(field.Length);
                        break;
                }//switch

                field.Check();
            }//for fields
        }//Load
    }//MATT
}//namespace
