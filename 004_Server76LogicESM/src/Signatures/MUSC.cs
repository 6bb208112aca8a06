/*
 * Fills a music record from its subfields. Load walks the list from GetFields and switches on each
 * signature to set EditorId, Flags, Data, Fadeduration and Musictracks. Unknown signatures are
 * reported and skipped, and Check is called on each subfield. PNAM and TNAM each build a fresh
 * object, so a later occurrence of either replaces the earlier one.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.Signatures
{
    public class MUSC : TESForm
    {
        public uint Flags { get; set; } // FNAM
        public MuscDataStruct Data { get; set; } // PNAM
        public float Fadeduration { get; set; } // WNAM
        public List<uint>? Musictracks { get; set; } // TNAM[]

        public class MuscDataStruct
        {
            /// <summary>
            /// Marked as the key through DataAnnotations. Load never assigns it, so it keeps its
            /// default of 0.
            /// </summary>
            [Key]
            public uint FormID { get; set; }
            public ushort Priority { get; set; }
            public ushort Dbdivideby100 { get; set; }
        }

        public MUSC()
        {
        }
        
        
        public MUSC(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) {}
        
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
                    case "FNAM":
                        Flags = field.Reader.ReadUInt32();
                        break;
                    case "PNAM":
                        // Priority is read before Dbdivideby100, as two unsigned 16-bit values in
                        // that order.
                        Data = new MuscDataStruct();
                        Data.Priority = field.Reader.ReadUInt16();
                        Data.Dbdivideby100 = field.Reader.ReadUInt16();
                        break;
                    case "WNAM":
                        Fadeduration = field.Reader.ReadSingle();
                        break;
                    case "TNAM":
                        Musictracks = new List<uint>();
                        // The field's end is fixed from the stream position before any track is
                        // read. The loop then takes 4-byte entries until the position reaches that
                        // end, so a 12-byte TNAM gives three tracks.
                        long tnamEnd = field.Reader.BaseStream.Position + field.Length;

                        while (field.Reader.BaseStream.Position < tnamEnd)
                        {
                            Musictracks.Add(field.Reader.ReadUInt32());
                        }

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
