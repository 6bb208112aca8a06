/*
 * Decodes a ZOOM record's subrecords into its editor ID and zoom data. Load walks the fields
 * returned by GetFields: EDID is read as text and GNAM as a fixed sequence of values whose tail
 * depends on FormVersion. Any other signature is reported to ESMImporter and its bytes are
 * skipped, and Check runs on each field afterwards. The fields are expected in the order the reads
 * below consume them.
 */
using System.IO;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures
{
    public class ZOOM : TESForm
    {
        #region Properties

        public ZoomDataStruct Data { get; set; }
        #endregion

        public ZOOM() { }

        public ZOOM(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

        public override void Load()
        {
            foreach (var field in GetFields())
            {
                switch (field.Signature)
                {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "GNAM":
                        Data = new ZoomDataStruct();
                        Data.Fovmult = field.Reader.ReadSingle();
                        Data.Overlay = field.Reader.ReadInt32();
                        Data.Imagespacemodifier = field.Reader.ReadUInt32();
                        // The camera offset is three floats, stored as an array in read order.
                        Data.Cameraoffset = [field.Reader.ReadSingle(), field.Reader.ReadSingle(), field.Reader.ReadSingle()];
                        // Records with FormVersion 187 or higher carry two more floats. That makes
                        // GNAM 32 bytes instead of 24: four each for the first three values plus
                        // twelve for the offset.
                        if (FormVersion >= 187)
                        {
                            Data.Fovmultb = field.Reader.ReadSingle();
                            Data.Fovmultc = field.Reader.ReadSingle();
                        }
                        break;
                    default:
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        // Consumes the declared length so the field's bytes are used up even
                        // though their contents are not decoded.
                        field.Reader.ReadBytes(field.Length);
                        break;
                }
                field.Check();
            }
        }

        #region Structs

        public class ZoomDataStruct
        {
            public float Fovmult { get; set; }
            public int Overlay { get; set; }
            public uint Imagespacemodifier { get; set; }
            public float[] Cameraoffset { get; set; }
            public float Fovmultb { get; set; }
            public float Fovmultc { get; set; }
        }
        #endregion
    }
}
