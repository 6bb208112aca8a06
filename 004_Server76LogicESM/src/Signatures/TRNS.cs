/*
 * Fills a TRNS form from its subrecords. EDID and XALG are stored directly, and DATA is decoded
 * into a PositionalDataStruct holding position, rotation in degrees, scale and optional zoom
 * limits. Any other signature is reported to ESMImporter and its payload read past.
 */
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using Server76.Common;

namespace Server76.Logic.ESM.Signatures
{
    public class TRNS : TESForm
    {
        public ATXFLAG Atxflags { get; set; }
        public PositionalDataStruct Data { get; set; }

        public TRNS() { }
        public TRNS(string signature, System.IO.BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

        public override void Load()
        {
            foreach (var field in GetFields())
            {
                switch (field.Signature)
                {
                    case "EDID": EditorId = field.Reader.ReadNullTerminatedString(); break;
                    // The read width follows field.Length, and the result is then cast to ATXFLAG.
                    case "XALG": Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length); break;
                    case "DATA":
                        {
                            var data = new PositionalDataStruct
                            {
                                Position = new[] { field.Reader.ReadSingle(), field.Reader.ReadSingle(), field.Reader.ReadSingle() },
                                Rotation = new[] { field.Reader.ReadSingle() * 57.29578f, field.Reader.ReadSingle() * 57.29578f, field.Reader.ReadSingle() * 57.29578f },
                                Scale = field.Reader.ReadSingle()
                            };
                            Data = data;
                            // Zoom limits are read only while the reader's position is below
                            // field.Length; otherwise Zoommin and Zoommax stay 0.
                            if (field.Reader.BaseStream.Position < field.Length)
                            {
                                Data.Zoommin = field.Reader.ReadSingle();
                                Data.Zoommax = field.Reader.ReadSingle();
                            }

                            break;
                        }
                    default:
                        {
                            ESMImporter.ReportMissingField(field.Signature, Signature);
                            field.Reader.ReadBytes(field.Length);
                            break;
                        }
                }

                field.Check();
            }
        }

        /// <summary>
        /// After Load, Rotation holds degrees, not the values as stored in the file.
        /// </summary>
        public class PositionalDataStruct
        {
            public float[] Position { get; set; }
            public float[] Rotation { get; set; }
            public float Scale { get; set; }
            public float Zoommin { get; set; }
            public float Zoommax { get; set; }
        }
    }
}
