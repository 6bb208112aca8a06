using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Runtime.Serialization;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Structure representing data for each leveled item.
/// </summary>
public class LvliDataStruct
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
    public ushort Count { get; set; }

    /// <summary>
    /// ChanceNone.
    /// </summary>
    public byte Chancenone { get; set; }
}

/// <summary>
/// Structure representing extra data for the leveled item.
/// </summary>
public class LvliExtradataStruct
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
/// Structure representing a list of leveled item entries.
/// </summary>
public class LeveleditemlistentriesStruct
{
    [Key]
    public uint FormID { get; set; }

    /// <summary>
    /// Base Data
    /// </summary>
    public LvliDataStruct Basedata { get; set; }

    /// <summary>
    /// Extra Data
    /// </summary>
    public LvliExtradataStruct Extradata { get; set; }

    /// <summary>
    /// ChanceNone Value
    /// </summary>
    public float Chancenonevalue { get; set; }

    /// <summary>
    /// ChanceNone Global
    /// </summary>
    public uint Chancenoneglobal { get; set; }

    /// <summary>
    /// ChanceNone CurveTable
    /// </summary>
    public uint Chancenonecurvetable { get; set; }

    /// <summary>
    /// Quantity Value
    /// </summary>
    public float Quantity { get; set; }

    /// <summary>
    /// Quantity Global
    /// </summary>
    public uint Quantityglobal { get; set; }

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
/// Structure representing filter keyword chances for the leveled item.
/// </summary>
public class LvliFilterkeywordchancesStruct
{
    [Key]
    public uint FormID { get; set; }

    /// <summary>
    /// Filter Keyword
    /// </summary>
    public uint Keyword { get; set; }

    /// <summary>
    /// Filter Chance
    /// </summary>
    public uint Chance { get; set; }

    /// <summary>
    /// Filter CurveTable
    /// </summary>
    public uint Curvetable { get; set; }
}

/// <summary>
/// Leveled Item
/// </summary>
public class LVLI : TESForm
{
    /// <summary>
    /// Object Bounds
    /// </summary>
    public ObjectboundsStruct Objectbounds { get; set; }

    /// <summary>
    /// Preview transform if all the distributed items are Moveable statics
    /// </summary>
    public uint Previewtransform { get; set; }

    /// <summary>
    /// Object placement defaults
    /// </summary>
    public OPDSStruct Objectplacementdefaults { get; set; }

    /// <summary>
    /// Default Layer
    /// </summary>
    public uint Defaultlayer { get; set; }

    /// <summary>
    /// ATX Flags
    /// </summary>
    public ATXFLAG Atxflags { get; set; }

    /// <summary>
    /// Conditions
    /// </summary>
    public List<CTDA.ConditionsStruct> Conditions { get; set; } = [];

    /// <summary>
    /// Chance none
    /// </summary>
    public byte Chancenone { get; set; }

    /// <summary>
    /// Leveled Item Override Name
    /// </summary>
    public string Overridename { get; set; }

    /// <summary>
    /// Leveled Lists
    /// </summary>
    [DataMember(Name = "LeveledEntries")]
    public List<LeveleditemlistentriesStruct> Leveleditemlistentries { get; set; } = [];

    /// <summary>
    /// -1 means no entry is open. CTDA then goes to the record's Conditions, and per-entry fields
    /// have no target. LVLO opens an entry and LVLT closes it.
    /// </summary>
    private int activeItemIndex = -1; //So the sub records know what list they are in.

    /// <summary>
    /// Max value
    /// </summary>
    public float Maxvalue { get; set; }

    /// <summary>
    /// Max Global
    /// </summary>
    public uint Maxglobal { get; set; }

    /// <summary>
    /// Max CurveTable
    /// </summary>
    public uint Maxcurvetable { get; set; }

    /// <summary>
    /// Max count
    /// </summary>
    public byte Maxcount { get; set; }

    /// <summary>
    /// ChanceNone Value
    /// </summary>
    public float Chancenonevalue { get; set; }

    /// <summary>
    /// ChanceNone Global
    /// </summary>
    public uint Chancenoneglobal { get; set; }

    /// <summary>
    /// ChanceNone CurveTable
    /// </summary>
    public uint Chancenonecurvetable { get; set; }

    public MODL Modelgroup { get; set; } = new();

    /// <summary>
    /// Leveled List Flag
    /// </summary>
    public uint Flags { get; set; }

    /// <summary>
    /// Entry count
    /// </summary>
    public byte Count { get; set; }

    /// <summary>
    /// Filter keyword chances
    /// </summary>
    public LvliFilterkeywordchancesStruct Filterkeywordchances { get; set; }

    /// <summary>
    /// Epic Loot chance
    /// </summary>
    public uint Epiclootchance { get; set; }

    /// <summary>
    /// Quest
    /// </summary>
    public uint Quest { get; set; }

    /// <summary>
    /// Marker color
    /// </summary>
    public ColorStruct Markercolor { get; set; }


    public LVLI()
    {
    }

    public LVLI(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    /// <summary>
    /// Field order matters. LVLO starts an entry, and the COED, LVOV through LVLT and CTDA fields
    /// that follow fill that entry until LVLT. The loop is indexed because CTDA parsing can advance
    /// i.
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
                case "PTRN":
                    Previewtransform = subSignature.Reader.ReadUInt32();
                    break;
                case "OPDS":
                    Objectplacementdefaults = new OPDSStruct(subSignature.Reader);
                    break;
                case "DEFL":
                    Defaultlayer = subSignature.Reader.ReadUInt32();
                    break;
                case "XALG":
                    // The field length is passed on, so the flag width follows the data rather
                    // than a fixed size.
                    Atxflags = (ATXFLAG)subSignature.Reader.ReadULong(subSignature.Length);
                    break;
                case "LVLD":
                    // An empty LVLD leaves Chancenone at 0 instead of reading past the field.
                    if (FormVersion >= 0 && subSignature.Length > 0)
                    {
                        Chancenone = subSignature.Reader.ReadByte();
                    }

                    break;
                case "ONAM":
                    Overridename = subSignature.ReadDisplayString();
                    break;
                case "LVMV":
                    Maxvalue = subSignature.Reader.ReadSingle();
                    break;
                case "LVMG":
                    Maxglobal = subSignature.Reader.ReadUInt32();
                    break;
                case "LVMT":
                    Maxcurvetable = subSignature.Reader.ReadUInt32();
                    break;
                case "LVLM":
                    Maxcount = subSignature.Reader.ReadByte();
                    break;
                case "LVCV":
                    Chancenonevalue = subSignature.Reader.ReadSingle();
                    break;
                case "LVLG":
                    Chancenoneglobal = subSignature.Reader.ReadUInt32();
                    break;
                case "LVCT":
                    Chancenonecurvetable = subSignature.Reader.ReadUInt32();
                    break;
                case "LVLF":
                    if (FormVersion == 185)
                    {
                        Flags = subSignature.Reader.ReadUInt16();
                    }
                    else if (FormVersion >= 0)
                    {
                        Flags = subSignature.Reader.ReadByte();
                    }

                    break;
                case "CTDA":
                    if (!CTDA.TryParseOneCondition(subSignatures, ref i, out CTDA.ConditionsStruct condition))
                    {
                        break;
                    }

                    // Conditions before the first LVLO, or after an LVLT, belong to the list
                    // itself. Those in between belong to the open entry.
                    if (activeItemIndex == -1)
                    {
                        Conditions.Add(condition);
                    }
                    else
                    {
                        Leveleditemlistentries[activeItemIndex].Conditions.Add(condition);
                    }

                    break;
                case "LLCT":
                    // Count is stored as read. Leveleditemlistentries is built from LVLO fields
                    // and is never checked against it.
                    Count = subSignature.Reader.ReadByte();
                    break;
                case "LVLO":
                    LeveleditemlistentriesStruct leveleditem = new();
                    Leveleditemlistentries.Add(leveleditem);
                    // The entry was just appended and its class has no Equals override, so this
                    // index is always Count - 1.
                    activeItemIndex = Leveleditemlistentries.IndexOf(leveleditem);
                    // A 4-byte LVLO holds only a reference, and Basedata stays null. Any other
                    // length is read as the 12-byte form: level (2), padding (2), reference (4),
                    // count (2), chance none (1), padding (1).
                    if (subSignature.Length == 4)
                    {
                        leveleditem.Reference = subSignature.Reader.ReadUInt32();
                    }
                    else
                    {
                        leveleditem.Basedata = new LvliDataStruct();
                        leveleditem.Basedata.Level = subSignature.Reader.ReadUInt16();
                        subSignature.Reader.ReadBytes(2); //*Unknown
                        leveleditem.Basedata.Reference = subSignature.Reader.ReadUInt32();
                        leveleditem.Basedata.Count = subSignature.Reader.ReadUInt16();
                        leveleditem.Basedata.Chancenone = subSignature.Reader.ReadByte();
                        subSignature.Reader.ReadBytes(1); //*Unknown
                    }

                    break;
                case "COED":
                    // This needs an open entry. With activeItemIndex at -1 the list indexer throws
                    // ArgumentOutOfRangeException, and the same applies to LVOV through LVLT
                    // below.
                    var wholeitem = Leveleditemlistentries[activeItemIndex];
                    wholeitem.Extradata = new LvliExtradataStruct();
                    wholeitem.Extradata.Owner = subSignature.Reader.ReadUInt32();
                    // The 4 bytes after Owner hold a global for an NPC owner or a rank for a
                    // faction owner. The item condition float and two curve table ids follow.
                    if (Signature == "NPC_")
                    {
                        wholeitem.Extradata.Globalvariable =
                            subSignature.Reader.ReadUInt32(); //*Unused in fallout when owner is a npc
                    }
                    else if (Signature == "FACT")
                    {
                        wholeitem.Extradata.Requiredrank = subSignature.Reader.ReadInt32();
                    }
                    else
                    {
                        // The owner's type is not known here, so the value is kept in both forms.
                        uint ownerData = subSignature.Reader.ReadUInt32();
                        wholeitem.Extradata.Globalvariable = ownerData;
                        wholeitem.Extradata.Requiredrank = unchecked((int)ownerData);
                    }

                    wholeitem.Extradata.Itemcondition =
                        subSignature.Reader.ReadSingle(); //*Unused in fallout but used in skyrim
                    wholeitem.Extradata.Curvetables = new CurvetablesStruct();
                    wholeitem.Extradata.Curvetables.Min =
                        subSignature.Reader.ReadUInt32(); //*Unused in fallout but used in skyrim
                    wholeitem.Extradata.Curvetables.Max =
                        subSignature.Reader.ReadUInt32(); //*Unused in fallout but used in skyrim
                    break;
                case "LVOV":
                    Leveleditemlistentries[activeItemIndex].Chancenonevalue = subSignature.Reader.ReadSingle();
                    break;
                case "LVOC":
                    Leveleditemlistentries[activeItemIndex].Chancenoneglobal = subSignature.Reader.ReadUInt32();
                    break;
                case "LVOT":
                    Leveleditemlistentries[activeItemIndex].Chancenonecurvetable = subSignature.Reader.ReadUInt32();
                    break;
                case "LVIV":
                    Leveleditemlistentries[activeItemIndex].Quantity = subSignature.Reader.ReadSingle();
                    break;
                case "LVIG":
                    Leveleditemlistentries[activeItemIndex].Quantityglobal = subSignature.Reader.ReadUInt32();
                    break;
                case "LVLV":
                    Leveleditemlistentries[activeItemIndex].Minimumlevel = subSignature.Reader.ReadSingle();
                    break;
                case "LVOG":
                    Leveleditemlistentries[activeItemIndex].Minimumlevelglobal = subSignature.Reader.ReadUInt32();
                    break;
                case "LVLT":
                    Leveleditemlistentries[activeItemIndex].Minimumlevelcurvetable = subSignature.Reader.ReadUInt32();
                    // LVLT is taken as the last field of an entry. Any per-entry field after it
                    // and before the next LVLO has no entry and throws.
                    activeItemIndex = -1;
                    break;
                case "LLKC":
                    Filterkeywordchances = new LvliFilterkeywordchancesStruct();
                    Filterkeywordchances.Keyword = subSignature.Reader.ReadUInt32();
                    Filterkeywordchances.Chance = subSignature.Reader.ReadUInt32();
                    // LLKC is 8 bytes before form version 152 and 12 bytes from 152 on, the extra
                    // 4 being the curve table id.
                    if (FormVersion >= 152)
                    {
                        Filterkeywordchances.Curvetable = subSignature.Reader.ReadUInt32();
                    }

                    break;
                case "LVSG":
                    Epiclootchance = subSignature.Reader.ReadUInt32();
                    break;
                case "DIQO":
                    Quest = subSignature.Reader.ReadUInt32();
                    break;
                case "LIMC":
                    Markercolor = subSignature.ReadColor();
                    break;
                default:
                    // Model tags are tested only here, after every explicit case. A tag listed
                    // both in MODL.Tags and in a case is handled by the case.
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
