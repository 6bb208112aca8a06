/*
 * Decodes one CONT record into properties. Load walks the GetFields list by index so that
 * DEST.Load, which gets the list and i by ref, can take in the destruction fields that follow.
 * Model fields go to the prebuilt MODL group, destruction fields to DEST, and KSIZ and KWDA to the
 * KSIZ object, while the rest are read inline. CNTO and COED fields together build the Items list,
 * with each COED attached to the latest entry, and every field is passed to Check afterwards.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.Signatures;

public class CONT : TESForm
{
    /// <summary>
    /// ContFlags has no storage of its own and is recomputed from FormFlags on each read.
    /// </summary>
    public CONT_TERMFlags ContFlags => (CONT_TERMFlags)FormFlags;
    public VMAD Virtualmachineadapter { get; set; }
    public OPDSStruct Objectplacementdefaults { get; set; }
    public uint Previewtransform { get; set; }
    public uint Animationsound { get; set; }
    public uint Snaptemplate { get; set; }
    public ObjectboundsStruct Objectbounds { get; private set; }
    public ATXFLAG Atxflags { get; set; }
    public string Name { get; set; }
    public uint Count { get; set; }
    /// <summary>
    /// Items starts empty, so the CNTO and COED cases can append and index from the end right away.
    /// </summary>
    public List<ContItemsStruct> Items { get; set; } = new List<ContItemsStruct>();
    public DestructibleobjectfactionsStruct Destructibleobjectfactions { get; set; }
    public CONTDataStruct Data { get; set; }
    public List<uint> Forcedlocreftypes { get; set; }
    public uint Nativeterminal { get; set; }
    public List<ActorCurveStruct> Properties { get; set; }
    public uint Opensound { get; set; }
    public uint Closesound { get; set; }
    public uint Takeallsound { get; set; }
    public uint Filterlist { get; set; }
    /// <summary>
    /// The model, destruction and keyword holders are created up front because Load calls into them
    /// with no null checks. They exist even when the record has none of their fields.
    /// </summary>
    public MODL Modelgroup { get; set; } = new MODL();
    public DEST Destructible { get; set; } = new DEST();
    public KSIZ Keywordslist { get; set; } = new KSIZ();


    public CONT() { }

    public CONT(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

    public override void Load()
    {
        List<FieldData> fields = GetFields();
        for (int i = 0; i < fields.Count; i++)
        {
            FieldData field = fields[i];
            switch (field.Signature)
            {
                case "EDID":
                    EditorId = field.Reader.ReadNullTerminatedString();
                    break;
                case "VMAD":
                    Virtualmachineadapter = field.ReadVMAD();
                    break;
                case "CMIC":
                case "PHST":
                    // CMIC and PHST are read past with Skip and not stored.
                    field.Reader.Skip();
                    break;
                case "OBND":
                    Objectbounds = field.ReadObjectBounds();
                    break;
                case "OPDS":
                    Objectplacementdefaults = new OPDSStruct(field.Reader);
                    break;
                case "PTRN":
                    Previewtransform = field.Reader.ReadUInt32();
                    break;
                case "STCP":
                    Animationsound = field.Reader.ReadUInt32();
                    break;
                case "SNTP":
                    Snaptemplate = field.Reader.ReadUInt32();
                    break;
                case "XALG":
                    Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
                    break;
                case "FULL":
                    Name = field.ReadDisplayString();
                    break;
                case "COCT":
                    Count = field.Reader.ReadUInt32();
                    break;
                case "CNTO":
                    // Each CNTO adds one entry to Items; a COED after it belongs to that entry.
                    Items.Add(new ContItemsStruct { Item = new ContItemStruct() });
                    // A CNTO is 8 bytes, the item ID and then its count, both written into the
                    // entry just added.
                    Items[^1].Item.Item = field.Reader.ReadUInt32();
                    Items[^1].Item.Count = field.Reader.ReadUInt32();
                    break;
                case "COED":
                    // A COED before any CNTO gets an entry whose Item is null.
                    if (Items.Count == 0) Items.Add(new ContItemsStruct());
                    // Each COED replaces the last entry's Extradata, so two COEDs after one CNTO
                    // keep only the second.
                    Items[^1].Extradata = new ContExtradataStruct();
                    Items[^1].Extradata.Owner = field.Reader.ReadUInt32();
                    if (Signature == "NPC_")
                    {
                        Items[^1].Extradata.Globalvariable = field.Reader.ReadUInt32();
                    }
                    else if (Signature == "FACT")
                    {
                        Items[^1].Extradata.Requiredrank = field.Reader.ReadInt32();
                    }
                    else
                    {
                        uint ownerData = field.Reader.ReadUInt32();
                        Items[^1].Extradata.Globalvariable = ownerData;
                        Items[^1].Extradata.Requiredrank = unchecked((int)ownerData);
                    }
                    // Owner, condition and both curve tables are read for every COED. The value in
                    // between is always read; for other signatures it is kept in both forms.
                    Items[^1].Extradata.Itemcondition = field.Reader.ReadSingle();
                    Items[^1].Extradata.Curvetables = new CurvetablesStruct();
                    Items[^1].Extradata.Curvetables.Min = field.Reader.ReadUInt32();
                    Items[^1].Extradata.Curvetables.Max = field.Reader.ReadUInt32();
                    break;
                default:
                    // C# tries all case labels before default, so this branch runs only for
                    // signatures not listed anywhere in the switch, including the cases below it.
                    if (MODL.Tags.Contains(field.Signature))
                    {
                        Modelgroup.Load(field.Reader, field.Signature, this);
                    }
                    else if (DEST.Tags.Contains(field.Signature))
                    {
                        // DEST.Load gets the field list and i by ref, so it may use the following
                        // fields and move the loop on.
                        Destructible.Load(field.Reader, field.Signature, this, fields, ref i);
                    }
                    else
                    {
                        // Unknown fields are reported and their payload skipped by length.
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                    }
                    break;
                case "DOFA":
                    Destructibleobjectfactions = field.ReadDestructibleObjectFactions();
                    break;
                case "DATA":
                    Data = new CONTDataStruct();
                    // DATA is read as 5 bytes: a flags byte and then a float weight.
                    Data.Flags = field.Reader.ReadByte();
                    Data.Weight = field.Reader.ReadSingle();
                    break;
                // KSIZ and KWDA both feed the same Keywordslist, which is given the signature of
                // each field.
                case "KSIZ":
                    Keywordslist.Load(field.Reader, field.Signature, this);
                    break;
                case "KWDA":
                    Keywordslist.Load(field.Reader, field.Signature, this);
                    break;
                case "FTYP":
                    // FTYP is rebuilt on each occurrence and holds 4-byte entries read up to the
                    // field's end.
                    Forcedlocreftypes = new List<uint>();
                    long ftypEnd = field.Reader.BaseStream.Position + field.Length;
                    while (field.Reader.BaseStream.Position < ftypEnd)
                    {
                        Forcedlocreftypes.Add(field.Reader.ReadUInt32());
                    }
                    break;
                case "NTRM":
                    Nativeterminal = field.Reader.ReadUInt32();
                    break;
                case "PRPS":
                    Properties = new List<ActorCurveStruct>();
                    // Each property record is 12 bytes: an actor value ID, a float value and a
                    // curve table. A 36-byte PRPS therefore gives 3 entries.
                    long prpsEnd = field.Reader.BaseStream.Position + field.Length;
                    while (field.Reader.BaseStream.Position < prpsEnd)
                    {
                        ActorCurveStruct actorCurveStruct = new ActorCurveStruct();
                        actorCurveStruct.Actorvalue = field.Reader.ReadUInt32();
                        actorCurveStruct.Value = field.Reader.ReadSingle();
                        actorCurveStruct.Curvetable = field.Reader.ReadUInt32();
                        Properties.Add(actorCurveStruct);
                    }
                    break;
                case "SNAM":
                    Opensound = field.Reader.ReadUInt32();
                    break;
                case "QNAM":
                    Closesound = field.Reader.ReadUInt32();
                    break;
                case "TNAM":
                    Takeallsound = field.Reader.ReadUInt32();
                    break;
                case "ONAM":
                    Filterlist = field.Reader.ReadUInt32();
                    break;
            }
            field.Check();
        }
    }

    /// <summary>
    /// Holds the item and count from one CNTO field.
    /// </summary>
    public class ContItemStruct
    {
        [Key]
        public uint FormID { get; set; }
        public uint Item { get; set; }
        public uint Count { get; set; }
    }

    /// <summary>
    /// Holds one COED payload. Globalvariable and Requiredrank can both hold the same 4 bytes.
    /// </summary>
    public class ContExtradataStruct
    {
        [Key]
        public uint FormID { get; set; }
        public uint Owner { get; set; }
        public uint Globalvariable { get; set; }
        public int Requiredrank { get; set; }
        public float Itemcondition { get; set; }
        public CurvetablesStruct Curvetables { get; set; }
    }

    /// <summary>
    /// Pairs one CNTO item with its COED extra data. Either side may be null, for example Item when
    /// a COED comes before any CNTO.
    /// </summary>
    public class ContItemsStruct
    {
        [Key]
        public uint FormID { get; set; }
        public ContItemStruct Item { get; set; }
        public ContExtradataStruct Extradata { get; set; }
    }

    /// <summary>
    /// Holds the DATA field: a flags byte and a weight.
    /// </summary>
    public class CONTDataStruct
    {
        [Key]
        public uint FormID { get; set; }
        public byte Flags { get; set; }
        public float Weight { get; set; }
    }
}
