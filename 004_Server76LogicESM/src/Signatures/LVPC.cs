/*
 * Reads a levelled perk list record by walking its fields in order and switching on each field's
 * four-character signature. Record-level fields fill the scalar properties. An LVLO field starts a
 * new entry in Leveledperklistentries, and the COED, CTDA, LVOV, LVIV, LVLV, LVOG and LVLT fields
 * after it write into that entry through the shared activePerkListEntry field. Unrecognised fields
 * are reported to ESMImporter and read past, and field.Check() runs after every field whatever its
 * signature.
 */
using System.ComponentModel.DataAnnotations;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;

using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.ESM.Signatures
{
    /// <summary>
    /// Levelled Perk List
    /// </summary>
    public class LVPC : TESForm
    {
        public byte Chancenone { get; set; }

        public float Maxvalue { get; set; }

        public float Chancenonevalue { get; set; }

        public List<LeveledperklistentriesStruct> Leveledperklistentries { get; set; } = new List<LeveledperklistentriesStruct>();

        /// <summary>
        /// Holds the entry created by the most recent LVLO. It is null until the first LVLO is
        /// read, so the per-entry fields are expected to come after one.
        /// </summary>
        LeveledperklistentriesStruct activePerkListEntry;

        public uint Flags { get; set; }

        public byte Count { get; set; }

        public LVPC(){}

        public LVPC(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
        {
        } //called from decompression

        /// <summary>
        /// Load the object, splits to records and sets the appropriate variables
        /// </summary>
        public override void Load()
        {
            List<FieldData> listFields = GetFields();
            // The loop uses an index rather than foreach because the CTDA case passes the index by
            // reference and may move it forward.
            for (int iFieldIndex = 0; iFieldIndex < listFields.Count; iFieldIndex++)
            {
                FieldData field = listFields[iFieldIndex];

                //here we go!
                switch (field.Signature)
                {
                    // LVCL and LVUO are passed over with TypeHelpers.Skip, and nothing from them
                    // is kept.
                    case "LVCL":
                        TypeHelpers.Skip(field.Reader);
                        break;
                    case "LVUO":
                        TypeHelpers.Skip(field.Reader);
                        break;
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "LVLD":
                        // An empty LVLD leaves Chancenone at its default of 0.
                        if (field.Length > 0) 
                            Chancenone = field.Reader.ReadByte();
                        break;
                    case "LVMV":
                        Maxvalue = field.Reader.ReadSingle();
                        break;
                    case "LVCV":
                        Chancenonevalue = field.Reader.ReadSingle();
                        break;
                    case "LVLF":
                        // The width of LVLF depends on the record's FormVersion: two bytes when it
                        // is 185, one byte otherwise. Either way the value widens into the uint
                        // Flags.
                        if (FormVersion == 185)
                            Flags = field.Reader.ReadUInt16();
                        else
                            Flags = field.Reader.ReadByte();
                        break;
                    case "LLCT":
                        Count = field.Reader.ReadByte();
                        break;
                    case "LVLO":
                        activePerkListEntry = new LeveledperklistentriesStruct();
                        Leveledperklistentries.Add(activePerkListEntry);
                        // A 4-byte LVLO holds only a reference, which goes to the entry's
                        // Reference and leaves Basedata null. Any other length is read with the
                        // fixed layout below: Level 2, skipped 2, Reference 4, Count 2, Chancenone
                        // 1 and skipped 1, 12 bytes in all.
                        if (field.Length == 4)
                        {
                            activePerkListEntry.Reference = field.Reader.ReadUInt32();
                        }
                        else
                        {
                            activePerkListEntry.Basedata = new LvpcBasedataStruct();
                            activePerkListEntry.Basedata.Level = field.Reader.ReadUInt16();
                            field.Reader.ReadBytes(2);
                            activePerkListEntry.Basedata.Reference = field.Reader.ReadUInt32();
                            activePerkListEntry.Basedata.Count = field.Reader.ReadInt16();
                            activePerkListEntry.Basedata.Chancenone = (sbyte)field.Reader.ReadByte();
                            field.Reader.ReadBytes(1);
                        }
                        break;
                    case "COED":
                        // A second COED on the same entry replaces the extra data from the first.
                        activePerkListEntry.Extradata = new LvpcExtradataStruct();
                        activePerkListEntry.Extradata.Owner = field.Reader.ReadUInt32();
                        // This tests the length of the field. In a 20-byte COED four extra bytes
                        // follow Owner, holding a global variable or a rank depending on the owner,
                        // and both properties receive them; in a 16-byte COED Itemcondition follows
                        // Owner directly.
                        if (field.Length >= 20)
                        {
                            activePerkListEntry.Extradata.Globalvariable = field.Reader.ReadUInt32();
                            // The same four bytes are reinterpreted as a signed rank. For example,
                            // stored bytes of 0xFFFFFFFF give Globalvariable 4294967295 and
                            // Requiredrank -1. With a 16-byte COED both stay 0.
                            activePerkListEntry.Extradata.Requiredrank = unchecked((int)activePerkListEntry.Extradata.Globalvariable);
                        }
                        activePerkListEntry.Extradata.Itemcondition = field.Reader.ReadSingle();
                        activePerkListEntry.Extradata.Curvetables = new CurvetablesStruct();
                        activePerkListEntry.Extradata.Curvetables.Min = field.Reader.ReadUInt32();
                        activePerkListEntry.Extradata.Curvetables.Max = field.Reader.ReadUInt32();
                        break;
                    case "CTDA":
                        // The parser gets the field list and the index by reference, so it can
                        // advance the loop past the fields it consumes. A failed parse adds
                        // nothing to the entry.
                        if (CTDA.TryParseOneCondition(listFields, ref iFieldIndex, out var ctdaCondition))
                            activePerkListEntry.Conditions.Add(ctdaCondition);
                        break;
                    case "LVOV":
                        activePerkListEntry.Chancenonevalue = field.Reader.ReadSingle();
                        break;
                    case "LVIV":
                        activePerkListEntry.Quantity = field.Reader.ReadSingle();
                        break;
                    case "LVLV":
                        activePerkListEntry.Minimumlevel = field.Reader.ReadSingle();
                        break;
                    case "LVOG":
                        activePerkListEntry.Minimumlevelglobal = field.Reader.ReadUInt32();
                        break;
                    case "LVLT":
                        activePerkListEntry.Minimumlevelcurvetable = field.Reader.ReadUInt32();
                        break;
                    default:
                        // An unknown signature is reported, and the field's whole length is read
                        // so the reader ends at the field's end before Check runs.
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }//switch

                field.Check();
            }//for fields
        }//Load

        /// <summary>
        /// Contains extra data details
        /// </summary>
        public class LvpcExtradataStruct
        {
            /// <summary>
            /// The Key attribute marks FormID as the identifying property; Load never assigns it,
            /// here or in the other nested classes.
            /// </summary>
            [Key]
            public uint FormID { get; set; }

            /// <summary>
            /// Owner
            /// </summary>
            public uint Owner { get; set; }

            /// <summary>
            /// Global Variable Ref
            /// </summary>
            public uint Globalvariable { get; set; }

            /// <summary>
            /// Rank
            /// </summary>
            public int Requiredrank { get; set; }

            /// <summary>
            /// Condition
            /// </summary>
            public float Itemcondition { get; set; }

            /// <summary>
            /// Parameter #1 (used for sorting)
            /// Parameter #2
            /// </summary>
            public CurvetablesStruct Curvetables { get; set; }
        }//LvpcExtradataStruct

        /// <summary>
        /// Leveled Perks List Entries
        /// </summary>
        public class LeveledperklistentriesStruct
        {
            [Key]
            public uint FormID { get; set; }

            /// <summary>
            /// This is null when the entry came from a 4-byte LVLO, in which case the reference is
            /// in Reference instead.
            /// </summary>
            public LvpcBasedataStruct Basedata { get; set; }

            /// <summary>
            /// This stays null unless a COED followed this entry's LVLO.
            /// </summary>
            public LvpcExtradataStruct Extradata { get; set; }

            public List<CTDA.ConditionsStruct> Conditions { get; set; } = new List<CTDA.ConditionsStruct>();

            public float Chancenonevalue { get; set; }

            public float Quantity { get; set; }

            public float Minimumlevel { get; set; }

            public uint Minimumlevelglobal { get; set; }

            public uint Minimumlevelcurvetable { get; set; }

            /// <summary>
            /// This is set only from a 4-byte LVLO; otherwise it stays 0 and the reference is in
            /// Basedata.Reference.
            /// </summary>
            public uint Reference { get; internal set; }
        }//LeveledperklistentriesStruct

        /// <summary>
        /// Main data portion
        /// </summary>
        public class LvpcBasedataStruct
        {
            [Key]
            public uint FormID { get; set; }

            public ushort Level { get; set; }
            public uint Reference { get; set; }
            public short Count { get; set; }
            public sbyte Chancenone { get; set; }
        }//LvpcBasedataStruct
    }//LVPC
}//namespace
