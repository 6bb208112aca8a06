/*
 * Parses a decal datum record. EDID sets the editor id, XALG sets an 8-byte flag set, and
 * BNAM/SNAM pairs build the list of model swaps. The pairing depends on order: each BNAM opens a
 * new swap and the SNAM after it completes that swap.
 */
using System.ComponentModel.DataAnnotations;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;

using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures
{
    /// <summary>
    /// Decal Datum
    /// </summary>
    public class MDSP : TESForm
    {
        public ATXFLAG Atxflags { get; set; }

        public List<ModelswapsStruct> Modelswaps { get; set; } = new List<ModelswapsStruct>();

        /// <summary>
        /// The swap most recently opened by BNAM; SNAM writes its replacement path here.
        /// </summary>
        ModelswapsStruct model;

        public MDSP(){}

        public MDSP(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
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
                    case "XALG":
                        // All 8 bytes are cast straight to ATXFLAG.
                        Atxflags = (ATXFLAG)field.Reader.ReadUInt64();
                        break;
                    case "BNAM":
                        // The swap is added to the list before its name is read, and the following
                        // SNAM updates this same instance through model.
                        model = new ModelswapsStruct();
                        Modelswaps.Add(model);
                        model.Original = field.Reader.ReadNullTerminatedString();
                        break;
                    case "SNAM":
                        model.New = field.Reader.ReadNullTerminatedString();
                        break;
                    default:
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }//switch

                field.Check();
            }//for fields
        }//Load

        /// <summary>
        /// Original Model, and new model
        /// </summary>
        public class ModelswapsStruct
        {
            [Key]
            public uint FormID { get; set; }

            public string Original { get; set; }
            public string New { get; set; }
        }//ModelswapsStruct
    }//MDSP
}//namespace
