/*
 * Loads one form record by walking its subrecord fields in order and storing each recognised
 * payload in a typed property, using nested serializable classes for grouped data such as
 * conditions, workbench settings, markers and keypad values. Load drives everything: it switches
 * on each field's four-character signature, reads that field's payload through the field's own
 * reader, and calls field.Check after each field. Several cases depend on field order. NAM0
 * attaches to the marker created by the latest ENAM, and CTDA conditions are kept only once CITC
 * has created their list. Helper objects such as the model group, destructible data and object
 * template claim fields through their Collect tests. IsMarkerActive later reads the MNAM bitmask
 * against the marker parameter list parsed from SNAM or ZNAM.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// A property is set only when its field appears, so one whose field is absent keeps its default:
/// null or zero, except for the members given initialisers below.
/// </summary>
public class FURN : TESForm
{
    /// <summary>
    /// Condition data built from three signatures. CNDC sets the position, CITC sets the count and
    /// creates a fresh list, and each CTDA appends one parsed condition to that list.
    /// </summary>
    [Serializable]
    public class FurnConditioninfosStruct
    {
        [Key]
        public uint FormID { get; set; }
        public uint Conditionposition { get; set; }
        public uint Conditioncount { get; set; }
        public List<CTDA.ConditionsStruct> Conditions { get; set; }
    }
    /// <summary>
    /// Filled from a WBDT payload of two bytes: a bench type byte, then a byte where any nonzero
    /// value means true.
    /// </summary>
    [Serializable]
    public class WorkbenchdataStruct
    {
        [Key]
        public uint FormID { get; set; }
        public byte Benchtype { get; set; }
        public bool Usesskill { get; set; }
    }
    /// <summary>
    /// Created once per ENAM field. Markerindex comes from the ENAM payload, and each NAM0 field
    /// that follows adds one disabled entry point to it.
    /// </summary>
    [Serializable]
    public class MarkersStruct
    {
        [Key]
        public uint FormID { get; set; }
        public List<ushort> Disabledentrypoints { get; set; } = [];
        public int Markerindex { get; set; }
    }
    /// <summary>
    /// Built from one FNPR field, whose signed 16-bit type is widened into the int Type.
    /// </summary>
    [Serializable]
    public class MarkerentrypointsStruct
    {
        [Key]
        public uint FormID { get; set; }
        public int Type { get; set; }
        public ushort Entrypoints { get; set; }
    }
    /// <summary>
    /// Built from FNMU as four consecutive 32-bit values, read in the order intro, rhythm, lead,
    /// outro.
    /// </summary>
    [Serializable]
    public class MusicinstrumentStruct
    {
        [Key]
        public uint FormID { get; set; }
        public uint Intro { get; set; }
        public uint Rhythem { get; set; }
        public uint Lead { get; set; }
        public uint Outro { get; set; }
    }
    /// <summary>
    /// One 24-byte record from SNAM or ZNAM: three offset floats, a z rotation, a keyword value and
    /// entry types.
    /// </summary>
    [Serializable]
    public class FurnMarkerparametersStruct
    {
        [Key]
        public uint FormID { get; set; }
        public float[] Offset { get; set; }
        public float Rotationz { get; set; }
        public uint Keyword { get; set; }
        public uint Entrytypes { get; set; }
    }
    /// <summary>
    /// CNAM stores the code as a float and LNAM stores its length as a single byte. The two are
    /// filled independently into the same pre-created instance.
    /// </summary>
    [Serializable]
    public class KeypaddataStruct
    {
        [Key]
        public uint FormID { get; set; }
        public float Defaultcode { get; set; }
        public byte Defaultcodelength { get; set; }
    }

    /// <summary>
    /// The size of one SNAM/ZNAM record is six 4-byte values (3 offset floats, 1 rotation float, 2
    /// uints), so 6 × 4 = 24.
    /// </summary>
    private const int MarkerParameterSize = 24;

    public FURN() : base()
    {
    }

    public FURN(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    /// <summary>
    /// This is a typed view over the base FormFlags value and has no storage of its own.
    /// </summary>
    public ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags FurnFlags => (ALCH_BOOK_SCRL_AMMO_ARMO_INGR_KEYM_MISC_FURN_WEAPFlags)FormFlags;

    public VMAD Virtualmachineadapter { get; set; }

    public ObjectboundsStruct Objectbounds { get; set; }

    public MODL Modelgroup { get; set; } = new MODL();

    public uint Animationsound { get; set; }

    public OPDSStruct Objectplacementdefaults { get; set; }

    public uint Previewtransform { get; set; }

    public uint Defaultlayer { get; set; }

    public uint Snaptemplate { get; set; }

    public ATXFLAG Atxflags { get; set; }

    public string Name { get; set; }

    public DestructibleobjectfactionsStruct Destructibleobjectfactions { get; set; }

    public List<ActorCurveStruct> Properties { get; set; }

    public uint Nativeterminal { get; set; }

    public List<uint> Forcedlocreftypes { get; set; }

    public NAM1LODPStruct NAM1LODP { get; set; }

    public ColorStruct Markercolor { get; set; }

    public uint Watertype { get; set; }

    public uint Quest { get; set; }

    public string Activatetextoverride { get; set; }

    public ushort Flags { get; set; }

    public RadioreceiverStruct Radioreceiver { get; set; }

    public uint Count { get; set; }

    public COCTInventory Items { get; set; }

    public uint Lookatvalue { get; set; }

    public uint Lookatmin { get; set; }

    public uint Lookatmax { get; set; }

    /// <summary>
    /// Filled from MNAM. Bit n corresponds to entry n of Markerparameters, as read by
    /// IsMarkerActive.
    /// </summary>
    public ulong FurnUflags { get; set; }

    public FurnConditioninfosStruct Conditioninfos { get; set; } = new();

    public WorkbenchdataStruct Workbenchdata { get; set; }

    public uint Associatedform { get; set; }

    public MusicinstrumentStruct Musicinstrument { get; set; }

    public string Markermodel { get; set; }

    public List<uint> Attachparentslots { get; set; }

    /// <summary>
    /// ParentWorldSpace through NavVersion are written only by the NVNM case, hence the private
    /// setters.
    /// </summary>
    public uint ParentWorldSpace { get; private set; }

    /// <summary>
    /// When NVNM has no parent worldspace, CellY and CellX are both short.MinValue and ParentCell
    /// holds the owning cell instead.
    /// </summary>
    public short CellY { get; private set; }

    public short CellX { get; private set; }

    public uint ParentCell { get; private set; }

    /// <summary>
    /// Each triangle stores resolved vertex coordinates rather than indices into a vertex list.
    /// </summary>
    public List<TriangleStruct> Triangles { get; private set; }

    public uint NavVersion { get; private set; }

    public KSIZ Keywordslist { get; set; } = new KSIZ();

    public List<MarkersStruct> Markers { get; set; } = [];

    public List<MarkerentrypointsStruct> Markerentrypoints { get; set; } = [];

    public List<FurnMarkerparametersStruct> Markerparameters { get; set; } = [];

    /// <summary>
    /// This is the marker created by the most recent ENAM. NAM0 depends on it being set, so a NAM0
    /// arriving before any ENAM has no marker to attach to.
    /// </summary>
    private MarkersStruct activeMarkerStruct;

    public OBTE Objecttemplate { get; set; } = new OBTE();

    public KeypaddataStruct Keypaddata { get; set; } = new();

    public DEST Destructible { get; set; } = new DEST();

    /// <summary>
    /// The result is false for negative indexes, for indexes past the parsed marker parameters, and
    /// for 64 or above, because only 64 flag bits exist.
    /// </summary>
    public bool IsMarkerActive(int index)
    {
        if (index < 0 || index >= Markerparameters.Count || index >= 64)
            return false;
        // With fewer than 64 markers, only the low Count bits are kept. For Count = 3 and
        // FurnUflags = 0b1010, the mask is 0b1010 & 0b0111 = 0b010. The full-width branch avoids
        // shifting by 64, which C# reduces to a shift of 0.
        ulong mask = Markerparameters.Count >= 64 ? FurnUflags : FurnUflags & ((1UL << Markerparameters.Count) - 1);
        // An empty mask means every marker counts as active. Continuing the example, index 1 tests
        // bit 0b010 and returns true, while index 0 and index 2 return false.
        return mask == 0 || ((mask & (1UL << index)) != 0);
    }

    /// <summary>
    /// Field order matters because several cases build on state left by earlier fields. Switch
    /// cases are tested top to bottom, so the Collect guards run in their listed positions relative
    /// to the plain signature cases.
    /// </summary>
    public override void Load()
    {
        var fields = GetFields();
        // The index i is passed by ref to helpers that may consume several following fields and
        // advance it. The loop then resumes after whatever they took.
        for (int i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            switch (field.Signature)
            {
                case "EDID":
                    EditorId = field.Reader.ReadNullTerminatedString();
                    break;
                case "VMAD":
                    this.Virtualmachineadapter = field.ReadVMAD();
                    break;
                case "OBND":
                    this.Objectbounds = field.ReadObjectBounds();
                    break;
                // The model group gets first claim on any signature that reaches this point. A
                // field it collects never reaches the later string cases.
                case { } when Modelgroup.Collect(field):
                    Modelgroup.Load(field.Reader, field.Signature, this);
                    break;
                case "STCP":
                    Animationsound = field.Reader.ReadUInt32();
                    break;
                case "OPDS":
                    Objectplacementdefaults = new OPDSStruct(field.Reader);
                    break;
                case "PTRN":
                    Previewtransform = field.Reader.ReadUInt32();
                    break;
                case "DEFL":
                    Defaultlayer = field.Reader.ReadUInt32();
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
                // Destructible data can span multiple consecutive fields, so it receives the whole
                // list and the index to step past them.
                case { } when Destructible.Collect(fields, field, i):
                    Destructible.Load(field.Reader, field.Signature, this, fields, ref i);
                    break;
                case "DOFA":
                    Destructibleobjectfactions = field.ReadDestructibleObjectFactions();
                    break;
                case "KSIZ":
                    // KSIZ and KWDA both go to the same keyword list, which tells them apart by
                    // the signature passed in.
                    Keywordslist.Load(field.Reader, field.Signature, this);
                    break;
                case "KWDA":
                    Keywordslist.Load(field.Reader, field.Signature, this);
                    break;
                case "PRPS":
                    Properties = [];
                    // PRPS holds 12-byte entries (actor value, float value, curve table). Reading
                    // continues until the field's end offset, so a 36-byte field gives three
                    // properties.
                    long propEnd = field.Reader.BaseStream.Position + field.Length;
                    while (field.Reader.BaseStream.Position < propEnd)
                    {
                        var prop = new ActorCurveStruct();
                        prop.Actorvalue = field.Reader.ReadUInt32();
                        prop.Value = field.Reader.ReadSingle();
                        prop.Curvetable = field.Reader.ReadUInt32();
                        Properties.Add(prop);
                    }
                    break;
                case "NTRM":
                    Nativeterminal = field.Reader.ReadUInt32();
                    break;
                case "FTYP":
                    Forcedlocreftypes = [];
                    long typeEnd = field.Reader.BaseStream.Position + field.Length;
                    while (field.Reader.BaseStream.Position < typeEnd)
                        Forcedlocreftypes.Add(field.Reader.ReadUInt32());
                    break;
                case "NAM1":
                    // A zero-length NAM1 leaves Associatedform at its previous value instead of
                    // reading past the field.
                    if (field.Length > 0)
                        Associatedform = field.Reader.ReadUInt32();
                    break;
                case "PNAM":
                    Markercolor = field.ReadColor();
                    break;
                case "WNAM":
                    Watertype = field.Reader.ReadUInt32();
                    break;
                case "QSTI":
                    Quest = field.Reader.ReadUInt32();
                    break;
                case "ATTX":
                    Activatetextoverride = field.ReadDisplayString();
                    break;
                case "FNAM":
                    Flags = field.Reader.ReadUInt16();
                    break;
                case "CNDC":
                    this.Conditioninfos.Conditionposition = field.Reader.ReadUInt32();
                    break;
                case "CITC":
                    this.Conditioninfos.Conditioncount = field.Reader.ReadUInt32();
                    // CITC replaces the condition list, which discards any conditions already
                    // gathered from an earlier CITC.
                    this.Conditioninfos.Conditions = new List<CTDA.ConditionsStruct>();
                    break;
                case "CTDA":
                    // Parsing can consume additional fields through ref i. Because the list is
                    // null until CITC runs, a condition that arrives before any CITC is dropped by
                    // the null-conditional Add.
                    if (CTDA.TryParseOneCondition(fields, ref i, out CTDA.ConditionsStruct condition))
                        this.Conditioninfos.Conditions?.Add(condition);
                    break;
                case "RADR":
                    // RADR is read as 4 + 4 + 4 + 1 + 1 = 14 bytes, and each of the last two bytes
                    // is true when nonzero.
                    Radioreceiver = new RadioreceiverStruct();
                    Radioreceiver.Soundmodel = field.Reader.ReadUInt32();
                    Radioreceiver.Frequency = field.Reader.ReadSingle();
                    Radioreceiver.Volume = field.Reader.ReadSingle();
                    Radioreceiver.Startsactive = field.Reader.ReadByte() > 0;
                    Radioreceiver.Nosignalstatic = field.Reader.ReadByte() > 0;
                    break;
                case "COCT":
                    this.Count = field.Reader.ReadUInt32();
                    break;
                case "CNTO":
                    // Each CNTO replaces Items with a new inventory, so when several CNTO fields
                    // appear, only the one loaded last remains.
                    this.Items = new COCTInventory();
                    this.Items.Load(field.Reader, field.Signature, this);
                    break;
                case "LAVT":
                    this.Lookatvalue = field.Reader.ReadUInt32();
                    break;
                case "LAMN":
                    this.Lookatmin = field.Reader.ReadUInt32();
                    break;
                case "LAMX":
                    this.Lookatmax = field.Reader.ReadUInt32();
                    break;
                case "MNAM":
                    // The bitmask is rebuilt little-endian from at most 8 bytes. For payload bytes
                    // 0x05, 0x01 the result is 0x0105, which marks markers 0, 2 and 8.
                    FurnUflags = 0;
                    for (int j = 0; j < field.Length && j < 8; j++)
                    {
                        FurnUflags |= (ulong)field.Reader.ReadByte() << (8 * j);
                    }
                    break;
                case "WBDT":
                    Workbenchdata = new WorkbenchdataStruct();
                    Workbenchdata.Benchtype = field.Reader.ReadByte();
                    Workbenchdata.Usesskill = field.Reader.ReadByte() > 0;
                    break;
                case "ENAM":
                    // Each ENAM appends a new marker and makes it current, so NAM0 fields attach
                    // to the nearest ENAM before them.
                    this.activeMarkerStruct = new MarkersStruct();
                    this.activeMarkerStruct.Markerindex = field.Reader.ReadInt32();
                    Markers.Add(this.activeMarkerStruct);
                    break;
                case "NAM0":
                    // The first two bytes of NAM0 are discarded, and only the following 16-bit
                    // value is kept as a disabled entry point.
                    field.Reader.ReadBytes(2);
                    this.activeMarkerStruct.Disabledentrypoints.Add(field.Reader.ReadUInt16());
                    break;
                case "FNPR":
                    // Object initialiser members run in order, so Type is read before Entrypoints,
                    // matching the payload layout.
                    this.Markerentrypoints.Add(new MarkerentrypointsStruct()
                    {
                        Type = field.Reader.ReadInt16(),
                        Entrypoints = field.Reader.ReadUInt16()
                    });
                    break;
                case "FNMU":
                    this.Musicinstrument = new MusicinstrumentStruct();
                    this.Musicinstrument.Intro = field.Reader.ReadUInt32();
                    this.Musicinstrument.Rhythem = field.Reader.ReadUInt32();
                    this.Musicinstrument.Lead = field.Reader.ReadUInt32();
                    this.Musicinstrument.Outro = field.Reader.ReadUInt32();
                    break;
                case "XMRK":
                    Markermodel = field.Reader.ReadNullTerminatedString();
                    break;
                case "APPR":
                    Attachparentslots = [];
                    long apprEnd = field.Reader.BaseStream.Position + field.Length;
                    while (field.Reader.BaseStream.Position < apprEnd)
                        Attachparentslots.Add(field.Reader.ReadUInt32());
                    break;
                case "SNAM":
                case "ZNAM":
                    int byteCount = 0;
                    // Only whole 24-byte records are read. A 50-byte field yields two records (48
                    // bytes) and leaves 2 bytes unread. SNAM and ZNAM both append to the same
                    // list.
                    while (byteCount + MarkerParameterSize <= field.Length)
                    {
                        this.Markerparameters.Add(new FurnMarkerparametersStruct()
                        {
                            Offset = [
                                field.Reader.ReadSingle(),
                                field.Reader.ReadSingle(),
                                field.Reader.ReadSingle()
                                ],
                            Rotationz = field.Reader.ReadSingle(),
                            Keyword = field.Reader.ReadUInt32(),
                            Entrytypes = field.Reader.ReadUInt32()
                        });
                        byteCount += MarkerParameterSize;
                    }
                    break;
                case "CNAM":
                    this.Keypaddata.Defaultcode = field.Reader.ReadSingle();
                    break;
                case "LNAM":
                    this.Keypaddata.Defaultcodelength = field.Reader.ReadByte();
                    break;
                case "NVNM":
                    // An empty NVNM jumps straight to the next field, which bypasses the
                    // field.Check call at the bottom of the loop.
                    if (field.Length == 0)
                        continue;
                    this.NavVersion = field.Reader.ReadUInt32();
                    // A 32-bit value between the version and the worldspace is read and discarded.
                    field.Reader.ReadUInt32();
                    ParentWorldSpace = field.Reader.ReadUInt32();
                    // A nonzero worldspace is followed by 16-bit grid coordinates, Y then X.
                    // Otherwise a 32-bit parent cell follows in the same position.
                    if (ParentWorldSpace > 0)
                    {
                        CellY = field.Reader.ReadInt16();
                        CellX = field.Reader.ReadInt16();
                    }
                    else
                    {
                        CellY = short.MinValue;
                        CellX = short.MinValue;
                        ParentCell = field.Reader.ReadUInt32();
                    }
                    // Each vertex is three floats. The vertex list exists only so that triangle
                    // indices can be turned into coordinates.
                    uint vertSize = field.Reader.ReadUInt32();
                    var verts = new List<float[]>((int)vertSize);
                    for (int j = 0; j < vertSize; j++)
                        verts.Add([field.Reader.ReadSingle(), field.Reader.ReadSingle(), field.Reader.ReadSingle()]);
                    uint triSize = field.Reader.ReadUInt32();
                    var tris = new List<TriangleStruct>((int)triSize);
                    // Each triangle takes 21 bytes: three vertex indices (6 bytes), three
                    // discarded shorts (6), a discarded float (4), a discarded byte (1), then
                    // triangle flags (2) and cover flags (2).
                    for (uint j = 0; j < triSize; j++)
                    {
                        short v0 = field.Reader.ReadInt16();
                        short v1 = field.Reader.ReadInt16();
                        short v2 = field.Reader.ReadInt16();
                        field.Reader.ReadInt16(); field.Reader.ReadInt16(); field.Reader.ReadInt16();
                        field.Reader.ReadSingle();
                        field.Reader.ReadByte();
                        var flags = (TriFlags)field.Reader.ReadUInt16();
                        var coverFlags = (CoverFlags)field.Reader.ReadUInt16();
                        // Vertex indices are signed shorts used directly as list positions, so
                        // they must fall within the vertex list read above.
                        var tri = new TriangleStruct()
                        {
                            Vec0X = verts[v0][0],
                            Vec0Y = verts[v0][1],
                            Vec0Z = verts[v0][2],
                            Vec1X = verts[v1][0],
                            Vec1Y = verts[v1][1],
                            Vec1Z = verts[v1][2],
                            Vec2X = verts[v2][0],
                            Vec2Y = verts[v2][1],
                            Vec2Z = verts[v2][2],
                            Flags = flags,
                            CoverFlags = coverFlags
                        };
                        tris.Add(tri);
                    }
                    // Triangles is replaced as a whole, so a later NVNM overwrites the earlier
                    // geometry.
                    Triangles = tris;
                    field.Reader.ReadBytes((int)(field.Length - field.Reader.BaseStream.Position));
                    break;
                case "LODP":
                case "PAHD":
                    // LODP and PAHD payloads are skipped without being stored.
                    field.Reader.Skip();
                    break;
                // The object template is tested last, after every named signature, so it only sees
                // fields that no earlier case took.
                case { } when Objecttemplate.Collect(field):
                    Objecttemplate.Load(field.Reader, field.Signature, this);
                    break;
                default:
                    // Unrecognised signatures are reported against this record's signature, and
                    // their payload bytes are consumed so that reading can move on to the next
                    // field.
                    ESMImporter.ReportMissingField(field.Signature, Signature);
                    field.Reader.ReadBytes(field.Length);
                    break;
            }
            // Check runs after every case that completes normally, including the helper loads. The
            // empty-NVNM continue is the one path that skips it.
            field.Check();
        }
    }
}
