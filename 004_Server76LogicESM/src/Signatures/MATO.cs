/*
 * Parses an object reference effect record. EDID gives the editor id, and every subfield whose
 * signature is in MODL.Tags goes to the one shared Modelgroup instance. DATA fills a
 * DirectionalmaterialdataStruct. Any other subfield is reported as missing and its bytes are
 * consumed.
 */
using System.ComponentModel.DataAnnotations;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;

using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.ESM.Signatures
{
    /// <summary>
    /// Object Reference Effect
    /// </summary>
    public class MATO : TESForm
    {
        /// <summary>
        /// Created up front so that every model-related subfield loads into the same object, in
        /// whatever order the subfields arrive.
        /// </summary>
        public SubSignatures.MODL Modelgroup { get; set; } = new SubSignatures.MODL();

        public DirectionalmaterialdataStruct Directionalmaterialdata { get; set; }

        public MATO(){}

        public MATO(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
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
                string subType = field.Signature;
                if (subType == "EDID")
                {
                    EditorId = field.Reader.ReadNullTerminatedString();
                }
                else if (SubSignatures.MODL.Tags.Contains(subType))
                {
                    // Model tags are checked before the switch, so a tag listed in MODL.Tags never
                    // reaches the DATA case or the missing-field report.
                    Modelgroup.Load(field.Reader, field.Signature, this);
                }
                else
                    switch (field.Signature)
                    {
                        case "DATA":
                            // DATA is read as eight consecutive 4-byte floats, 32 bytes in all:
                            // four scales, a three-float projection vector, then the normal
                            // dampener. A second DATA field replaces the first.
                            Directionalmaterialdata = new DirectionalmaterialdataStruct();
                            Directionalmaterialdata.Falloffscale = field.Reader.ReadSingle();
                            Directionalmaterialdata.Falloffbias = field.Reader.ReadSingle();
                            Directionalmaterialdata.Noiseuvscale = field.Reader.ReadSingle();
                            Directionalmaterialdata.Materialuvscale = field.Reader.ReadSingle();
                            // The three floats are kept in the order they were read.
                            Directionalmaterialdata.Projectionvector = new float[]{
                                field.Reader.ReadSingle(),
                                field.Reader.ReadSingle(),
                                field.Reader.ReadSingle()            
                            };
                            Directionalmaterialdata.Normaldampener = field.Reader.ReadSingle();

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
        /// DATA
        /// </summary>
        public class DirectionalmaterialdataStruct
        {
            [Key]
            public uint FormID { get; set; }

            public float Falloffscale { get; set; }
            public float Falloffbias { get; set; }
            public float Noiseuvscale { get; set; }
            public float Materialuvscale { get; set; }
            /// <summary>
            /// Null until a DATA field is read; after that it always has three elements.
            /// </summary>
            public float[] Projectionvector { get; set; }

            public float Normaldampener { get; set; }

            public ColorStruct Singlepasscolor { get; set; }
            public byte Flags { get; set; }
        }//DirectionalmaterialdataStruct
    }//MATO
}//namespace
