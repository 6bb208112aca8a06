/*
 * Parses a MISC record. Load walks the subrecords from GetFields in order and switches on each
 * signature. Plain values are stored directly on the record. Model, destructible and keyword
 * subrecords go to the MODL, DEST and KSIZ helpers that the property initialisers create. The loop
 * uses an index because DEST.Load receives the whole field list and the index by reference, so it
 * can move past subrecords it reads itself. Unknown signatures are reported and their bytes read
 * off, and field.Check runs after every subrecord whichever branch handled it.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.Signatures
{
    public class MISC : TESForm
    {
        /// <summary>
        /// No separate flag storage exists: MiscFlags only reinterprets the inherited FormFlags
        /// value under a flag enum shared with several record types.
        /// </summary>
        public ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags MiscFlags => (ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags)FormFlags;
        public VMAD Virtualmachineadapter { get; set; }
        public string Name { get; set; }
        public ObjectboundsStruct Objectbounds { get; set; }
        /// <summary>
        /// Modelgroup, Destructible and Keywordslist start as empty instances because Load calls
        /// their own Load methods directly and never creates them.
        /// </summary>
        public MODL Modelgroup { get; set; } = new();
        public OPDSStruct Objectplacementdefaults { get; set; }
        public uint Previewtransform { get; set; }
        public DEST Destructible { get; set; } = new();
        public uint Snaptemplate { get; set; }
        public ATXFLAG Atxflags { get; set; }
        public uint Craftingsound { get; set; }
        public KSIZ Keywordslist { get; set; } = new();
        public string Inventoryimage { get; set; }
        public string Messageicon { get; set; }
        public uint Pickupsound { get; set; }
        public uint Putdownsound { get; set; }
        public uint Featureditemmessage { get; set; }
        public uint Virtualcurrency { get; set; }
        /// <summary>
        /// Stays null unless the record contains a DATA subrecord.
        /// </summary>
        public MiscDataStruct Data { get; set; }
        /// <summary>
        /// Both MCQP and CVPA build a fresh list here, so whichever of the two appears later in the
        /// record replaces the components read earlier.
        /// </summary>
        public List<ComponenetStruct> Components { get; set; }
        public uint Quest { get; set; }
        public List<byte> Componenetdisplayindices { get; set; }

        /// <summary>
        /// Holds the 8-byte DATA subrecord; Load fills Value and Weight and leaves FormID unset.
        /// </summary>
        public class MiscDataStruct
        {
            [Key]
            public uint FormID { get; set; }
            public int Value { get; set; }

            public float Weight { get; set; }
        }

        /// <summary>
        /// One component entry. Curvetable is filled only by CVPA when FormVersion is 152 or
        /// higher, and stays 0 otherwise and for every MCQP entry.
        /// </summary>
        public class ComponenetStruct
        {
            [Key]
            public uint FormID { get; set; }
            public uint Component { get; set; }

            public uint Count { get; set; }
            public uint Curvetable { get; set; }
        }

        /// <summary>
        /// Builds an empty record with no reader; Modelgroup, Destructible and Keywordslist still
        /// get their empty instances.
        /// </summary>
        public MISC()
        {
        }
        
        /// <summary>
        /// Hands the signature, reader and base offset to TESForm; nothing in this class reads
        /// subrecords until Load is called.
        /// </summary>
        public MISC(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) {}

        public override void Load()
        {
            List<FieldData> fields = GetFields();

            // The index is a plain local so DEST.Load can advance it by reference; the i++ then
            // resumes after whatever that helper consumed.
            for (int i = 0; i < fields.Count; i++)
            {
                FieldData field = fields[i];

                switch (field.Signature)
                {
                    // PHST and AQIC are passed over with Skip rather than parsed.
                    case "PHST":
                        field.Reader.Skip();
                        break;
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "VMAD":
                        Virtualmachineadapter = field.ReadVMAD();
                        break;
                    case "FULL":
                        Name = field.ReadDisplayString();
                        break;
                    case "AQIC":
                        field.Reader.Skip();
                        break;
                    case "OBND":
                        Objectbounds = field.ReadObjectBounds();
                        break;
                    case "ICON":
                        Inventoryimage = field.Reader.ReadNullTerminatedString();
                        break;
                    case "MICO":
                        Messageicon = field.Reader.ReadNullTerminatedString();
                        break;
                    case "OPDS":
                        Objectplacementdefaults = new OPDSStruct(field.Reader);
                        break;
                    case "PTRN":
                        Previewtransform = field.Reader.ReadUInt32();
                        break;
                    // Cases are tested in order, so a signature reaches the MODL or DEST group
                    // only if none of the literal cases above matched it.
                    case not null when MODL.Tags.Contains(field.Signature):
                        Modelgroup.Load(field.Reader, field.Signature, this);
                        break;
                    case not null when DEST.Tags.Contains(field.Signature):
                        // DEST.Load gets the full list and ref i, so it may read the following
                        // subrecords of its group and leave i on the last one it used.
                        Destructible.Load(field.Reader, field.Signature, this, fields, ref i);
                        break;
                    case "SNTP":
                        Snaptemplate = field.Reader.ReadUInt32();
                        break;
                    case "XALG":
                        // The flag value is read with a width taken from the subrecord length,
                        // then cast to ATXFLAG.
                        Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
                        break;
                    case "YNAM":
                        Pickupsound = field.Reader.ReadUInt32();
                        break;
                    case "ZNAM":
                        Putdownsound = field.Reader.ReadUInt32();
                        break;
                    case "CUSD":
                        Craftingsound = field.Reader.ReadUInt32();
                        break;
                    // KSIZ and KWDA both go to the same keyword helper along with their signature,
                    // which lets it treat the two parts differently.
                    case "KSIZ":
                        Keywordslist.Load(field.Reader, field.Signature, this);
                        break;
                    case "KWDA":
                        Keywordslist.Load(field.Reader, field.Signature, this);
                        break;
                    case "FIMD":
                        Featureditemmessage = field.Reader.ReadUInt32();
                        break;
                    case "VCRY":
                        Virtualcurrency = field.Reader.ReadUInt32();
                        break;
                    // Reads 8 bytes: Value as a signed 32-bit integer, then Weight as a float.
                    case "DATA":
                        Data = new MiscDataStruct();
                        Data.Value = field.Reader.ReadInt32();
                        Data.Weight = field.Reader.ReadSingle();
                        break;
                    case "MCQP":
                        Components = new List<ComponenetStruct>();

                        // The end position is fixed before the loop, and 8-byte entries of
                        // component and count are read until the reader reaches it; a 16-byte MCQP
                        // yields two components with Curvetable 0.
                        long mcqpOffset = field.Reader.BaseStream.Position + field.Length;

                        while (field.Reader.BaseStream.Position < mcqpOffset)
                        {
                            ComponenetStruct mcqp = new();
                            mcqp.Component = field.Reader.ReadUInt32();
                            mcqp.Count = field.Reader.ReadUInt32();
                            Components.Add(mcqp);
                        }
                        break;
                    case "DIQO":
                        Quest = field.Reader.ReadUInt32();
                        break;
                    case "CVPA":
                        Components = new List<ComponenetStruct>();

                        long cvpaOffset = field.Reader.BaseStream.Position + field.Length;

                        while (field.Reader.BaseStream.Position < cvpaOffset)
                        {
                            ComponenetStruct cvpa = new();
                            cvpa.Component = field.Reader.ReadUInt32();
                            cvpa.Count = field.Reader.ReadUInt32();

                            // The entry size depends on the form version: a 24-byte CVPA gives two
                            // 12-byte entries at version 152 or above, but three 8-byte entries at
                            // version 151.
                            if (FormVersion >= 152)
                            {
                                cvpa.Curvetable = field.Reader.ReadUInt32();
                            }

                            Components.Add(cvpa);
                        }
                        break;
                    // One byte per display index, read until the precomputed end; a 3-byte CDIX
                    // yields three indices, and a later CDIX replaces the list.
                    case "CDIX":
                        Componenetdisplayindices = new();
                        long cdixOffset = field.Reader.BaseStream.Position + field.Length;

                        while (field.Reader.BaseStream.Position < cdixOffset)
                        {
                            byte cdix = field.Reader.ReadByte();
                            Componenetdisplayindices.Add(cdix);
                        }
                        break;
                    default:
                        // Unknown subrecords are reported, then their full length is read so the
                        // reader stands after them.
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }

                // Runs after every subrecord, including skipped, ignored and unknown ones.
                field.Check();
            }
        }
    }
}
