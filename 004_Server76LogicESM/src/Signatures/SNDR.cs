/*
 * Reads a form made of notes, a descriptor type, category and alternate references, a sound-file
 * string, an output model, conditions, packed value and data bytes, a list of descriptor
 * references and rate-of-fire groups. Load walks the fields by index so CTDA parsing can move the
 * index. Some fields depend on earlier ones: BNAM is read differently depending on the CNAM value,
 * and the INTV and FNAM fields fill the rate-of-fire entry opened by the latest ITMS.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace Server76.Logic.ESM.Signatures {
    public class SNDR : TESForm {
        public ATXFLAG Atxflags { get; set; }
        public string Notes { get; set; }
        public int Descriptortypes { get; set; }
        public uint Category { get; set; }
        public uint Alternatesoundfor { get; set; }
        public string Soundfiles { get; set; }
        public uint Outputmodel { get; set; }
        public List<CTDA.ConditionsStruct> Conditions { get; set; } = [];
        public SndrValuesStruct Values { get; set; }
        public SndrDataStruct Data { get; set; }
        /// <summary>
        /// Stays null until the first DNAM field. Each DNAM adds one uint.
        /// </summary>
        public List<uint> Descriptors { get; set; }
        public uint Count { get; set; }
        public List<RatesoffireStruct> Ratesoffire { get; set; } = [];

        public class SndrValuesStruct {
            [Key]
            public uint FormID { get; set; }
            public int Looping { get; set; }
            public byte Sidechain { get; set; }
            /// <summary>
            /// Filled from the last of the four LNAM bytes.
            /// </summary>
            public byte Small7big716 { get; set; }
        }

        public class SndrDataStruct {
            [Key]
            public uint FormID { get; set; }
            public sbyte Percentfreqshift { get; set; }
            public sbyte Percentfreqvariance { get; set; }
            public byte Priority { get; set; }
            public byte Dbvariance { get; set; }
            /// <summary>
            /// Not filled by Load; the BNAM case sets only the other fields of this class.
            /// </summary>
            public ushort Db100 { get; set; }
        }

        public class RatesoffireStruct {
            [Key]
            public uint FormID { get; set; }
            public uint RPM { get; set; }
            public string Files { get; set; }
        }

        /// <summary>
        /// The rate-of-fire entry that INTV and FNAM write to. It is set by each ITMS.
        /// </summary>
        RatesoffireStruct activeROF;

        public SNDR() {
        }

        public SNDR(string signature, BinaryReader reader, long baseOffset = 0) : base(signature, reader, baseOffset) {
        }

        public override void Load() {
            var fields = GetFields();

            // Indexed loop because CTDA.TryParseOneCondition takes i by ref and can change it.
            for (int i = 0; i < fields.Count; i++) {
                var field = fields[i];
                switch (field.Signature) {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "XALG":
                        Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
                        break;
                    case "NNAM":
                        Notes = field.Reader.ReadNullTerminatedString();
                        break;
                    case "CNAM":
                        Descriptortypes = field.Reader.ReadInt32();
                        break;
                    case "GNAM":
                        Category = field.Reader.ReadUInt32();
                        break;
                    case "SNAM":
                        Alternatesoundfor = field.Reader.ReadUInt32();
                        break;
                    case "ANAM":
                        Soundfiles = field.Reader.ReadNullTerminatedString();
                        break;
                    case "ONAM":
                        Outputmodel = field.Reader.ReadUInt32();
                        break;
                    case "CTDA":
                        // A condition is added only when it parses. field.Check() runs on the CTDA
                        // field fetched before the call.
                        if (CTDA.TryParseOneCondition(fields, ref i, out var c))
                            Conditions.Add(c);
                        break;
                    case "LNAM":
                        Values = new SndrValuesStruct();
                        // LNAM holds four bytes. The first is skipped, and the next three become
                        // Looping, Sidechain and Small7big716.
                        field.Reader.ReadBytes(1);
                        Values.Looping = field.Reader.ReadByte();
                        Values.Sidechain = field.Reader.ReadByte();
                        Values.Small7big716 = field.Reader.ReadByte();
                        break;
                    case "BNAM":
                        // The choice depends on Descriptortypes from CNAM, so CNAM must come
                        // before BNAM. When it equals this one value, BNAM is read as a single
                        // uint into FormID; otherwise four bytes fill the shift, variance,
                        // priority and dB-variance fields.
                        if (Descriptortypes == -478538259)
                            Data = new SndrDataStruct { FormID = field.Reader.ReadUInt32() };
                        else
                            Data = new SndrDataStruct {
                                Percentfreqshift = (sbyte)field.Reader.ReadByte(),
                                Percentfreqvariance = (sbyte)field.Reader.ReadByte(),
                                Priority = field.Reader.ReadByte(),
                                Dbvariance = field.Reader.ReadByte(),
                            };
                        break;
                    case "DNAM":
                        // The list is created on the first DNAM, so a record without DNAM leaves
                        // Descriptors null.
                        Descriptors ??= [];
                        Descriptors.Add(field.Reader.ReadUInt32());
                        break;
                    case "ITMC":
                        // Stored as read. Ratesoffire grows once per ITMS, whatever this count is.
                        Count = field.Reader.ReadUInt32();
                        break;
                    case "ITMS":
                        // Each ITMS opens a new entry and adds it to the list at once, so later
                        // INTV and FNAM values change the object already in the list.
                        activeROF = new RatesoffireStruct();
                        Ratesoffire.Add(activeROF);
                        break;
                    case "INTV":
                        // INTV and FNAM write to activeROF, so an ITMS must come before them.
                        activeROF.RPM = field.Reader.ReadUInt32();
                        break;
                    case "FNAM":
                        activeROF.Files = field.Reader.ReadNullTerminatedString();
                        break;
                    case "ITME":
                        // ITME carries no data that is read here; it only passes on to
                        // field.Check().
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
