/*
 * Reads one COBJ record from its subrecord fields into typed properties. Load gets the field list
 * once through GetFields and walks it by index, so that CTDA.TryParseOneCondition can move the
 * index past the fields one condition uses. Every other field is decoded by its four-letter
 * signature, and every field then goes to Check. Fields with no case are reported through
 * ESMImporter.ReportMissingField and their bytes are skipped. The component, repair and scrap
 * layouts depend on FormVersion, and the nested classes hold the multi-value fields.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.Signatures;

public class COBJ : TESForm
{
    public ATXFLAG Atxflags { get; set; }
    public uint Pickupsound { get; set; }
    public uint Putdownsound { get; set; }
    public List<ComponentStruct> Components { get; set; }
    public RepairStruct Repair { get; set; }
    public byte Repairmethod { get; set; }
    public byte Learnmethod { get; set; }
    public ScraprecievedStruct Scraprecieved { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Conditions starts as an empty list, so it is non-null even when the record has no CTDA
    /// field. Components, Category, Repair, Scraprecieved and Data stay null until their fields
    /// appear.
    /// </summary>
    public List<CTDA.ConditionsStruct> Conditions { get; set; } = new();
    public uint Createdobject { get; set; }
    public uint Workbenchkeyword { get; set; }
    public uint Menuartobject { get; set; }
    public uint Learnrecipefrom { get; set; }
    public uint Campmax { get; set; }
    public uint Workshopmax { get; set; }
    public uint Scrapbonus { get; set; }
    public uint Learnchance { get; set; }
    public uint Repaircondition { get; set; }
    public List<uint> Category { get; set; }
    public string Buildgroupname { get; set; }
    public COBJDataStruct Data { get; set; }
    public uint Constructibleinstantiationfilterkeyword { get; set; }


    public COBJ() { }

    public COBJ(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

    public override void Load()
    {
        // An index loop is used instead of foreach because the CTDA case passes i by ref and may
        // advance it past extra fields.
        List<FieldData> fields = GetFields();
        for (int i = 0; i < fields.Count; i++)
        {
            FieldData field = fields[i];
            switch (field.Signature)
            {
                case "EDID":
                    EditorId = field.Reader.ReadNullTerminatedString();
                    break;
                case "XALG":
                    // The field's own length is passed as the width to read before the value is
                    // cast to ATXFLAG.
                    Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
                    break;
                case "YNAM":
                    Pickupsound = field.Reader.ReadUInt32();
                    break;
                case "ZNAM":
                    Putdownsound = field.Reader.ReadUInt32();
                    break;
                case "FVPA":
                    // A new list is made for each FVPA field, so a second FVPA would replace the
                    // components read from the first.
                    Components = new List<ComponentStruct>();
                    // The end offset is fixed before the loop, and whole component records are
                    // read until the stream position reaches it.
                    long fvpaEnd = field.Reader.BaseStream.Position + field.Length;
                    while (field.Reader.BaseStream.Position < fvpaEnd)
                    {
                        ComponentStruct componentStruct = new ComponentStruct();
                        componentStruct.Component = field.Reader.ReadUInt32();
                        componentStruct.Count = field.Reader.ReadUInt32();
                        // Each record is 12 bytes from FormVersion 152 on and 8 bytes before that.
                        // A 24-byte FVPA therefore gives 2 components at version 152 and 3 at
                        // version 151.
                        if (FormVersion >= 152)
                        {
                            componentStruct.Curvetable = field.Reader.ReadUInt32();
                        }
                        Components.Add(componentStruct);
                    }
                    break;
                case "REPR":
                    Repair = new RepairStruct();
                    Repair.Component = field.Reader.ReadUInt32();
                    Repair.Count = field.Reader.ReadUInt32();
                    // Below version 152 REPR is read as 8 bytes and Curvetable keeps its default
                    // of 0. ESCR below follows the same rule.
                    if (FormVersion >= 152)
                    {
                        Repair.Curvetable = field.Reader.ReadUInt32();
                    }
                    break;
                case "REPM":
                    Repairmethod = field.Reader.ReadByte();
                    break;
                case "LRNM":
                    Learnmethod = field.Reader.ReadByte();
                    break;
                case "ESCR":
                    Scraprecieved = new ScraprecievedStruct();
                    Scraprecieved.Itemtype = field.Reader.ReadUInt32();
                    Scraprecieved.Count = field.Reader.ReadUInt32();
                    if (FormVersion >= 152)
                    {
                        Scraprecieved.Curvetable = field.Reader.ReadUInt32();
                    }
                    break;
                case "DESC":
                    Description = field.ReadDisplayString();
                    break;
                case "CTDA":
                    // When the parse fails nothing is added, but i may still have been moved by
                    // the call.
                    if (CTDA.TryParseOneCondition(fields, ref i, out CTDA.ConditionsStruct c))
                        Conditions.Add(c);
                    break;
                case "CNAM":
                    Createdobject = field.Reader.ReadUInt32();
                    break;
                case "BNAM":
                    Workbenchkeyword = field.Reader.ReadUInt32();
                    break;
                case "ANAM":
                    Menuartobject = field.Reader.ReadUInt32();
                    break;
                case "GNAM":
                    Learnrecipefrom = field.Reader.ReadUInt32();
                    break;
                case "INAM":
                    Campmax = field.Reader.ReadUInt32();
                    break;
                case "JNAM":
                    Workshopmax = field.Reader.ReadUInt32();
                    break;
                case "CVT0":
                    Scrapbonus = field.Reader.ReadUInt32();
                    break;
                case "LRNC":
                    Learnchance = field.Reader.ReadUInt32();
                    break;
                case "RCND":
                    Repaircondition = field.Reader.ReadUInt32();
                    break;
                case "FNAM":
                    // Category is rebuilt on each FNAM. Every entry is 4 bytes, so a 12-byte field
                    // yields 3 entries.
                    Category = new List<uint>();
                    long fnamEnd = field.Reader.BaseStream.Position + field.Length;
                    while (field.Reader.BaseStream.Position < fnamEnd)
                    {
                        Category.Add(field.Reader.ReadUInt32());
                    }
                    break;
                case "HNAM":
                    Buildgroupname = field.ReadDisplayString();
                    break;
                case "DNAM":
                    // DNAM is read as 8 bytes: a float, then the created-object count and the
                    // priority as two ushorts.
                    Data = new COBJDataStruct();
                    Data.Unknown = field.Reader.ReadSingle();
                    Data.Createdobjectcount = field.Reader.ReadUInt16();
                    Data.Priority = field.Reader.ReadUInt16();
                    break;
                case "CIFK":
                    Constructibleinstantiationfilterkeyword = field.Reader.ReadUInt32();
                    break;
                case "INTV":
                    // INTV carries only the two ushorts, so Unknown stays 0. Whichever of DNAM and
                    // INTV comes last decides Data.
                    Data = new COBJDataStruct();
                    Data.Createdobjectcount = field.Reader.ReadUInt16();
                    Data.Priority = field.Reader.ReadUInt16();
                    break;
                default:
                    // The unread payload is consumed by length so that the reader ends at the
                    // field's end.
                    ESMImporter.ReportMissingField(field.Signature, Signature);
                    field.Reader.ReadBytes(field.Length);
                    break;
            }
            // Check gets the field taken at the top of this pass, even when the CTDA case has
            // moved i on.
            field.Check();
        }
    }

    public class ComponentStruct
    {
        /// <summary>
        /// FormID is marked as the key but is never assigned by Load. The same holds for the other
        /// nested classes.
        /// </summary>
        [Key]
        public uint FormID { get; set; }
        public uint Component { get; set; }
        public uint Count { get; set; }
        public uint Curvetable { get; set; }
    }

    public class ScraprecievedStruct
    {
        [Key]
        public uint FormID { get; set; }
        public uint Itemtype { get; set; }
        public uint Count { get; set; }
        public uint Curvetable { get; set; }
    }

    public class RepairStruct
    {
        [Key]
        public uint FormID { get; set; }
        /// <summary>
        /// The setters are internal, so only code in this assembly, such as Load, can fill a
        /// RepairStruct.
        /// </summary>
        public uint Component { get; internal set; }
        public uint Count { get; internal set; }
        public uint Curvetable { get; internal set; }
    }

    public class COBJDataStruct
    {
        [Key]
        public uint FormID { get; set; }
        public float Unknown { get; set; }
        public ushort Createdobjectcount { get; set; }
        public ushort Priority { get; set; }
    }
}
