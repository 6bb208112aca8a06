using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Leveled Creature
/// </summary>
public class LVLN : TESForm
{
    /// <summary>
    /// Structure representing data for the leveled list entry.
    /// </summary>
    public class LvlnBasedataStruct
    {
        [Key]
        public uint FormID { get; set; }

        /// <summary>
        /// Level
        /// </summary>
        public ushort Level { get; set; }

        /// <summary>
        /// Reference
        /// </summary>
        public uint Reference { get; set; }

        /// <summary>
        /// Count
        /// </summary>
        public short Count { get; set; }

        /// <summary>
        /// ChanceNone.
        /// </summary>
        public byte Chancenone { get; set; }
    }

    /// <summary>
    /// Structure representing extra data for the leveled list.
    /// </summary>
    public class LvlnExtradataStruct
    {
        [Key]
        public uint FormID { get; set; }

        /// <summary>
        /// Owner
        /// </summary>
        public uint Owner { get; set; }

        /// <summary>
        /// Global
        /// </summary>
        public uint Globalvariable { get; set; }

        /// <summary>
        /// Required Rank
        /// </summary>
        public int Requiredrank { get; set; }

        /// <summary>
        /// Item Condition
        /// </summary>
        public float Itemcondition { get; set; }

        /// <summary>
        /// Curve Tables
        /// </summary>
        public CurvetablesStruct Curvetables { get; set; }
    }

    /// <summary>
    /// Structure representing a list of leveled list entries.
    /// </summary>
    public class LevelednpclistentriesStruct
    {
        [Key]
        public uint FormID { get; set; }

        /// <summary>
        /// Base Data
        /// </summary>
        public LvlnBasedataStruct Basedata { get; set; } = new();

        /// <summary>
        /// Extra Data
        /// </summary>
        public LvlnExtradataStruct Extradata { get; set; } = new();

        /// <summary>
        /// ChanceNone Value
        /// </summary>
        public float Chancenonevalue { get; set; }

        /// <summary>
        /// Quantity Value
        /// </summary>
        public float Quantity { get; set; }

        /// <summary>
        /// Minimum Level
        /// </summary>
        public float Minimumlevel { get; set; }

        /// <summary>
        /// Minimum Level Global
        /// </summary>
        public uint Minimumlevelglobal { get; set; }

        /// <summary>
        /// Minimum Level Curve Table
        /// </summary>
        public uint Minimumlevelcurvetable { get; set; }

        /// <summary>
        /// Conditions. (DIAL, PACK and QUST records can use this).
        /// </summary>
        public List<CTDA.ConditionsStruct> Conditions { get; set; } = [];

        /// <summary>
        /// Reference
        /// </summary>
        public uint Reference { get; internal set; }
    }

    /// <summary>
    /// Structure representing filter keyword chances for the leveled list.
    /// </summary>
    public class LvlnFilterkeywordchancesStruct
    {
        [Key]
        public uint FormID { get; set; }

        /// <summary>
        /// Keyword
        /// </summary>
        public uint Keyword { get; set; }

        /// <summary>
        /// Chance
        /// </summary>
        public uint Chance { get; set; }

        /// <summary>
        /// CurveTable
        /// </summary>
        public uint Curvetable { get; set; }
    }

    /// <summary>
    /// Object Bounds
    /// </summary>
    public ObjectboundsStruct Objectbounds { get; set; }

    /// <summary>
    /// Object placement defaults
    /// </summary>
    public OPDSStruct Objectplacementdefaults { get; set; }

    /// <summary>
    /// ChanceNone
    /// </summary>
    public bool Chancenone { get; set; }

    /// <summary>
    /// Name
    /// </summary>
    public string Displayname { get; set; }

    /// <summary>
    /// Max value
    /// </summary>
    public float Maxvalue { get; set; }

    /// <summary>
    /// ChanceNone Value
    /// </summary>
    public float Chancenonevalue { get; set; }

    /// <summary>
    /// Max count
    /// </summary>
    public byte Maxcount { get; set; }

    /// <summary>
    /// Use Global
    /// </summary>
    public uint Useglobal { get; set; }

    /// <summary>
    /// Flags
    /// </summary>
    public uint Flags { get; set; }

    /// <summary>
    /// Count
    /// </summary>
    public byte Count { get; set; }

    /// <summary>
    /// Filter Keyword Chances
    /// </summary>
    public LvlnFilterkeywordchancesStruct Filterkeywordchances { get; set; }

    /// <summary>
    /// Conditions
    /// </summary>
    public List<CTDA.ConditionsStruct> Conditions { get; set; } = [];

    /// <summary>
    /// Leveled Lists
    /// </summary>
    public List<LevelednpclistentriesStruct> Levelednpclistentries { get; set; } = [];

    /// <summary>
    /// Set by each LVLO and never cleared. Once the first entry is read, every later entry field
    /// and condition lands on the most recent entry.
    /// </summary>
    private LevelednpclistentriesStruct activeLeveledNPC;
    private int activeItemIndex = -1; //So the sub records know what list they are in.
    public MODL Modelgroup { get; set; } = new();


    public LVLN()
    {
    }

    public LVLN(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    /// <summary>
    /// The loop is indexed because CTDA parsing takes i by ref and may advance it. COED, LVOV,
    /// LVIV, LVLV, LVOG and LVLT need a preceding LVLO; before one, activeLeveledNPC is null and
    /// they throw NullReferenceException.
    /// </summary>
    public override void Load()
    {
        List<FieldData> subSignatures = GetFields();

        for (int i = 0; i < subSignatures.Count; i++)
        {
            FieldData subSignature = subSignatures[i];
            switch (subSignature.Signature)
            {
                case "EDID":
                    EditorId = subSignature.Reader.ReadNullTerminatedString();
                    break;
                case "OBND":
                    Objectbounds = subSignature.ReadObjectBounds();
                    break;
                case "OPDS":
                    Objectplacementdefaults = new OPDSStruct(subSignature.Reader);
                    break;
                case "LVLD":
                    // Before form version 174 the byte is read, and any nonzero value means true.
                    // From 174 on no byte is read and Chancenone is always true.
                    if (FormVersion < 174)
                    {
                        Chancenone = subSignature.Reader.ReadByte() > 0;
                    }
                    else
                    {
                        Chancenone = true;
                    }

                    break;
                case "ONAM":
                    Displayname = subSignature.ReadDisplayString();
                    break;
                case "LVMV":
                    Maxvalue = subSignature.Reader.ReadSingle();
                    break;
                case "LVCV":
                    Chancenonevalue = subSignature.Reader.ReadSingle();
                    break;
                case "LVLM":
                    Maxcount = subSignature.Reader.ReadByte();
                    break;
                case "LVLG":
                    Useglobal = subSignature.Reader.ReadUInt32();
                    break;
                case "LVLF":
                    // The field length is passed on, so the flag width follows the data rather
                    // than a fixed size.
                    Flags = subSignature.Reader.ReadUInt(subSignature.Length);
                    break;
                case "LLCT":
                    Count = subSignature.Reader.ReadByte();
                    break;
                case "LVLO":
                    activeLeveledNPC = new LevelednpclistentriesStruct();
                    Levelednpclistentries.Add(activeLeveledNPC);
                    activeItemIndex = Levelednpclistentries.IndexOf(activeLeveledNPC);
                    // Before 174 this is the 12-byte form: level (2), padding (2), reference (4),
                    // signed count (2), chance none (1), padding (1). From 174 the field is a
                    // single 4-byte reference stored on the entry, and Basedata keeps its
                    // defaults.
                    if (FormVersion < 174)
                    {
                        //Skyrim sets two zeros here, since it's no longer needed for whatever it was used for in older games
                        activeLeveledNPC.Basedata.Level = subSignature.Reader.ReadUInt16();
                        subSignature.Reader.ReadBytes(2);
                        activeLeveledNPC.Basedata.Reference = subSignature.Reader.ReadUInt32();
                        activeLeveledNPC.Basedata.Count = subSignature.Reader.ReadInt16();
                        activeLeveledNPC.Basedata.Chancenone = subSignature.Reader.ReadByte();
                        subSignature.Reader.ReadBytes(1); //*Unknown
                    }
                    else
                    {
                        activeLeveledNPC.Reference = subSignature.Reader.ReadUInt32();
                    }

                    break;
                case "COED":
                    // The layout is 20 bytes: owner, 4 bytes holding a global for an NPC owner or
                    // a rank for a faction owner, the item condition float, then curve table min
                    // and max. Extradata is pre-created, so only activeLeveledNPC can be null here.
                    activeLeveledNPC.Extradata.Owner = subSignature.Reader.ReadUInt32();
                    if (Signature == "NPC_")
                    {
                        activeLeveledNPC.Extradata.Globalvariable =
                            subSignature.Reader.ReadUInt32(); //*Unused in fallout when owner is a npc
                    }
                    else if (Signature == "FACT")
                    {
                        activeLeveledNPC.Extradata.Requiredrank = subSignature.Reader.ReadInt32();
                    }
                    else
                    {
                        // The owner's type is not known here, so the value is kept in both forms.
                        uint ownerData = subSignature.Reader.ReadUInt32();
                        activeLeveledNPC.Extradata.Globalvariable = ownerData;
                        activeLeveledNPC.Extradata.Requiredrank = unchecked((int)ownerData);
                    }

                    activeLeveledNPC.Extradata.Itemcondition =
                        subSignature.Reader.ReadSingle(); //*Unused in fallout but used in skyrim
                    activeLeveledNPC.Extradata.Curvetables = new CurvetablesStruct();
                    activeLeveledNPC.Extradata.Curvetables.Min =
                        subSignature.Reader.ReadUInt32(); //*Unused in fallout but used in skyrim
                    activeLeveledNPC.Extradata.Curvetables.Max =
                        subSignature.Reader.ReadUInt32(); //*Unused in fallout but used in skyrim
                    break;
                case "CTDA":
                    if (!CTDA.TryParseOneCondition(subSignatures, ref i, out CTDA.ConditionsStruct condition))
                    {
                        break;
                    }

                    // After the first LVLO, activeLeveledNPC is never null again. Record-level
                    // conditions therefore have to come before any entry.
                    if (activeLeveledNPC != null)
                    {
                        activeLeveledNPC.Conditions.Add(condition);
                    }
                    else if (activeItemIndex == -1)
                    {
                        Conditions.Add(condition);
                    }
                    else
                    {
                        Levelednpclistentries[activeItemIndex].Conditions.Add(condition);
                    }

                    break;
                case "LVOV":
                    activeLeveledNPC.Chancenonevalue = subSignature.Reader.ReadSingle();
                    break;
                case "LVIV":
                    activeLeveledNPC.Quantity = subSignature.Reader.ReadSingle();
                    break;
                case "LVLV":
                    activeLeveledNPC.Minimumlevel = subSignature.Reader.ReadSingle();
                    break;
                case "LVOG":
                    activeLeveledNPC.Minimumlevelglobal = subSignature.Reader.ReadUInt32();
                    break;
                case "LVLT":
                    activeLeveledNPC.Minimumlevelcurvetable = subSignature.Reader.ReadUInt32();
                    break;
                case "LLKC":
                    Filterkeywordchances = new LvlnFilterkeywordchancesStruct();
                    Filterkeywordchances.Keyword = subSignature.Reader.ReadUInt32();
                    Filterkeywordchances.Chance = subSignature.Reader.ReadUInt32();
                    // LLKC is 8 bytes before form version 152 and 12 bytes from 152 on, the extra
                    // 4 being the curve table id.
                    if (FormVersion >= 152)
                    {
                        Filterkeywordchances.Curvetable = subSignature.Reader.ReadUInt32();
                    }

                    break;
                default:
                    // Model tags are tested only after every explicit case. Anything else is
                    // reported and skipped by its Length.
                    if (MODL.Tags.Contains(subSignature.Signature))
                    {
                        Modelgroup.Load(subSignature.Reader, subSignature.Signature, this);

                        break;
                    }

                    ESMImporter.ReportMissingField(subSignature.Signature, Signature);
                    subSignature.Reader.ReadBytes(subSignature.Length);
                    break;
            }

            subSignature.Check();
        }
    }
}
