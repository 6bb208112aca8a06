/*
 * Parses a magic effect record. Load walks the subfields by index so that
 * CTDA.TryParseOneCondition can advance iFieldIndex by reference. It sends both KSIZ and KWDA into
 * the shared Keywordslist, reads script data through ReadVMAD, and unpacks the fixed-layout DATA
 * field into the long run of scalar properties. ESCE fills Effects with 4-byte ids, SNDD fills
 * Sounds and DNAM sets the description. Unknown subfields are reported and their bytes consumed.
 */
using System.ComponentModel.DataAnnotations;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Common.Common;

using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.ESM.Signatures
{
    /// <summary>
    /// MagicEffect
    /// </summary>
    public class MGEF : TESForm
    {
        /// <summary>
        /// Null unless a VMAD field is present.
        /// </summary>
        public VMAD Virtualmachineadapter { get; set; }

        /// <summary>
        /// Read from the first 4 bytes of DATA and cast to MGEFFlags.
        /// </summary>
        public MGEFFlags Flags { get; set; }

        public float Basecost { get; set; }

        public uint Associateditem { get; set; }

        public float Magicskill { get; set; }

        public uint Resistvalue { get; set; }

        /// <summary>
        /// A 2-byte value; DATA skips the 2 bytes that follow it.
        /// </summary>
        public ushort Countereffectcount { get; set; }

        public uint Castinglight { get; set; }

        public float Taperweight { get; set; }

        public uint Hitshader { get; set; }

        public uint Enchantshader { get; set; }

        public uint Minskilllevel { get; set; }

        public uint SpellmakingArea { get; set; }

        public float SpellmakingCastingtime { get; set; }

        public float Tapercurve { get; set; }

        public float Taperduration { get; set; }

        public float Secondavweight { get; set; }

        public int Archetype { get; set; }

        public uint Actorvalue { get; set; }

        public uint Projectile { get; set; }

        public uint Explosion { get; set; }

        public int Castingtype { get; set; }

        public int Delivery { get; set; }

        public uint Actorvalue1 { get; set; }

        public uint Castingart { get; set; }

        public uint Hiteffectart { get; set; }

        public uint Impactdata { get; set; }

        public float Skillusagemult { get; set; }

        public uint DualcastingArt { get; set; }

        public float DualcastingScale { get; set; }

        public uint Enchantart { get; set; }

        public uint Hitvisuals { get; set; }

        public uint Enchantvisuals { get; set; }

        public uint Equipability { get; set; }

        public uint Imagespacemod { get; set; }

        public uint Perktoapply { get; set; }

        public int Soundlevel { get; set; }

        public float ScripteffectaiScore { get; set; }

        public float ScripteffectaiDelaytime { get; set; }

        /// <summary>
        /// Created up front so the KSIZ and KWDA fields both load into the same object.
        /// </summary>
        public KSIZ Keywordslist { get; set; } = new KSIZ();

        public string Name { get; set; }

        /// <summary>
        /// Null unless an SNDD field is present.
        /// </summary>
        public MgefSoundsStruct Sounds { get; set; }

        /// <summary>
        /// Starts as an empty list, which stays in place when ESCE is absent or shorter than 4
        /// bytes.
        /// </summary>
        public List<uint> Effects { get; set; } = new List<uint>();

        public string Magicitemdescription { get; set; }

        /// <summary>
        /// Holds the conditions in the order their CTDA fields appear.
        /// </summary>
        public List<CTDA.ConditionsStruct> Conditions { get; set; } = new List<CTDA.ConditionsStruct>();

        public MGEF(){}

        public MGEF(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
        {
        } //called from decompression

        /// <summary>
        /// Load the object, splits to records and sets the appropriate variables
        /// </summary>
        public override void Load()
        {
            List<FieldData> listFields = GetFields();
            for (int iFieldIndex = 0; iFieldIndex < listFields.Count; iFieldIndex++)
            {
                FieldData field = listFields[iFieldIndex];
                //here we go!
                switch (field.Signature)
                {
                    case "EDID":
                        EditorId = field.Reader.ReadNullTerminatedString();
                        break;
                    case "VMAD":
                        Virtualmachineadapter = field.ReadVMAD();
                        break;
                    case "FULL":
                        Name = field.ReadDisplayString();
                        break;
                    case "KSIZ":
                        Keywordslist.Load(field.Reader, field.Signature, this);
                        break;
                    case "KWDA":
                        Keywordslist.Load(field.Reader, field.Signature, this);
                        break;
                    case "DATA":
                        // DATA is read in a fixed order. Apart from the version-dependent skip, it
                        // holds 37 four-byte values, one 2-byte count followed by 2 skipped bytes,
                        // and 4 trailing skipped bytes: 156 bytes in all, or 160 from form version
                        // 164 on.
                        Flags = (MGEFFlags)field.Reader.ReadUInt32();
                        if (FormVersion >= 164)
                            field.Reader.ReadBytes(4); //#skip
                        Basecost = field.Reader.ReadSingle();
                        Associateditem = field.Reader.ReadUInt32();
                        Magicskill = field.Reader.ReadSingle();
                        Resistvalue = field.Reader.ReadUInt32();
                        Countereffectcount = field.Reader.ReadUInt16();
                        field.Reader.ReadBytes(2);
                        Castinglight = field.Reader.ReadUInt32();
                        Taperweight = field.Reader.ReadSingle();
                        Hitshader = field.Reader.ReadUInt32();
                        Enchantshader = field.Reader.ReadUInt32();
                        Minskilllevel = field.Reader.ReadUInt32();
                        SpellmakingArea = field.Reader.ReadUInt32();
                        SpellmakingCastingtime = field.Reader.ReadSingle();
                        Tapercurve = field.Reader.ReadSingle();
                        Taperduration = field.Reader.ReadSingle();
                        Secondavweight = field.Reader.ReadSingle();
                        Archetype = field.Reader.ReadInt32();
                        Actorvalue = field.Reader.ReadUInt32();
                        Projectile = field.Reader.ReadUInt32();
                        Explosion = field.Reader.ReadUInt32();
                        Castingtype = field.Reader.ReadInt32();
                        Delivery = field.Reader.ReadInt32();
                        Actorvalue1 = field.Reader.ReadUInt32();
                        Castingart = field.Reader.ReadUInt32();
                        Hiteffectart = field.Reader.ReadUInt32();
                        Impactdata = field.Reader.ReadUInt32();
                        Skillusagemult = field.Reader.ReadSingle();
                        DualcastingArt = field.Reader.ReadUInt32();
                        DualcastingScale = field.Reader.ReadSingle();
                        Enchantart = field.Reader.ReadUInt32();
                        Hitvisuals = field.Reader.ReadUInt32();
                        Enchantvisuals = field.Reader.ReadUInt32();
                        Equipability = field.Reader.ReadUInt32();
                        Imagespacemod = field.Reader.ReadUInt32();
                        Perktoapply = field.Reader.ReadUInt32();
                        Soundlevel = field.Reader.ReadInt32();
                        ScripteffectaiScore = field.Reader.ReadSingle();
                        ScripteffectaiDelaytime = field.Reader.ReadSingle();
                        // The last 4 bytes of DATA are skipped and not stored.
                        field.Reader.ReadBytes(4); //#skip ####
                        break;
                    case "ESCE":
                        // A stream shorter than 4 bytes holds no complete id, so the existing
                        // Effects list is kept.
                        if (field.Reader.BaseStream.Length < 4)
                            break;
                        Effects = new List<uint>();
                        // Reads 4-byte ids until the stream position reaches its length, so a
                        // 12-byte stream yields three ids. Each ESCE field replaces the list
                        // rather than adding to it.
                        while (field.Reader.BaseStream.Position < field.Reader.BaseStream.Length)
                        {
                            Effects.Add(field.Reader.ReadUInt32());
                        }
                        break;
                    case "SNDD":
                        // Sounds is created even for an empty SNDD, which leaves Type and Sound at
                        // 0.
                        Sounds = new MgefSoundsStruct();
                        if (field.Length > 0)
                        {
                            Sounds.Type = field.Reader.ReadInt32();
                            Sounds.Sound = field.Reader.ReadUInt32();
                        }
                        break;
                    case "DNAM":
                        // An empty DNAM leaves Magicitemdescription null.
                        if (field.Length > 0)
                            Magicitemdescription = field.ReadDisplayString();
                        break;
                    case "CTDA":
                        if (CTDA.TryParseOneCondition(listFields, ref iFieldIndex, out var ctdaCondition))
                            Conditions.Add(ctdaCondition);
                        break;
                    default:
                        // Unknown subfields are reported, and their field.Length bytes are
                        // consumed so loading goes on.
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }//switch

                // Runs once per field after its case, including the empty and unknown ones.
                field.Check();
            }//for fields
        }//Load

        /// <summary>
        /// Sound reference for each sound type
        /// </summary>
        public class MgefSoundsStruct
        {
            [Key]
            public uint FormID { get; set; }

            public int Type { get; set; }
            public uint Sound { get; set; }
        }//MgefSoundsStruct
    }//MGEF
}//namespace
