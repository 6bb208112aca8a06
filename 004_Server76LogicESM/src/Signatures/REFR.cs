/*
 * Parses one placed-reference record. Load walks every subrecord returned by GetFields, switches
 * on its four-character signature, fills the matching property, then calls field.Check. Most
 * subrecords map to one scalar or struct property. XRMR, XWCN, XPRD, XMRK, XWPG and XWPK instead
 * start a group: each creates a new entry, appends it to its list and keeps it in an active*
 * field, so that later subrecords such as LNAM, XLRM, INAM, PDTO, FNAM, FULL, TNAM, XWPN, GNAM and
 * HNAM write into that same entry. DATA also derives a cell grid coordinate and a cell-local
 * position through CellSpaceHelper.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Common.Storage;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;
using System.Numerics;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Extends TESForm, whose Offset, FormVersion, FormFlags, Signature, EditorId and GetFields are
/// used here; every property filled from subrecords keeps its default until Load runs.
/// </summary>
public class REFR : TESForm
{
    /// <summary>
    /// Group cursors, each pointing at the entry most recently appended by its starting subrecord;
    /// later subrecords write through it. Load never clears them, so an entry stays current until
    /// the next starting subrecord of the same kind, and they are not reset between calls.
    /// </summary>
    private PatrolStruct activePatrol;
    private MapmarkerStruct activeMapMarker;
    private PowergridStruct activePowergrid;
    private WorkshoppackinStruct activeWorkshop;
    private RefrWaterdataStruct activeWater;
    private BounddataStruct activeBound;

    // Lazy-initialized fields
    private KSIZ _keywordslist;
    private List<BounddataStruct> _bounddata;
    private List<RefrWaterdataStruct> _waterdata;
    private List<ActivateparentrefsStruct> _activateparentrefs;
    private List<uint> _locationreftype;
    private Dictionary<uint, byte> _enableparentReferences;
    private Dictionary<uint, uint> _linkedreferences;
    private List<PatrolStruct> _patrol;
    private List<MapmarkerStruct> _mapmarker;
    private List<uint> _splineconnections;
    private List<PowergridStruct> _powergrid;
    private List<WorkshoppackinStruct> _workshoppackin;
    /// <summary>
    /// MemberwiseClone copies field values only, so the clone and the original share the same
    /// lists, dictionaries and nested class instances; changing one's Patrol entries changes the
    /// other's.
    /// </summary>
    public REFR ShallowClone() { return (REFR)MemberwiseClone(); }
    /// <summary>
    /// Reinterprets the base FormFlags bits as the REFRFlags enum without any conversion.
    /// </summary>
    public REFRFlags REFRFlags => (REFRFlags)this.FormFlags;
    public VMAD Virtualmachineadapter { get; set; }
    public ATXFLAG Atxflags { get; set; }

    [Index]
    public uint Reference { get; set; }

    [Index]
    public string ReferenceSignature { get; set; }
    /// <summary>
    /// Like the other collection properties below, the getter creates an empty instance on first
    /// read, so Load can add without a null check; assigning null only makes the next read create a
    /// fresh empty one.
    /// </summary>
    public KSIZ Keywordslist { get => _keywordslist ?? (_keywordslist = new KSIZ()); set => _keywordslist = value; }
    public BoundhalfextentsStruct Boundhalfextents { get; set; }
    public PortalreferencesStruct Portalreferences { get; set; }
    public List<BounddataStruct> Bounddata { get => _bounddata ?? (_bounddata = new List<BounddataStruct>()); set => _bounddata = value; }
    public float Radius { get; set; }
    public float Scale { get; set; }
    public uint Emittance { get; set; }
    public uint Litwater { get; set; }
    public AlphaStruct Alpha { get; set; }
    public TeleportdestinationStruct Teleportdestination { get; set; }
    public uint Teleportlocname { get; set; }
    public uint Multiboundreference { get; set; }
    public List<RefrWaterdataStruct> Waterdata { get => _waterdata ?? (_waterdata = new List<RefrWaterdataStruct>()); set => _waterdata = value; }
    public uint Ammocount { get; set; }
    public uint Layer { get; set; }
    public uint Materialswap { get; set; }
    public uint Referencegroupone { get; set; }
    public RefrRadioStruct Radio { get; set; }
    public byte Modelflags { get; set; }
    public BendablesplinedataStruct Bendablesplinedata { get; set; }
    public ProjecteddecaldataStruct Projecteddecaldata { get; set; }
    public uint Spawncontainer { get; set; }
    public byte Activateparentsflags { get; set; }
    public List<ActivateparentrefsStruct> Activateparentrefs { get => _activateparentrefs ?? (_activateparentrefs = new List<ActivateparentrefsStruct>()); set => _activateparentrefs = value; }
    public uint Leveleditembaseobj { get; set; }
    public int Leveledcreaturemodifier { get; set; }
    public uint Persistentlocation { get; set; }
    public uint Collisionlayer { get; set; }
    public LockdataStruct Lockdata { get; set; }
    public uint Encounterzone { get; set; }
    public NavigationdoorlinkStruct Navigationdoorlink { get; set; }

    [Index]
    public uint LocationReference { get; set; }
    public List<uint> Locationreftype { get => _locationreftype ?? (_locationreftype = new List<uint>()); set => _locationreftype = value; }
    public OwnerStruct Owner { get; set; }
    public int Ownerfactionrank { get; set; }
    public int Itemcount { get; set; }
    public uint Percenthealth { get; set; }
    public Dictionary<uint, byte> EnableparentReferences { get => _enableparentReferences ?? (_enableparentReferences = new Dictionary<uint, byte>()); set => _enableparentReferences = value; }
    public Dictionary<uint, uint> Linkedreferences { get => _linkedreferences ?? (_linkedreferences = new Dictionary<uint, uint>()); set => _linkedreferences = value; }
    public List<PatrolStruct> Patrol { get => _patrol ?? (_patrol = new List<PatrolStruct>()); set => _patrol = value; }
    public uint Actionflags { get; set; }
    public float Headtrackingweight { get; set; }
    public float Favorcost { get; set; }
    public List<MapmarkerStruct> Mapmarker { get => _mapmarker ?? (_mapmarker = new List<MapmarkerStruct>()); set => _mapmarker = value; }
    public uint Attachref { get; set; }
    public List<uint> Splineconnections { get => _splineconnections ?? (_splineconnections = new List<uint>()); set => _splineconnections = value; }
    public List<PowergridStruct> Powergrid { get => _powergrid ?? (_powergrid = new List<PowergridStruct>()); set => _powergrid = value; }
    public uint Currentzonereference { get; set; }
    public uint Currentzonecell { get; set; }
    public float Distantloddata { get; set; }
    public List<WorkshoppackinStruct> Workshoppackin { get => _workshoppackin ?? (_workshoppackin = new List<WorkshoppackinStruct>()); set => _workshoppackin = value; }
    /// <summary>
    /// Unlike the lazy collections, this stays null until an XPPS subrecord is read, and each XPPS
    /// replaces the whole list.
    /// </summary>
    public List<PropertysheetStruct2> Propertysheet { get; set; }
    public WorkshopresourcecapsStruct Workshopresourcecaps { get; set; }
    public uint Referencegroup { get; set; }
    public uint Subregion { get; set; }

    [Index]
    public int CellX { get; set; }

    [Index]
    public int CellY { get; set; }
    /// <summary>
    /// Set only from DATA, and only when the position is not exactly the origin; otherwise they
    /// stay 0 along with CellX and CellY.
    /// </summary>
    public float CellPosX { get; set; }
    public float CellPosY { get; set; }
    public float CellPosZ { get; set; }
    /// <summary>
    /// Three floats from DATA, kept as stored; Rotation holds the same DATA angles already
    /// converted to degrees.
    /// </summary>
    public float[] Position { get; set; }
    public float[] Rotation { get; set; }
    /// <summary>
    /// Filled from XPRM with each stored value doubled.
    /// </summary>
    public float[] Bounds { get; set; }

    [Index]
    public uint ResourceId { get; set; }

    /// <summary>
    /// Creates an empty reference; every property keeps its default until assigned.
    /// </summary>
    public REFR() : base() { }

    /// <summary>
    /// Hands the signature, reader and offset to TESForm; reading subrecords happens later in Load.
    /// </summary>
    public REFR(string signature, System.IO.BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

    /// <summary>
    /// Branches compare field.Reader.BaseStream.Position with field.Length, treating positions as
    /// counted from the start of the current field's own data, which lets variable-length
    /// subrecords stop when their data runs out.
    /// </summary>
    public override void Load()
    {
        // The cast keeps the offset as a 32-bit value; in C#'s default unchecked context an offset
        // above uint.MaxValue keeps only its low 32 bits.
        ResourceId = (uint)Offset;

        foreach(FieldData field in GetFields())
        {
            switch (field.Signature)
            {
                case "EDID": // Editor ID
                    this.EditorId = field.Reader.ReadNullTerminatedString();
                    break;
                case "VMAD": // Virtual machine data
                    this.Virtualmachineadapter = field.ReadVMAD();
                    break;
                case "XATP": // Activation Point Constraints
                    field.Reader.Skip();
                    break;
                case "XALG": // AnimGraphVariation
                    this.Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length);
                    break;
                case "NAME": // Base
                    this.Reference = field.Reader.ReadUInt32();
                    break;
                case "KSIZ": // Actor Base Keyword Count
                    // KSIZ and KWDA both go to the same KSIZ object, with the signature passed so
                    // it can tell the count from the keyword data; the first read of Keywordslist
                    // creates it.
                    Keywordslist.Load(field.Reader, field.Signature, this);
                    break;
                case "KWDA": // Actor Base Keyword
                    Keywordslist.Load(field.Reader, field.Signature, this);
                    break;
                case "XMBO": // Bound Half Extents
                    // Twelve bytes: three floats in X, Y, Z order.
                    Boundhalfextents = new BoundhalfextentsStruct();
                    Boundhalfextents.X = field.Reader.ReadSingle();
                    Boundhalfextents.Y = field.Reader.ReadSingle();
                    Boundhalfextents.Z = field.Reader.ReadSingle();
                    break;
                case "XPRM": // Bounds of Primitive
                    // Stored values are doubled on read, so a stored 1.5 becomes 3.0 in Bounds.
                    Bounds = new[] { field.Reader.ReadSingle() * 2, field.Reader.ReadSingle() * 2, field.Reader.ReadSingle() * 2, };
                    break;
                case "XPOD": // Portal
                    // Eight bytes: origin id then destination id.
                    Portalreferences = new PortalreferencesStruct();
                    Portalreferences.Origin = field.Reader.ReadUInt32();
                    Portalreferences.Destination = field.Reader.ReadUInt32();
                    break;
                case "XRMR": // Linked rooms
                    // Starts a bound entry. It is added to Bounddata before being filled, and
                    // because BounddataStruct is a class, the header and the later LNAM, XLRM and
                    // INAM values appear in the list entry. Layout: count byte, flags byte, two
                    // discarded padding bytes.
                    activeBound = new BounddataStruct();
                    Bounddata.Add(activeBound);
                    activeBound.Header = new RefrHeaderStruct();
                    activeBound.Header.Linkedroomscount = field.Reader.ReadByte();
                    activeBound.Header.Flags = field.Reader.ReadByte();
                    field.Reader.ReadBytes(2);
                    break;
                case "LNAM":
                    // Writes into the bound entry started by the most recent XRMR, so an XRMR has
                    // to come earlier in the record.
                    activeBound.Lightingtemplate = field.Reader.ReadUInt32();
                    break;
                case "XLRM":
                    // Each XLRM overwrites the single Linkedrooms value of the current bound
                    // entry.
                    activeBound.Linkedrooms = field.Reader.ReadUInt32();
                    break;
                case "XRDS": // Radius
                    this.Radius = field.Reader.ReadSingle();
                    break;
                case "XSCL": // Scale
                    this.Scale = field.Reader.ReadSingle();
                    break;
                case "XEMI": // Emittance
                    this.Emittance = field.Reader.ReadUInt32();
                    break;
                case "XLTW": // Lit Water
                    this.Litwater = field.Reader.ReadUInt32();
                    break;
                case "XALP": // Alpha
                    // Two bytes: cutoff first, then base.
                    this.Alpha = new AlphaStruct();
                    this.Alpha.Cutoff = field.Reader.ReadByte();
                    this.Alpha.Base = field.Reader.ReadByte();
                    break;
                case "XTEL": // Teleport Destination
                    // Thirty-six bytes: door id (4), position (12), rotation (12), flags (4),
                    // transition interior (4). The rotation floats are stored as read, with no
                    // degree conversion as in DATA.
                    this.Teleportdestination = new TeleportdestinationStruct();
                    this.Teleportdestination.Door = field.Reader.ReadUInt32();
                    this.Teleportdestination.Positionrotation = new PositionPositionStruct();
                    this.Teleportdestination.Positionrotation.Position = new[] { field.Reader.ReadSingle(), field.Reader.ReadSingle(), field.Reader.ReadSingle() };
                    this.Teleportdestination.Positionrotation.Rotation = new[] { field.Reader.ReadSingle(), field.Reader.ReadSingle(), field.Reader.ReadSingle() };
                    this.Teleportdestination.Flags = field.Reader.ReadUInt32();
                    this.Teleportdestination.Transitioninterior = field.Reader.ReadUInt32();
                    break;
                case "XTNM": // Locked Escape Message
                    this.Teleportlocname = field.Reader.ReadUInt32();
                    break;
                case "XMBR": // MultiBound
                    this.Multiboundreference = field.Reader.ReadUInt32();
                    break;
                case "XWCN":
                    // Starts a water entry holding the count read here; XWCU later attaches to
                    // this entry.
                    activeWater = new RefrWaterdataStruct();
                    Waterdata.Add(activeWater);
                    activeWater.Datacount = field.Reader.ReadUInt32();
                    break;
                case "XWCU":
                    // Gives the current water entry a new empty velocity list, replacing any
                    // earlier one; relies on an XWCN having come first.
                    activeWater.Watervelocities = new List<RefrWatervelocityStruct>();
                    break;
                case "XAMC": // Count
                    this.Ammocount = field.Reader.ReadUInt32();
                    break;
                case "XLYR": // Layer
                    this.Layer = field.Reader.ReadUInt32();
                    break;
                case "XMSP":
                    this.Materialswap = field.Reader.ReadUInt32();
                    break;
                case "XRFG":
                    this.Referencegroupone = field.Reader.ReadUInt32();
                    break;
                case "XRDO":
                    // Sixteen bytes: three floats, then a 32-bit flags value.
                    this.Radio = new RefrRadioStruct();
                    this.Radio.Frequency = field.Reader.ReadSingle();
                    this.Radio.Minweakdistance = field.Reader.ReadSingle();
                    this.Radio.Maxweakdistance = field.Reader.ReadSingle();
                    this.Radio.Flags = field.Reader.ReadUInt32();
                    break;
                case "XFLG":
                    this.Modelflags = field.Reader.ReadByte();
                    break;
                case "XBSD":
                    // Variable length, decided by how much data remains. A 20-byte field stops
                    // after the half extents; a 24-byte field also yields the detached-end byte
                    // plus three padding bytes; a 32-byte field at FormVersion 131 or lower goes
                    // on to read two more floats.
                    this.Bendablesplinedata = new BendablesplinedataStruct();
                    this.Bendablesplinedata.Slack = field.Reader.ReadSingle();
                    this.Bendablesplinedata.Thickness = field.Reader.ReadSingle();
                    this.Bendablesplinedata.Halfextents = new BoundhalfextentsStruct();
                    this.Bendablesplinedata.Halfextents.X = field.Reader.ReadSingle();
                    this.Bendablesplinedata.Halfextents.Y = field.Reader.ReadSingle();
                    this.Bendablesplinedata.Halfextents.Z = field.Reader.ReadSingle();
                    // Twenty bytes consumed so far (two floats plus three half extents); a field
                    // of exactly that size has no flag byte.
                    if (field.Reader.BaseStream.Position == field.Length)
                        break;
                    // Any nonzero byte counts as true.
                    this.Bendablesplinedata.Windetatchedend = field.Reader.ReadByte() > 0;
                    field.Reader.ReadBytes(3);
                    // For FormVersion above 131 the branch ends here even if data remains.
                    if (field.Reader.BaseStream.Position == field.Length || FormVersion > 131)
                        break;
                    // Both floats are read only to advance the stream; their values are dropped.
                    field.Reader.ReadSingle();
                    field.Reader.ReadSingle();
                    break;
                case "XPDD":
                    // Eight bytes: width scale then height scale.
                    this.Projecteddecaldata = new ProjecteddecaldataStruct();
                    this.Projecteddecaldata.Widthscale = field.Reader.ReadSingle();
                    this.Projecteddecaldata.Heightscale = field.Reader.ReadSingle();
                    break;
                case "XSPC": // Spawn Container
                    this.Spawncontainer = field.Reader.ReadUInt32();
                    break;
                case "XAPD":
                    this.Activateparentsflags = field.Reader.ReadByte();
                    break;
                case "XAPR":
                    // Each entry is 8 bytes (id plus delay). A 24-byte field yields 3 entries; a
                    // 20-byte field yields 2 and leaves the last 4 bytes unread, since 16 + 8
                    // exceeds 20.
                    while (field.Reader.BaseStream.Position + 8 <= field.Length)
                    {
                        this.Activateparentrefs.Add(new ActivateparentrefsStruct
                        {
                            Reference = field.Reader.ReadUInt32(),
                            Delay = field.Reader.ReadSingle()
                        });
                    }
                    break;
                case "XLIB": // Leveled Item Base Object
                    this.Leveleditembaseobj = field.Reader.ReadUInt32();
                    break;
                case "XLCM":
                    this.Leveledcreaturemodifier = field.Reader.ReadInt32();
                    break;
                case "XLCN":
                    this.Persistentlocation = field.Reader.ReadUInt32();
                    break;
                case "XTRI":
                    this.Collisionlayer = field.Reader.ReadUInt32();
                    break;
                case "XLOC": // Lock Information
                    // Layout: level byte, 3 padding, key (4), flags byte, one more byte, 2
                    // padding, 12 bytes in all.
                    this.Lockdata = new LockdataStruct();
                    // The byte is cast straight to LockLevel, so a value that names no enum member
                    // is kept as its raw number.
                    this.Lockdata.Level = (LockLevel)field.Reader.ReadByte();
                    field.Reader.ReadBytes(3);
                    this.Lockdata.Key = field.Reader.ReadUInt32();
                    this.Lockdata.Flags = field.Reader.ReadByte();
                    this.Lockdata.Exedoesan1onthisbyte = field.Reader.ReadByte();
                    field.Reader.ReadBytes(2);
                    break;
                case "XEZN":
                    this.Encounterzone = field.Reader.ReadUInt32();
                    break;
                case "XNDP":
                    // Eight bytes: navmesh id, a signed 16-bit triangle index, then two discarded
                    // padding bytes.
                    this.Navigationdoorlink = new NavigationdoorlinkStruct();
                    this.Navigationdoorlink.Navigationmesh = field.Reader.ReadUInt32();
                    this.Navigationdoorlink.Teleportmarkertriangle = field.Reader.ReadInt16();
                    field.Reader.ReadBytes(2);
                    break;
                case "XLRL":
                    this.LocationReference = field.Reader.ReadUInt32();
                    break;
                case "XLRT":
                    // Appends, so each XLRT subrecord adds one more type id.
                    Locationreftype.Add(field.Reader.ReadUInt32());
                    break;
                case "XOWN": // Ownership
                    // Layout depends on FormVersion. Below 84 only the 4-byte owner id is read.
                    // From 84 on, 12 bytes are read: owner id, 4 union bytes that are discarded, a
                    // flags byte, and 3 padding bytes.
                    this.Owner = new OwnerStruct();
                    this.Owner.Owner = field.Reader.ReadUInt32();
                    if (this.FormVersion >= 84)
                        field.Reader.ReadBytes(4);//union
                    if (this.FormVersion >= 84)
                        this.Owner.Flags = field.Reader.ReadByte();
                    if (this.FormVersion < 84)
                        break;
                    field.Reader.ReadBytes(3);
                    break;
                case "XRNK": // Faction rank
                    this.Ownerfactionrank = field.Reader.ReadInt32();
                    break;
                case "XCNT":
                    this.Itemcount = field.Reader.ReadInt32();
                    break;
                case "XHLT": // Health
                    this.Percenthealth = field.Reader.ReadUInt32();
                    break;
                case "XESP": // Enable Parent
                    // C# evaluates arguments left to right, so the 4-byte parent id becomes the
                    // key and the following byte the value, then 3 padding bytes are dropped.
                    // Dictionary.Add throws ArgumentException if the same parent id appears twice.
                    this.EnableparentReferences.Add(field.Reader.ReadUInt32(), field.Reader.ReadByte());
                    field.Reader.ReadBytes(3);
                    break;
                case "XLKR": // Linked Reference
                    // The first 32-bit value is the key and the second the linked reference; a
                    // repeated key makes Dictionary.Add throw ArgumentException.
                    this.Linkedreferences.Add(field.Reader.ReadUInt32(), field.Reader.ReadUInt32());
                    break;
                case "XPRD": // Idle Time
                    // Starts a patrol entry; XPPA, INAM and PDTO that follow write into it.
                    activePatrol = new PatrolStruct();
                    Patrol.Add(activePatrol);
                    activePatrol.Idletime = field.Reader.ReadSingle();
                    break;
                case "XPPA": // Patrol Script Marker
                    // Its presence alone sets the flag; the field's data is not read here.
                    activePatrol.Patrolscriptmarker = true;
                    break;
                case "INAM":
                    // The check order decides the target: once any XPRD has been seen, every later
                    // INAM goes to that patrol entry, even if an XRMR or XWPK came after it. The
                    // bound entry is used only when no patrol exists, and the workshop entry only
                    // when neither does.
                    if (activePatrol != null)
                        activePatrol.Idle = field.Reader.ReadUInt32();
                    else if (activeBound != null)
                        activeBound.Imagespace = field.Reader.ReadUInt32();
                    else if (activeWorkshop != null)
                        activeWorkshop.Unknownbool = field.Reader.ReadUInt16() > 0;
                    break;
                case "PDTO":
                    // Reads a 32-bit type first; type 0 adds a topic id, type 1 a 4-byte string,
                    // and any other type reads nothing more.
                    activePatrol.Topicdata = new TopicdataStruct();
                    activePatrol.Topicdata.Type = field.Reader.ReadInt32();
                    if (activePatrol.Topicdata.Type == 0)
                        activePatrol.Topicdata.Topic = field.Reader.ReadUInt32();
                    else if (activePatrol.Topicdata.Type == 1)
                        activePatrol.Topicdata.Subtype = field.Reader.ReadNullTerminatedString(4);
                    break;
                case "XACT":
                    this.Actionflags = field.Reader.ReadUInt32();
                    break;
                case "XHTW":
                    this.Headtrackingweight = field.Reader.ReadSingle();
                    break;
                case "XFVC":
                    this.Favorcost = field.Reader.ReadSingle();
                    break;
                case "XMRK":
                    // XMRK carries no payload read here; it starts a marker entry and flags it,
                    // and the following FNAM, FULL and TNAM fill it.
                    activeMapMarker = new MapmarkerStruct();
                    this.Mapmarker.Add(activeMapMarker);
                    activeMapMarker.Mapmarkerdata = true;
                    break;
                case "FNAM":
                    // Goes to the current map marker, so FNAM and FULL in a reference are handled
                    // only as map marker fields and need an earlier XMRK.
                    activeMapMarker.Mapflags = field.Reader.ReadULong(field.Length);
                    break;
                case "FULL":
                    activeMapMarker.Name = field.ReadDisplayString();
                    break;
                case "TNAM":
                    // A signed 16-bit read, sign-extended into the int Type property.
                    activeMapMarker.Type = field.Reader.ReadInt16();
                    break;
                case "XATR":
                    this.Attachref = field.Reader.ReadUInt32();
                    break;
                case "XPLK":
                    // Appends one connected reference per XPLK subrecord.
                    this.Splineconnections.Add(field.Reader.ReadUInt32());
                    break;
                case "XWPG":
                    // Count is stored as read. PowergridStruct creates its Connections list
                    // itself, so XWPN can add to it straight away.
                    this.activePowergrid = new PowergridStruct();
                    this.Powergrid.Add(activePowergrid);
                    this.activePowergrid.Count = field.Reader.ReadUInt32();
                    break;
                case "XWPN":
                    // Each XWPN is 12 bytes (two node ids and a line id) and adds one connection
                    // to the grid started by the latest XWPG.
                    this.activePowergrid.Connections.Add(
                            new ConnectionsStruct
                            {
                                Nodeone = field.Reader.ReadUInt32(),
                                Nodetwo = field.Reader.ReadUInt32(),
                                Line = field.Reader.ReadUInt32()
                            }
                        );
                    break;
                case "XCZR": // Current Zone Reference
                    this.Currentzonereference = field.Reader.ReadUInt32();
                    break;
                case "XCZC": // Current Zone Cell
                    this.Currentzonecell = field.Reader.ReadUInt32();
                    break;
                case "XLOD": // Texture references origin for distant LOD
                    this.Distantloddata = field.Reader.ReadSingle();
                    break;
                case "XWPK":
                    // Starts a workshop pack-in entry without reading data; GNAM, HNAM and
                    // sometimes INAM fill it.
                    this.activeWorkshop = new WorkshoppackinStruct();
                    this.Workshoppackin.Add(activeWorkshop);
                    break;
                case "GNAM":
                    this.activeWorkshop.Packin = field.Reader.ReadUInt32();
                    break;
                case "HNAM":
                    this.activeWorkshop.Reference = field.Reader.ReadUInt32();
                    break;
                case "XPPS":
                    // Entries are 8 bytes below FormVersion 152 (actor value plus value) and 12
                    // bytes from 152 on, with a curve table id. A 36-byte field at version 152
                    // yields 3 entries, and at version 100 a 24-byte field yields 3.
                    this.Propertysheet = new List<PropertysheetStruct2>();
                    while (field.Reader.BaseStream.Position < field.Length)
                    {
                        PropertysheetStruct2 propertysheetStruct = new PropertysheetStruct2();
                        propertysheetStruct.Actorvalue = field.Reader.ReadUInt32();
                        propertysheetStruct.Value = field.Reader.ReadSingle();
                        if (this.FormVersion >= 152)
                            propertysheetStruct.Curvetable = field.Reader.ReadUInt32();
                        this.Propertysheet.Add(propertysheetStruct);
                    }
                    break;
                case "XWRC":
                    // Eight bytes: resource id then a float capacity.
                    this.Workshopresourcecaps = new WorkshopresourcecapsStruct()
                    {
                        Resource = field.Reader.ReadUInt32(),
                        Capacity = field.Reader.ReadSingle()
                    };
                    break;
                case "XPCK":
                    this.Referencegroup = field.Reader.ReadUInt32();
                    break;
                case "DATA":  // Position/Rotation
                    // Twenty-four bytes: three position floats, then three rotation floats. The
                    // factor 57.29578 equals 180/π, so a stored 3.14159 becomes about 180.0.
                    Position = new[] { field.Reader.ReadSingle(), field.Reader.ReadSingle(), field.Reader.ReadSingle() };
                    //idle is use Euler rotation. rad -> deg.
                    Rotation = new[] { field.Reader.ReadSingle() * 57.29578f, field.Reader.ReadSingle() * 57.29578f, field.Reader.ReadSingle() * 57.29578f, };

                    var pos = Position.ToVector3();
                    // A position of exactly (0,0,0) skips the cell conversion, leaving CellX,
                    // CellY and the CellPos values unchanged.
                    if (pos != Vector3.Zero)
                    {
                        // The helper returns a grid cell and a position inside that cell; both are
                        // copied into the flat index and position properties.
                        var (cellGrid, localPos) = CellSpaceHelper.ToCellSpace(pos);
                        CellX = cellGrid.X;
                        CellY = cellGrid.Y;
                        CellPosX = localPos.X;
                        CellPosY = localPos.Y;
                        CellPosZ = localPos.Z;
                    }
                    break;

                case "SRGN":
                    this.Subregion = field.Reader.ReadUInt32();
                    break;
                       
                case "XPTL":
                    // Recognised subrecords whose data is discarded through Skip instead of being
                    // stored.
                    field.Reader.Skip();
                    break;
                case "XOCP":
                    field.Reader.Skip();
                    break;
                case "XLIG":
                    field.Reader.Skip();
                    break;
                case "XASP": //location related
                    field.Reader.Skip();
                    break;
                case "XROM":
                case "ONAM":
                case "XCRI":
                case "XSPD":
                case "XCVR":
                case "XCVL":
                case "XLLV":
                case "XLKT":
                case "XCMD":
                case "XRGD": // Ragdoll Data
                case "XIS2"://unknown 0x10 chunks
                case "MNAM": // mapMarker
                case "XCZA":
                case "XKPD":
                case "XRGB":
                    // Listing these keeps them out of the missing-field report in the default
                    // branch; their data is discarded.
                    field.Reader.Skip();
                    break;
                default:
                    // Any signature not named above is reported together with this record's
                    // signature, and its whole payload is read and discarded.
                    ESMImporter.ReportMissingField(field.Signature, this.Signature);
                    field.Reader.ReadBytes(field.Length);
                    break;
            }
            // Runs for every field, whichever branch handled it.
            field.Check();
        }
    }

    /// <summary>
    /// Three half extents, filled by XMBO and by the Halfextents part of XBSD.
    /// </summary>
    public class BoundhalfextentsStruct
    {
        [Key]
        public uint FormID { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    /// <summary>
    /// Origin and destination ids from one XPOD subrecord.
    /// </summary>
    public class PortalreferencesStruct
    {
        [Key]
        public uint FormID { get; set; }
        public uint Origin { get; set; }
        public uint Destination { get; set; }
    }

    public class RoomportalStruct
    {
        [Key]
        public uint FormID { get; set; }
        public System.Numerics.Vector3 Size { get; set; }
        public System.Numerics.Vector3 Position { get; set; }
        public System.Numerics.Vector3 Rotation { get; set; }
    }

    /// <summary>
    /// Count and flags bytes from the start of an XRMR subrecord.
    /// </summary>
    public class RefrHeaderStruct
    {
        [Key]
        public uint FormID { get; set; }
        public byte Linkedroomscount { get; set; }
        public byte Flags { get; set; }
    }

    /// <summary>
    /// One room-bound group begun by XRMR; Imagespace is set by INAM only when no patrol entry
    /// exists.
    /// </summary>
    public class BounddataStruct
    {
        [Key]
        public uint FormID { get; set; }
        public RefrHeaderStruct Header { get; set; }
        public uint Lightingtemplate { get; set; }
        public uint Imagespace { get; set; }
        public uint Linkedrooms { get; set; }
    }


    public class LightdataStruct
    {
        [Key]
        public uint FormID { get; set; }
        public float FOV90 { get; set; }
        public float Fade10 { get; set; }
        public float Enddistancecap { get; set; }
        public float Shadowdepthbias { get; set; }
        public float Nearclip { get; set; }
        public float Volumetricintensity { get; set; }
    }

    /// <summary>
    /// Two raw bytes from XALP.
    /// </summary>
    public class AlphaStruct
    {
        public byte Cutoff { get; set; }
        public byte Base { get; set; }
    }

    /// <summary>
    /// Used by XTEL: three position floats and three rotation floats kept in the stored units.
    /// </summary>
    public class PositionPositionStruct
    {
        public float[] Position { get; set; }
        public float[] Rotation { get; set; }
    }

    /// <summary>
    /// The 36-byte XTEL payload split into door, placement, flags and transition interior.
    /// </summary>
    public class TeleportdestinationStruct
    {
        public uint Door { get; set; }
        public PositionPositionStruct Positionrotation { get; set; }
        public uint Flags { get; set; }
        public uint Transitioninterior { get; set; }
    }

    /// <summary>
    /// Watervelocities stays null until an XWCU follows the XWCN that created the entry.
    /// </summary>
    public class RefrWaterdataStruct
    {
        public uint Datacount { get; set; }
        public List<RefrWatervelocityStruct> Watervelocities { get; set; }
    }

    public class RefrWatervelocityStruct
    {
        public float Xoffset { get; set; }
        public float Yoffset { get; set; }
        public float Zoffset { get; set; }
        public float Unknown { get; set; }
    }

    /// <summary>
    /// Three floats and a flags value from one 16-byte XRDO subrecord.
    /// </summary>
    public class RefrRadioStruct
    {
        public float Frequency { get; set; }
        public float Minweakdistance { get; set; }
        public float Maxweakdistance { get; set; }
        public uint Flags { get; set; }
    }

    /// <summary>
    /// One XPPS entry; Curvetable stays 0 when the form version is below 152.
    /// </summary>
    public class PropertysheetStruct2
    {
        public uint Curvetable { get; internal set; }
        public float Value { get; internal set; }
        public uint Actorvalue { get; internal set; }
    }

    /// <summary>
    /// From XBSD; Windetatchedend stays false when the field is only 20 bytes long.
    /// </summary>
    public class BendablesplinedataStruct
    {
        public float Slack { get; set; }
        public float Thickness { get; set; }
        public BoundhalfextentsStruct Halfextents { get; set; }
        public bool Windetatchedend { get; set; }
    }

    /// <summary>
    /// Width and height scale floats from XPDD.
    /// </summary>
    public class ProjecteddecaldataStruct
    {
        public float Widthscale { get; set; }
        public float Heightscale { get; set; }
    }

    /// <summary>
    /// One 8-byte XAPR entry: reference id then delay.
    /// </summary>
    public class ActivateparentrefsStruct
    {
        public uint Reference { get; set; }
        public float Delay { get; set; }
    }

    /// <summary>
    /// Filled from the 12-byte XLOC layout described in Load.
    /// </summary>
    public class LockdataStruct
    {
        public LockLevel Level { get; set; }
        public uint Key { get; set; }
        public byte Flags { get; set; }
        public byte Exedoesan1onthisbyte { get; set; }
    }

    /// <summary>
    /// From the 8-byte XNDP subrecord; the triangle index is signed 16-bit.
    /// </summary>
    public class NavigationdoorlinkStruct
    {
        public uint Navigationmesh { get; set; }
        public short Teleportmarkertriangle { get; set; }
    }

    /// <summary>
    /// Topic is filled for type 0 and Subtype for type 1; for other types only Type is set.
    /// </summary>
    public class TopicdataStruct
    {
        public int Type { get; set; }
        public string Data { get; set; }
        public uint Topic { get; internal set; }
        public string Subtype { get; internal set; }
    }

    /// <summary>
    /// One patrol group begun by XPRD; the other members are filled by XPPA, INAM and PDTO in
    /// whatever order they follow.
    /// </summary>
    public class PatrolStruct
    {
        public float Idletime { get; set; }
        public uint Idle { get; set; }
        public TopicdataStruct Topicdata { get; set; }
        public bool Patrolscriptmarker { get; internal set; }
    }

    /// <summary>
    /// One map marker begun by XMRK, which sets Mapmarkerdata; the rest comes from FNAM, FULL and
    /// TNAM.
    /// </summary>
    public class MapmarkerStruct
    {
        public ulong Mapflags { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public bool Mapmarkerdata { get; internal set; }
    }

    /// <summary>
    /// One XWPN connection: two node ids and a line id.
    /// </summary>
    public class ConnectionsStruct
    {
        public uint Nodeone { get; set; }
        public uint Nodetwo { get; set; }
        public uint Line { get; set; }
    }

    /// <summary>
    /// Count holds the XWPG value as read, while Connections grows by one per XWPN; the initializer
    /// means the list is never null.
    /// </summary>
    public class PowergridStruct
    {
        public uint Count { get; set; }
        public List<ConnectionsStruct> Connections { get; set; } = new List<ConnectionsStruct>();
    }

    public class WatercurrentzonedataStruct
    {
        public float Unknown { get; set; }
        public float Unknown1 { get; set; }
        public float Unknown2 { get; set; }
    }

    /// <summary>
    /// One pack-in group begun by XWPK; Unknownbool is set from INAM only when no patrol or bound
    /// entry exists, and is true for any nonzero 16-bit value.
    /// </summary>
    public class WorkshoppackinStruct
    {
        public uint Packin { get; set; }
        public uint Reference { get; set; }
        public bool Unknownbool { get; set; }
    }

    /// <summary>
    /// Resource id and float capacity from XWRC.
    /// </summary>
    public class WorkshopresourcecapsStruct
    {
        public uint Resource { get; set; }
        public float Capacity { get; set; }
    }
}
