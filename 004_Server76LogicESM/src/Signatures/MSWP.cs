/*
 * Parses an MSWP record into an optional folder path and an ordered list of material
 * substitutions. Load keeps a pointer to the latest substitution: each BNAM starts a new one, and
 * later SNAM and CNAM subrecords fill it in. A subrecord that has no substitution to attach to is
 * read and thrown away. FNAM counts as the folder only before the first BNAM.
 */
using Server76.Logic.ESM.ESMProcessor;
using Server76.Common;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures
{
    public class MSWP : TESForm
    {
        public ATXFLAG Atxflags { get; set; } // XALG
        public string? Treefolder { get; set; } // FNAM
        /// <summary>
        /// Entries are appended in the order their BNAM subrecords appear.
        /// </summary>
        public List<MaterialSubstitution> Substitutions { get; } = new(); // BNAM, SNAM, CNAM[]

        public sealed class MaterialSubstitution
        {
            public string? Original { get; set; } // BNAM
            public string? Replacement { get; set; } // SNAM
            /// <summary>
            /// Stays null unless a CNAM of at least 4 bytes follows the entry's BNAM.
            /// </summary>
            public float? ColorRemapIndex { get; set; } // CNAM
        }

        public MSWP()
        {
        }
        
        public MSWP(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) {}
        
        public override void Load()
        {
            var fields = GetFields();

            // Each BNAM moves this to a new entry, so the sequence BNAM, SNAM, CNAM, BNAM gives
            // two entries, and only the first has a replacement and colour index.
            MaterialSubstitution? currentSubstitution = null;
            foreach (var field in fields)
            {
                switch (field.Signature)
                {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "XALG":
                        // Reads exactly 8 bytes for the flags, whatever the subrecord length.
                        Atxflags = (ATXFLAG)field.Reader.ReadUInt64();
                        break;
                    case "BNAM":
                        currentSubstitution = new MaterialSubstitution
                        {
                            Original = field.Reader.ReadNullTerminatedString()
                        };
                        Substitutions.Add(currentSubstitution);
                        break;
                    case "SNAM":
                        // An SNAM before any BNAM has nothing to attach to, so its bytes are read
                        // and dropped.
                        if (currentSubstitution != null)
                        {
                            currentSubstitution.Replacement = field.Reader.ReadNullTerminatedString();
                        }
                        else
                        {
                            field.Reader.ReadBytes(field.Length);
                        }

                        break;
                    case "FNAM":
                        // Only an FNAM seen before the first BNAM sets Treefolder; any later FNAM
                        // string is read and discarded.
                        if (currentSubstitution == null)
                        {
                            Treefolder = field.Reader.ReadNullTerminatedString();
                        }
                        else
                        {
                            field.Reader.ReadNullTerminatedString();
                        }

                        break;
                    case "CNAM":
                        // A CNAM needs a current entry and at least 4 bytes; otherwise its whole
                        // length is read off unused.
                        if (currentSubstitution != null && field.Length >= 4)
                        {
                            currentSubstitution.ColorRemapIndex = field.Reader.ReadSingle();
                        }
                        else
                        {
                            field.Reader.ReadBytes(field.Length);
                        }

                        break;
                    default:
                        // Unknown subrecords are reported and read off by their length.
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }

                field.Check();
            }
        }
    }
}
