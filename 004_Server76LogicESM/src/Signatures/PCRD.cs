/*
 * Parses a perk card record by walking its fields in order with a two-state flag. A PRKE marker
 * appends a new perk entry to Perks, and until a PRKF closes it, DATA, MNAM and FNAM are read as
 * that perk's rank cost and male and female perk IDs rather than as the card's own level data and
 * names. Unknown signatures are reported to ESMImporter and their bytes skipped, and f.Check()
 * runs after every field.
 */
using System.ComponentModel.DataAnnotations;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures
{
    public class PCRD : TESForm
    {
        public PCRD() { }

        public PCRD(string signature, BinaryReader reader, long baseOffset)
            : base(signature, reader, baseOffset) {}

        public string Description { get; set; }
        public PcrdDataStruct Data { get; set; }
        public uint Perkcardvalue { get; set; }
        public uint Sound { get; set; }
        public string Malename { get; set; }
        public string Femalename { get; set; }
        public ulong Flags { get; set; }
        public List<PerksStruct> Perks { get; set; } = [];

        /// <summary>
        /// Set by PRKE and cleared by PRKF; while it is set, DATA, MNAM and FNAM write into
        /// activePerk.
        /// </summary>
        private bool inPerk;
        /// <summary>
        /// Refers to the entry last added to Perks, so writes through it update that list element.
        /// </summary>
        private PerksStruct activePerk;

        public override void Load()
        {
            var fields = GetFields();
            foreach (var f in fields)
            {
                switch (f.Signature)
                {
                    case "EDID":
                        EditorId = f.Reader.ReadNullTerminatedString();
                        break;
                    case "DESC":
                        Description = f.ReadDisplayString();
                        break;
                    case "DATA":
                        // The same signature has a different layout inside a perk entry (one byte)
                        // than at card level (eight bytes).
                        if (inPerk)
                        {
                            activePerk.Cardrankcost = f.Reader.ReadByte();
                        }
                        else
                        {
                            // Card-level DATA: 4 skipped bytes, the minimum level byte, the
                            // SPECIAL byte, then 2 skipped bytes.
                            Data = new PcrdDataStruct();
                            f.Reader.ReadBytes(4);
                            Data.Minlevel = f.Reader.ReadByte();
                            Data.Special = f.Reader.ReadByte();
                            f.Reader.ReadBytes(2);
                        }
                        break;
                    case "PCDV":
                        Perkcardvalue = f.Reader.ReadUInt32();
                        break;
                    case "SNAM":
                        Sound = f.Reader.ReadUInt32();
                        break;
                    case "MNAM":
                        if (inPerk)
                        {
                            activePerk.Maleperk = f.Reader.ReadUInt32();
                        }
                        else
                        {
                            Malename = f.Reader.ReadNullTerminatedString();
                        }
                        break;
                    case "FNAM":
                        if (inPerk)
                        {
                            activePerk.Femaleperk = f.Reader.ReadUInt32();
                        }
                        else
                        {
                            Femalename = f.Reader.ReadNullTerminatedString();
                        }
                        break;
                    case "ANAM":
                        // Only 4 bytes are read into the 64-bit Flags.
                        Flags = f.Reader.ReadUInt32();
                        break;
                    case "PRKE":
                        // The perk is added to the list before its fields arrive; the DATA, MNAM
                        // and FNAM that follow fill it in through activePerk.
                        activePerk = new PerksStruct();
                        Perks.Add(activePerk);
                        inPerk = true;
                        break;
                    case "PRKF":
                        inPerk = false;
                        break;
                    default:
                        ESMImporter.ReportMissingField(f.Signature, Signature);
                        // Skips the field's declared length so that the reader ends at the field's
                        // end before Check runs.
                        f.Reader.ReadBytes(f.Length);
                        break;
                }
                f.Check();
            }
        }

        public class PcrdDataStruct
        {
            [Key]
            public uint FormID { get; set; }
            public byte Minlevel { get; set; }
            /// <summary>
            /// Holds a single byte widened to int.
            /// </summary>
            public int Special { get; set; }
        }

        public class PerksStruct
        {
            [Key]
            public uint FormID { get; set; }
            public byte Cardrankcost { get; set; }
            public uint Maleperk { get; set; }
            public uint Femaleperk { get; set; }
            public byte[] Startmarker { get; internal set; }
        }
    }
}
