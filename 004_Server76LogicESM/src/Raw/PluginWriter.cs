using System.Numerics;
using System.Text;

namespace Server76.Logic.ESM.Raw;

/// <summary>
/// Serializes a plugin from edited records: new bytes go in, a `.esp` comes out.
/// This is a byte-level emitter.
///
/// <para>
/// Format invariants: record sizes count subrecords only, never the 24-byte
/// header; every GRUP size includes its header and children; the master index
/// of a FormID is <c>formId >> 24</c>.
/// </para>
/// </summary>
public sealed class PluginWriter
{
    private static readonly uint TES4 = Sig("TES4");
    private static readonly uint GRUP = Sig("GRUP");

    private static readonly uint HEDR = Sig("HEDR");
    private static readonly uint CNAM = Sig("CNAM");
    private static readonly uint SNAM = Sig("SNAM");
    private static readonly uint MAST = Sig("MAST");
    private static readonly uint DATA = Sig("DATA");
    private static readonly uint EDID = Sig("EDID");
    private static readonly uint NAME = Sig("NAME");
    private static readonly uint XSCL = Sig("XSCL");
    private static readonly uint XLCM = Sig("XLCM");   // Level modifier (ACHR)
    private static readonly uint XLYR = Sig("XLYR");   // Layer assignment (any placed ref)
    private static readonly uint CELL = Sig("CELL");
    private static readonly uint REFR = Sig("REFR");

    /// <summary>Description written into the plugin's TES4.</summary>
    public string Description;
    /// <summary>Credit string for the TES4 (CNAM). Defaults to Server76.</summary>
    public string Author = "Belrolia Mod Builder";
    /// <summary>TES4 HEDR version float (Fallout 4 uses 68.0).</summary>
    public float HeaderVersion = 68f;
    /// <summary>Sets the localized flag on the TES4 record.</summary>
    public bool Localized;
    /// <summary>Sets the master flag on the TES4 record.</summary>
    public bool IsMasterFlag;

    /// <summary>Master plugins this one depends on, in load order.</summary>
    public readonly List<(string Name, ulong Size)> Masters = new();

    /// <summary>First object id handed out to new records; values below 0x800 are raised to 0x800.</summary>
    public uint FirstObjectId = FirstLocalObjectId;
    /// <summary>Form version stamped on every record. Fallout 4 plugins use 131.</summary>
    public ushort CellFormVersion = 131;

    /// <summary>FormID of an existing cell to write (unused when <see cref="CreateNewCell"/>).</summary>
    public uint CellFormId;
    /// <summary>FormID of the cell written by the last <see cref="Build"/>.</summary>
    public uint AssignedCellFormId { get; private set; }

    /// <summary>
    /// Record flags of an existing cell; the compressed bit is cleared on
    /// write. Unused when <see cref="CreateNewCell"/> is true.
    /// </summary>
    public uint CellFlags;

    /// <summary>Editor ID of a brand-new cell (see <see cref="CreateNewCell"/>). Unused when editing an existing cell.</summary>
    public string NewCellEditorId = "NewCell";
    /// <summary>True builds a brand-new cell from <see cref="NewCellEditorId"/>; false (default) writes the cell given by <see cref="CellFormId"/>/<see cref="CellData"/>.</summary>
    public bool CreateNewCell;
    /// <summary>Interior (<c>true</c>) vs exterior (<c>false</c>, with an XCLC grid position) — ignored unless <see cref="CreateNewCell"/>.</summary>
    public bool NewCellIsInterior = true;
    /// <summary>
    /// Worldspace the cell is placed into; 0 writes the cell into a top-level
    /// CELL group instead.
    /// </summary>
    public uint WorldFormId;
    /// <summary>Raw body of the WRLD record written when <see cref="WorldFormId"/> is set.</summary>
    public byte[] WorldData = System.Array.Empty<byte>();
    /// <summary>Cell grid X coordinate, in cell units; also selects the exterior block and sub-block.</summary>
    public int CellGridX;
    /// <summary>See <see cref="CellGridX"/>.</summary>
    public int CellGridY;
    /// <summary>
    /// Raw CELL record body of an existing cell, written unchanged.
    /// </summary>
    public byte[] CellData = System.Array.Empty<byte>();

    /// <summary>Placed REFRs/ACHRs and other arbitrary records to add into the target cell's child group.</summary>
    public readonly List<PlacedRef> Refs = new();
    /// <summary>Existing cell children written again with the given body.</summary>
    public readonly List<OverrideRef> Overrides = new();
    /// <summary>New top-level records, grouped by signature.</summary>
    public readonly List<NewRecord> NewRecords = new();
    /// <summary>Edited copies of existing top-level records, keeping their FormIDs.</summary>
    public readonly List<OverrideRecord> OverrideRecords = new();
    /// <summary>New dialogue topics with their lines.</summary>
    public readonly List<DialogueTopic> Topics = new();

    /// <summary>
    /// A placed reference to add. Signature selects the record type, and only ACHR gets XLCM.
    /// ChildGroupType picks the child sub-group it lands in.
    /// </summary>
    public sealed class PlacedRef
    {
        public uint BaseFormId;
        public Vector3 Position;
        public Vector3 RotationRadians;
        public string EditorId;
        public int LevelModifier;
        public uint LayerFormId;
        /// <summary>Assigned FormID, filled in by Build().</summary>
        public uint AssignedFormId;
        public float Scale = 1f;
        public string Signature = "REFR";
        public uint ChildGroupType = 9;
    }

    /// <summary>
    /// A child of an existing cell written again under its own FormID. A null body is written as
    /// empty.
    /// </summary>
    public sealed class OverrideRef
    {
        public uint FormId;
        public byte[] Body;
        public string Signature = "REFR";
        public uint ChildGroupType = 9;
    }

    /// <summary>
    /// A new top-level record. Flags go straight into the record header, and Signature needs at
    /// least four characters.
    /// </summary>
    public sealed class NewRecord
    {
        public string Signature;
        public byte[] Body;
        public string EditorId;
        /// <summary>Assigned FormID, filled in by Build().</summary>
        public uint AssignedFormId;
        public uint Flags;
    }

    /// <summary>
    /// An edited copy written into the same signature group as new records of that type.
    /// </summary>
    public sealed class OverrideRecord
    {
        public string Signature;
        public uint FormId;
        public byte[] Body;
        public uint Flags;
    }

    public sealed class Condition
    {
        /// <summary>Condition type byte (operator and flags).</summary>
        public byte Type;
        /// <summary>Value the function result is compared against.</summary>
        public float ComparisonValue;
        public ushort Function;
        public uint Param1;
        public uint Param2;
        /// <summary>0 subject, 1 target, 2 reference (<see cref="Param3"/> then holds that reference's FormID).</summary>
        public int RunOn;
        /// <summary>Written after <see cref="RunOn"/> and a zero word; when <see cref="RunOn"/> is 2 it fills that word instead.</summary>
        public int Param3;
    }
    /// <summary>
    /// One INFO (topic info) under a <see cref="DialogueTopic"/>.
    /// </summary>
    public sealed class DialogueLine
    {
        /// <summary>NAM1 text.</summary>
        public string Text;
        /// <summary>NAM2 notes.</summary>
        public string Notes;
        /// <summary>TRDA emotion enum value.</summary>
        public uint Emotion;
        /// <summary>Pre-assigned FormID, filled in before Build().</summary>
        public uint AssignedFormId;
        /// <summary>INFO ENAM response flags. 1=SayOnce 2=InvisibleContinue 4=Random 8=RandomEnd 16=SpeechChallenge.</summary>
        public ushort ResponseFlags;
        public uint SpeakerIdle;
        public uint ListenerIdle;
        // VMAD INFO fragment flag bits (Fragment_Begin/Fragment_End) —
        // set iff the matching script field is non-blank.
        public string BeginFragment, EndFragment, FragmentScriptName;
        /// <summary>TRDA reference alias IDs; <c>-1</c> = none (written as 0xFFFFFFFF).</summary>
        public int CamTargetAlias = -1, CamLocAlias = -1;
        public readonly List<Condition> Conditions = new();
    }
    public sealed class DialogueTopic
    {
        public string EditorId;
        /// <summary>
        /// Owning quest (DIAL QNAM). <c>0</c> (default) omits the subrecord.
        /// </summary>
        public uint QuestFormId;
        /// <summary>Pre-assigned FormID, filled in before Build().</summary>
        public uint AssignedFormId;
        public readonly List<DialogueLine> Lines = new();

    /// <summary>Four-character SNAM subtype code, padded with spaces;
    /// CUST when empty.
    /// </summary>
    public string SubtypeCode = "CUST";
    }

    /// <summary>
    /// A VMAD object property. Alias is written as 16 bits.
    /// </summary>
    public sealed class VmadObjectProp
    {
        public string Name;
        public uint FormId;
        public short Alias = -1;
    }

    /// <summary>
    /// One quest stage fragment; entries without a function name are skipped.
    /// </summary>
    public sealed class VmadQuestFragment
    {
        public uint Stage;
        public string FunctionName;
    }

    public sealed class QuestStage
    {
        public int Index;
        public string LogEntry;
        public byte Flags;
        public string Fragment;
    }

    /// <summary>
    /// TargetAlias below 0 writes no QSTA.
    /// </summary>
    public sealed class QuestObjective
    {
        public int Index;
        public string Text;
        public bool Ored;
        public int TargetAlias = -1;
    }

    /// <summary>
    /// ANAM is derived from the highest Id. UniqueActor is preferred over ForcedRef.
    /// </summary>
    public sealed class QuestAlias
    {
        public int Id;
        public string Name;
        public uint Flags;
        public uint UniqueActor;
        public uint ForcedRef;
        public uint Voice;
    }

    /// <summary>
    /// Type 2 writes timer fields, 1 a package, 3 dialogue choices, and anything else a topic (6 also
    /// its audio/model path). An ActorAliasId of -1 becomes 0xFFFFFFFF.
    /// </summary>
    public sealed class SceneAction
    {
        public string Name;
        public uint StartPhase;
        public uint EndPhase;
        public ushort Type;
        public uint TopicFormId;
        public uint PackageFormId;
        public float TimerMinSeconds;
        public float TimerMaxSeconds;
        public int ActorAliasId = -1;
        public uint Flags = 0x0002_8000;
        public int TimerStage = -1;
        public int DialogueTarget = -1;
        public readonly List<(uint, uint)> Choices = new();
        /// <summary>Radio (type 6) only: written as MODL when set; the scene reader reads it back.</summary>
        public string AudioModelPath;

        public static SceneAction Package(int actorAliasId, uint startPhase, uint endPhase, uint packageFormId) =>
            new() { Type = 1, ActorAliasId = actorAliasId, StartPhase = startPhase, EndPhase = endPhase, PackageFormId = packageFormId };

        /// <summary>A timerStage below 0 writes no SCQS.</summary>
        public static SceneAction Timer(int actorAliasId, uint startPhase, uint endPhase, float minSeconds, float maxSeconds, int timerStage) =>
            new() { Type = 2, ActorAliasId = actorAliasId, StartPhase = startPhase, EndPhase = endPhase,
                TimerMinSeconds = minSeconds, TimerMaxSeconds = maxSeconds, TimerStage = timerStage };

        /// <summary>Each choice is (exit phase, choice): ESCE then ESCS; a negative choice is written as 0xFFFFFFFF.</summary>
        public static SceneAction PlayerDialogue(int actorAliasId, uint startPhase, uint endPhase, (uint, int)[] choices, int dialogueTarget)
        {
            var a = new SceneAction { Type = 3, ActorAliasId = actorAliasId, StartPhase = startPhase, EndPhase = endPhase, DialogueTarget = dialogueTarget };
            foreach (var (exit, choice) in choices ?? Array.Empty<(uint, int)>())
                a.Choices.Add((exit, (uint)choice));
            return a;
        }

        public static SceneAction Radio(int actorAliasId, uint startPhase, uint endPhase, string audioModelPath) =>
            new() { Type = 6, ActorAliasId = actorAliasId, StartPhase = startPhase, EndPhase = endPhase, AudioModelPath = audioModelPath };

        /// <summary>Flags 0 keeps the default action flags.</summary>
        public static SceneAction Dialogue(int actorAliasId, uint startPhase, uint endPhase, uint topicFormId, uint flags)
        {
            var a = new SceneAction { Type = 0, ActorAliasId = actorAliasId, StartPhase = startPhase, EndPhase = endPhase, TopicFormId = topicFormId };
            if (flags != 0) a.Flags = flags;
            return a;
        }
    }

    private const uint RecordFlagMaster = 0x0000_0001;
    private const uint RecordFlagCompressed = 0x0004_0000;
    private const uint RecordFlagLocalized = 0x0000_0080;

    /// <summary>
    /// Lowest object id available to this plugin's own records.
    /// </summary>
    private const uint FirstLocalObjectId = 0x800;

    /// <summary>
    /// Packs the first character into the low byte, so the little-endian write reads back as the
    /// same four characters. Only the first four characters are used, each taken as one byte, and a
    /// shorter string throws.
    /// </summary>
    private static uint Sig(string s) => (uint)(s[0] | s[1] << 8 | s[2] << 16 | s[3] << 24);

    /// <summary>Encodes a CTDA condition subrecord body (32 bytes).</summary>
    public static byte[] BuildCondition(Condition c)
    {
        // The layout is type plus 3 pad bytes, float, function plus 2 pad bytes, then five 32-bit
        // words. That totals 4 + 4 + 4 + 20 = 32 bytes.
        var data = new List<byte>(32) { c.Type, 0, 0, 0 };
        WriteFloat(data, c.ComparisonValue);
        WriteU16(data, c.Function);
        data.Add(0); data.Add(0);
        WriteU32(data, c.Param1);
        WriteU32(data, c.Param2);
        WriteU32(data, (uint)c.RunOn);
        WriteU32(data, c.RunOn == 2 ? (uint)c.Param3 : 0);
        WriteU32(data, c.RunOn == 2 ? 0 : (uint)c.Param3);
        return data.ToArray();
    }

    /// <summary>
    /// Assigns the next free local FormID to every new record and child REFR,
    /// serializes the plugin, and returns its bytes. Fields are mutated in
    /// place (the assigned FormIDs can be read back afterwards).
    /// </summary>
    public byte[] Build()
    {
        // Only a master may declare no masters (a base master): its local FormIDs take index 0.
        if (Masters.Count == 0 && !IsMasterFlag)
            throw new InvalidOperationException("A plugin that is not a master must declare at least one master.");

        // Local records take the master index one past the last master. With two masters the
        // prefix is 0x02000000, so the first new object id becomes 0x02000800.
        uint localMaster = (uint)(Masters.Count << 24);
        // A hand-typed FirstObjectId below the local-FormID boundary would collide
        // with reserved master space — clamp it up rather than trusting input.
        uint nextObjectId = FirstObjectId < FirstLocalObjectId ? FirstLocalObjectId : FirstObjectId;
        var tes = new List<byte>();
        uint numRecords = 0;

        // A cell group is written only when one of these holds. Otherwise no cell is written and
        // AssignedCellFormId keeps its previous value.
        if (CreateNewCell || CellFormId != 0 || Refs.Count > 0 || Overrides.Count > 0)
        {
            uint cellFormId;
            uint cellFlags;
            byte[] cellData;
            if (CreateNewCell)
            {
                // Brand-new cell: local FormID and a generated body.
                cellFormId = localMaster | nextObjectId++;
                cellFlags = 0;
                cellData = BuildNewCellBody();
            }
            else
            {
                // Existing cell: its body is written unchanged; children are
                // rebuilt from scratch below.
                cellFormId = CellFormId;
                // Only the compressed bit is dropped; every other existing record flag is kept.
                cellFlags = CellFlags & ~RecordFlagCompressed;  // the body is written uncompressed
                cellData = CellData;
            }
            AssignedCellFormId = cellFormId;

            // Assign FormIDs for new refs first so they can be referenced.
            foreach (var r in Refs)
                r.AssignedFormId = localMaster | nextObjectId++;

            // The CELL record must come before its child group, since the group follows it inside
            // the same parent.
            var cellRecord = WriteRecord(CELL, cellFormId, cellFlags, CellFormVersion, cellData);

            // Group children by their own group type: mixed types get
            // separate sub-groups.
            var childrenByGroup = new SortedDictionary<uint, List<byte>>();
            void AddChild(uint groupType, IReadOnlyList<byte> recordBytes)
            {
                if (!childrenByGroup.TryGetValue(groupType, out var g))
                    childrenByGroup[groupType] = g = new List<byte>();
                g.AddRange(recordBytes);
            }
            foreach (var r in Refs)
                AddChild(r.ChildGroupType, WriteRecord(Sig(r.Signature ?? "REFR"), r.AssignedFormId, 0, CellFormVersion, BuildRefrData(r)));
            // Overrides: existing children written with their given body,
            // keeping their FormIDs.
            foreach (var o in Overrides)
                AddChild(o.ChildGroupType, WriteRecord(Sig(o.Signature ?? "REFR"), o.FormId, 0, CellFormVersion, o.Body ?? System.Array.Empty<byte>()));

            var cellChildren = new List<byte>();
            cellChildren.AddRange(cellRecord);
            if (childrenByGroup.Count > 0)
            {
                var allTypes = new List<byte>();
                foreach (var kv in childrenByGroup)
                    allTypes.AddRange(WriteGroup(kv.Key, cellFormId, CellFormVersion, kv.Value));
                // Type 6 (Cell Children) sub-group wraps every child-type block.
                cellChildren.AddRange(WriteGroup(6, cellFormId, CellFormVersion, allTypes));
            }

            if (WorldFormId != 0)
            {
                // WRLD -> World Children(1) -> Exterior Cell Block(4) per
                // 32x32 cells -> Exterior Cell Sub-Block(5) per 8x8 cells ->
                // CELL+children.
                uint blockLabel = PackGrid(FloorDiv(CellGridX, 32), FloorDiv(CellGridY, 32));
                uint subBlockLabel = PackGrid(FloorDiv(CellGridX, 8), FloorDiv(CellGridY, 8));
                var subBlockGroup = WriteGroup(5, subBlockLabel, CellFormVersion, cellChildren);
                var blockGroup = WriteGroup(4, blockLabel, CellFormVersion, subBlockGroup);
                var worldChildren = new List<byte>();
                worldChildren.AddRange(WriteRecord(Sig("WRLD"), WorldFormId, 0, CellFormVersion, WorldData ?? System.Array.Empty<byte>()));
                worldChildren.AddRange(WriteGroup(1, WorldFormId, CellFormVersion, blockGroup));
                tes.AddRange(WriteGroup(0, Sig("WRLD"), CellFormVersion, worldChildren));
                // The count covers records only, not groups: WRLD and CELL plus every child.
                numRecords += (uint)(2 + Refs.Count + Overrides.Count);
            }
            else
            {
                // Interior Cell Block(2) by last decimal digit of the object id ->
                // Interior Cell Sub-Block(3) by the second-to-last digit -> CELL+children.
                uint cellObjectId = cellFormId & 0x00FF_FFFF;
                var interiorSubBlock = WriteGroup(3, (cellObjectId / 10) % 10, CellFormVersion, cellChildren);
                var interiorBlock = WriteGroup(2, cellObjectId % 10, CellFormVersion, interiorSubBlock);
                tes.AddRange(WriteGroup(0, CELL, CellFormVersion, interiorBlock));
                // The count is CELL plus its children; group headers are not counted.
                numRecords += (uint)(1 + Refs.Count + Overrides.Count);
            }
        }

        // ---- New top-level records, one GRUP per signature.
        foreach (var nr in NewRecords)
            nr.AssignedFormId = localMaster | nextObjectId++;
        // There is one top-level group per distinct signature, in order of first appearance.
        // New-record signatures come first, then override-only signatures.
        foreach (string sig in NewRecords.Select(r => r.Signature).Concat(OverrideRecords.Select(r => r.Signature)).Distinct(StringComparer.Ordinal))
        {
            var bytes = new List<byte>();
            int n = 0;
            // Within a group, new records are written before overrides of the same signature.
            foreach (var nr in NewRecords.Where(r => r.Signature == sig))
            {
                bytes.AddRange(WriteRecord(Sig(sig), nr.AssignedFormId, nr.Flags, CellFormVersion, nr.Body ?? System.Array.Empty<byte>()));
                n++;
            }
            // Edited copies of existing records (FormID-preserving), grouped
            // in the same same-type GRUP as their new siblings.
            foreach (var ov in OverrideRecords.Where(r => r.Signature == sig))
            {
                bytes.AddRange(WriteRecord(Sig(sig), ov.FormId, ov.Flags, CellFormVersion, ov.Body ?? System.Array.Empty<byte>()));
                n++;
            }
            tes.AddRange(WriteGroup(0, Sig(sig), CellFormVersion, bytes));
            numRecords += (uint)n;
        }
        // ---- Dialogue: each new DIAL Topic + its child Topic Infos.
        foreach (var t in Topics) { t.AssignedFormId = localMaster | nextObjectId++; foreach (var ln in t.Lines) ln.AssignedFormId = localMaster | nextObjectId++; }
        if (Topics.Count > 0)
        {
            var dialBytes = new List<byte>();
            foreach (var t in Topics)
            {
                dialBytes.AddRange(WriteRecord(Sig("DIAL"), t.AssignedFormId, 0, CellFormVersion, BuildDialogBody(t)));
                // A topic with no lines gets no child group. Its TIFC then reads 0.
                if (t.Lines.Count > 0)
                {
                    var infoBytes = new List<byte>();
                    foreach (var ln in t.Lines)
                        infoBytes.AddRange(WriteRecord(Sig("INFO"), ln.AssignedFormId, 0, CellFormVersion, BuildInfoBody(t.AssignedFormId, ln)));
                    // Topic Children group (type 7, owner = the DIAL FormID)
                    dialBytes.AddRange(WriteGroup(7, t.AssignedFormId, CellFormVersion, infoBytes));
                }
                // This counts the DIAL and every INFO; the type-7 group itself is not a record.
                numRecords += (uint)(1 + t.Lines.Count);
            }
            tes.AddRange(WriteGroup(0, Sig("DIAL"), CellFormVersion, dialBytes));
        }

        // HEDR's next object id is whatever follows the last id handed out. With one master, a new
        // cell and two refs, the ids used are 0x800 to 0x802, so HEDR gets 0x803.
        var headerData = BuildTes4(numRecords, nextObjectId);
        var output = new List<byte>(headerData.Count + tes.Count);
        output.AddRange(headerData);
        output.AddRange(tes);
        return output.ToArray();
    }

    /// <summary>Builds the plugin and writes it to <paramref name="path"/>.</summary>
    public void Save(string path)
    {
        // File.WriteAllBytes creates the file or overwrites an existing one.
        File.WriteAllBytes(path, Build());
    }

    /// <summary>
    /// Builds an object VMAD: version 6 / object format 2, one script with one
    /// object property per entry of <paramref name="objectProps"/>, and no
    /// fragment block.
    /// </summary>
    public static byte[] BuildScriptVmad(string scriptName, IEnumerable<VmadObjectProp> objectProps)
    {
        var data = new List<byte>();
        WriteU16(data, 6);       // version
        WriteU16(data, 2);       // object format
        WriteU16(data, 1);       // script count
        WriteWStr(data, scriptName);
        data.Add(0);             // script status
        var props = (objectProps ?? Enumerable.Empty<VmadObjectProp>()).ToList();
        WriteU16(data, (ushort)props.Count);
        foreach (var prop in props)
        {
            WriteWStr(data, prop.Name);
            data.Add(1);         // type: object
            data.Add(1);         // status
            WriteU16(data, 0);
            // The alias goes out as 16 bits, so -1 becomes 0xFFFF.
            WriteU16(data, (ushort)prop.Alias);
            WriteU32(data, prop.FormId);
        }
        return data.ToArray();
    }

    /// <summary>
    /// Builds a QUST VMAD: version 6 / object format 2, one script with one
    /// object property per entry of <paramref name="objectProps"/>, followed by
    /// the quest fragment block (stage fragments in
    /// <paramref name="fragmentScriptName"/> when any are given).
    /// </summary>
    public static byte[] BuildQuestVmad(string scriptName, IEnumerable<VmadObjectProp> objectProps,
        string fragmentScriptName = null, IEnumerable<VmadQuestFragment> fragments = null)
    {
        var data = new List<byte>(BuildScriptVmad(scriptName, objectProps));
        // Entries that are null or have no function name are dropped before counting.
        var frags = (fragments ?? Enumerable.Empty<VmadQuestFragment>())
            .Where(f => f != null && !string.IsNullOrEmpty(f.FunctionName))
            .ToList();
        // Without a fragment script name, the fragment count is written as 0 even if fragments
        // were given.
        bool hasFragments = frags.Count > 0 && !string.IsNullOrEmpty(fragmentScriptName);
        data.Add(0);
        WriteU16(data, (ushort)(hasFragments ? frags.Count : 0));
        if (hasFragments)
        {
            WriteWStr(data, fragmentScriptName);
            data.Add(0);
            WriteU16(data, 0);
            foreach (var frag in frags)
            {
                WriteU32(data, frag.Stage);
                WriteU32(data, 0);
                data.Add(0);
                WriteWStr(data, "");
                WriteWStr(data, frag.FunctionName);
            }
        }
        else
        {
            WriteU16(data, 0);
        }
        WriteU16(data, 0);
        return data.ToArray();
    }

    /// <summary>
    /// Rewrites a record body field by field: the first field of each tag in
    /// <paramref name="replace"/> gets the new data, all other fields are kept,
    /// and tags not present in the body are appended at the end.
    /// </summary>
    public static byte[] PatchRecordFields(byte[] originalBody, IDictionary<string, byte[]> replace)
    {
        var output = new List<byte>();
        void Emit(uint type, byte[] data)
        {
            WriteU32(output, type);
            WriteU16(output, (ushort)data.Length);
            output.AddRange(data);
        }
        var replaced = new HashSet<string>(StringComparer.Ordinal);
        // Fields are re-emitted in their original order; a null body is treated as empty, so every
        // replacement is appended.
        foreach (EsmField field in EsmReader.ReadFields(originalBody ?? Array.Empty<byte>()))
        {
            // replaced.Add succeeds only once per tag, so only the first field with a given tag
            // gets the new data. Later duplicates keep their original bytes.
            if (replace.TryGetValue(field.Tag, out var newData) && replaced.Add(field.Tag))
                Emit(field.Type, newData);
            else
                Emit(field.Type, field.Data);
        }
        // Tags the body never had are appended after all original fields, in the dictionary's
        // enumeration order.
        foreach (var kv in replace)
        {
            if (!replaced.Contains(kv.Key))
                Emit(Sig(kv.Key), kv.Value);
        }
        return output.ToArray();
    }

    /// <summary>Packs a grid pair into a group label: low word = x, high word = y.</summary>
    private static uint PackGrid(int x, int y) => (uint)(ushort)(short)y << 16 | (ushort)(short)x;

    /// <summary>Integer division rounding toward negative infinity.</summary>
    private static int FloorDiv(int a, int b)
    {
        int q = a / b;
        // C# division truncates toward zero, so a nonzero remainder with mixed signs needs one
        // step down. For example, -33 / 32 truncates to -1 and is corrected to -2.
        if (a % b != 0 && (a < 0) != (b < 0))
            q--;
        return q;
    }

    /// <summary>LVLO entry subrecord (12 bytes): level, 2 pad, reference FormID, count, chance-none, 1 pad.</summary>
    public static byte[] LeveledEntryBytes(ushort level, uint reference, ushort count, byte chanceNone)
    {
        var entry = new byte[12];
        // Bytes 2 to 3 and byte 11 stay zero as padding.
        BitConverter.GetBytes(level).CopyTo(entry, 0);
        BitConverter.GetBytes(reference).CopyTo(entry, 4);
        BitConverter.GetBytes(count).CopyTo(entry, 8);
        entry[10] = chanceNone;
        return entry;
    }

    private static void WriteWStr(List<byte> b, string s)
    {
        // The length prefix is the UTF-8 byte count, not the character count: "é" gives 2. Null is
        // written as an empty string.
        var raw = Encoding.UTF8.GetBytes(s ?? "");
        WriteU16(b, (ushort)raw.Length);
        b.AddRange(raw);
    }

    /// <summary>
    /// Synthesizes a QUST body: EDID, [VMAD], [FULL], DNAM, stages
    /// (INDX/QSDT/[CNAM]), objectives (QOBJ/FNAM/[NNAM]/[QSTA]) and aliases
    /// (ANAM, then ALST/[ALID]/FNAM/[ALUA|ALFR]/[VTCK]/ALED per alias).
    /// </summary>
    public static byte[] BuildQuestBody(string editorId, string name, IEnumerable<QuestStage> stages,
        IEnumerable<QuestObjective> objectives, IEnumerable<QuestAlias> aliases, byte[] vmad = null,
        ushort flags = 0, byte priority = 0, byte questType = 0)
    {
        var data = new List<byte>();
        WriteField(data, EDID, ZString(editorId ?? "NewQuest"));
        if (vmad != null && vmad.Length > 0)
            WriteField(data, Sig("VMAD"), vmad);
        if (!string.IsNullOrEmpty(name))
            WriteField(data, Sig("FULL"), ZString(name));
        // DNAM is 12 bytes. Flags go in bytes 0 and 1 (low byte first), priority in byte 2 and
        // quest type in byte 8; the rest stay zero.
        var dnam = new byte[12];
        dnam[0] = (byte)flags;
        dnam[1] = (byte)(flags >> 8);
        dnam[2] = priority;
        dnam[8] = questType;
        WriteField(data, Sig("DNAM"), dnam);

        foreach (var stage in stages ?? Enumerable.Empty<QuestStage>())
        {
            var indx = new List<byte>();
            // Stage index is truncated to 16 bits.
            WriteU16(indx, (ushort)stage.Index);
            indx.Add(stage.Flags);
            indx.Add(0);
            WriteField(data, Sig("INDX"), indx);
            WriteField(data, Sig("QSDT"), new byte[1]);
            if (!string.IsNullOrEmpty(stage.LogEntry))
                WriteField(data, Sig("CNAM"), ZString(stage.LogEntry));
        }

        foreach (var objective in objectives ?? Enumerable.Empty<QuestObjective>())
        {
            var qobj = new List<byte>();
            WriteU16(qobj, (ushort)objective.Index);
            WriteField(data, Sig("QOBJ"), qobj);
            var fnam = new List<byte>();
            WriteU32(fnam, objective.Ored ? 1u : 0u);
            WriteField(data, Sig("FNAM"), fnam);
            if (!string.IsNullOrEmpty(objective.Text))
                WriteField(data, Sig("NNAM"), ZString(objective.Text));
            // A negative target alias omits QSTA entirely.
            if (objective.TargetAlias >= 0)
            {
                var qsta = new List<byte>();
                WriteU32(qsta, (uint)objective.TargetAlias);
                qsta.Add(0);
                qsta.Add(0);
                WriteU32(qsta, 0);
                WriteU32(qsta, 0);
                WriteField(data, Sig("QSTA"), qsta);
            }
        }

        var aliasList = (aliases ?? Enumerable.Empty<QuestAlias>()).ToList();
        if (aliasList.Count > 0)
        {
            var anam = new List<byte>();
            // ANAM holds the highest alias id plus one, not the alias count. Ids 0 and 5 give 6.
            WriteU32(anam, (uint)(aliasList.Max(a => a.Id) + 1));
            WriteField(data, Sig("ANAM"), anam);
            foreach (var alias in aliasList)
            {
                WriteField(data, Sig("ALST"), U32Bytes((uint)alias.Id));
                if (!string.IsNullOrEmpty(alias.Name))
                    WriteField(data, Sig("ALID"), ZString(alias.Name));
                WriteField(data, Sig("FNAM"), U32Bytes(alias.Flags));
                // When both are set, a unique actor takes precedence and ALFR is not written.
                if (alias.UniqueActor != 0)
                    WriteField(data, Sig("ALUA"), U32Bytes(alias.UniqueActor));
                else if (alias.ForcedRef != 0)
                    WriteField(data, Sig("ALFR"), U32Bytes(alias.ForcedRef));
                if (alias.Voice != 0)
                    WriteField(data, Sig("VTCK"), U32Bytes(alias.Voice));
                // An empty ALED closes each alias block.
                WriteField(data, Sig("ALED"), Array.Empty<byte>());
            }
        }
        return data.ToArray();
    }

    /// <summary>
    /// DIAL body: EDID, PNAM priority (50), [QNAM], DATA, SNAM subtype code,
    /// TIFC info count.
    /// </summary>
    private static byte[] BuildDialogBody(DialogueTopic topic)
    {
        var data = new List<byte>();
        WriteField(data, EDID, ZString(topic.EditorId ?? "NewTopic"));
        var pnam = new List<byte>();
        WriteFloat(pnam, 50f);
        WriteField(data, Sig("PNAM"), pnam);
        if (topic.QuestFormId != 0)
        {
            var qnam = new List<byte>();
            WriteU32(qnam, topic.QuestFormId);
            WriteField(data, Sig("QNAM"), qnam);
        }
        WriteField(data, Sig("DATA"), new byte[3]);
        // The code is padded with spaces or cut to four characters. "AB" becomes "AB  ", and a
        // null or empty code becomes CUST.
        string code = string.IsNullOrEmpty(topic.SubtypeCode) ? "CUST" : topic.SubtypeCode;
        var snam = new byte[4];
        for (int i = 0; i < 4; i++)
            snam[i] = (byte)(i < code.Length ? code[i] : ' ');
        WriteField(data, Sig("SNAM"), snam);
        var tifc = new List<byte>();
        // TIFC must equal the number of INFO records Build writes under this topic, which is every
        // entry in Lines.
        WriteU32(tifc, (uint)topic.Lines.Count);
        WriteField(data, Sig("TIFC"), tifc);
        return data.ToArray();
    }

    /// <summary>
    /// Fragment-only VMAD: version 6 / object format 2, no scripts, then a
    /// fragment header whose flag bits (1 begin, 2 end) select which of
    /// <c>Fragment_0</c>/<c>Fragment_1</c> in <paramref name="fragmentScriptName"/>
    /// are attached.
    /// </summary>
    public static byte[] BuildInfoVmad(string fragmentScriptName, bool hasBegin, bool hasEnd)
    {
        var data = new List<byte>();
        WriteU16(data, 6);       // version
        WriteU16(data, 2);       // object format
        WriteU16(data, 0);       // script count
        data.Add(0);
        // The flag bits must match the fragment entries that follow. Begin is written before end,
        // each tagged with index byte 0 or 1.
        byte flags = 0;
        if (hasBegin) flags |= 1;
        if (hasEnd) flags |= 2;
        data.Add(flags);
        WriteWStr(data, fragmentScriptName ?? "");
        data.Add(0);
        WriteU16(data, 0);
        if (hasBegin)
        {
            data.Add(0);
            WriteWStr(data, "");
            WriteWStr(data, "Fragment_0");
        }
        if (hasEnd)
        {
            data.Add(1);
            WriteWStr(data, "");
            WriteWStr(data, "Fragment_1");
        }
        return data.ToArray();
    }

    /// <summary>
    /// INFO body: [VMAD], ENAM (response flags, reset flags, 2 pad bytes),
    /// TPIC (owning topic), CTDA*, TRDA, [NAM1], [NAM2], [SNAM], [LNAM].
    /// </summary>
    private static byte[] BuildInfoBody(uint dialFormId, DialogueLine line)
    {
        var data = new List<byte>();
        // Blank fragments count as absent, but the script name is only checked for null or empty.
        // VMAD is written only when both checks pass.
        bool hasBegin = !string.IsNullOrWhiteSpace(line.BeginFragment);
        bool hasEnd = !string.IsNullOrWhiteSpace(line.EndFragment);
        if ((hasBegin || hasEnd) && !string.IsNullOrEmpty(line.FragmentScriptName))
            WriteField(data, Sig("VMAD"), BuildInfoVmad(line.FragmentScriptName, hasBegin, hasEnd));
        ushort responseFlags = line.ResponseFlags;
        var enam = new List<byte>();
        // ENAM is 6 bytes: response flags, a zero reset-flags word and two pad bytes.
        WriteU16(enam, responseFlags); WriteU16(enam, 0); enam.Add(0); enam.Add(0);
        WriteField(data, Sig("ENAM"), enam);
        var tpic = new List<byte>();
        WriteU32(tpic, dialFormId);
        WriteField(data, Sig("TPIC"), tpic);
        foreach (var c in line.Conditions)
            WriteField(data, Sig("CTDA"), BuildCondition(c));
        // TRDA is 20 bytes: emotion (4), one byte, 4, 1, 2, then the two alias words (4 each).
        var trda = new List<byte>();
        WriteU32(trda, line.Emotion);
        trda.Add(1);
        WriteU32(trda, 0);
        trda.Add(0);
        WriteU16(trda, 0);
        WriteU32(trda, (uint)line.CamTargetAlias);     // -1 = none
        WriteU32(trda, (uint)line.CamLocAlias);
        WriteField(data, Sig("TRDA"), trda);
        if (!string.IsNullOrEmpty(line.Text)) WriteField(data, Sig("NAM1"), ZString(line.Text));
        if (!string.IsNullOrEmpty(line.Notes)) WriteField(data, Sig("NAM2"), ZString(line.Notes));
        if (line.SpeakerIdle != 0) { var sn = new List<byte>(); WriteU32(sn, line.SpeakerIdle); WriteField(data, Sig("SNAM"), sn); }
        if (line.ListenerIdle != 0) { var ln = new List<byte>(); WriteU32(ln, line.ListenerIdle); WriteField(data, Sig("LNAM"), ln); }
        return data.ToArray();
    }

    /// <summary>
    /// Synthesizes a SCEN: EDID, [VMAD] (fragment-only, when a fragment script
    /// and a begin/end fragment are given), FNAM flags, PNAM parent quest,
    /// HNAM, NAM0, HNAM per phase, ALID/LNAM/DNAM per actor alias, then per action
    /// ANAM type, [NAM0] name, ALID actor alias, INAM sequential action index,
    /// FNAM flags, SNAM/ENAM start/end phase and the type-specific fields
    /// (timer, package, dialogue choices, or topic).
    /// </summary>
    public static byte[] BuildSceneBody(string editorId, uint parentQuestFormId, ushort flags,
        IEnumerable<string> phases = null, IEnumerable<uint> actorAliasIds = null,
        IEnumerable<SceneAction> actions = null,
        string fragmentScriptName = null, bool hasBeginFragment = false, bool hasEndFragment = false)
    {
        var data = new List<byte>();
        WriteField(data, EDID, ZString(editorId ?? "NewScene"));
        // VMAD needs both a fragment flag and a non-empty script name; either alone writes
        // nothing.
        if (hasBeginFragment || hasEndFragment)
        {
            if (!string.IsNullOrEmpty(fragmentScriptName))
                WriteField(data, Sig("VMAD"), BuildInfoVmad(fragmentScriptName, hasBeginFragment, hasEndFragment));
        }
        var fnam = new List<byte>();
        WriteU16(fnam, flags);
        WriteField(data, Sig("FNAM"), fnam);
        var pnam = new List<byte>();
        WriteU32(pnam, parentQuestFormId);
        WriteField(data, Sig("PNAM"), pnam);

        foreach (var p in phases ?? Enumerable.Empty<string>())
        {
            // HNAM opens and closes each phase, as the scene reader reads it.
            WriteField(data, Sig("HNAM"), Array.Empty<byte>());
            WriteField(data, Sig("NAM0"), ZString(p ?? ""));
            WriteField(data, Sig("HNAM"), Array.Empty<byte>());
        }
        // Actor aliases — ALID + LNAM 0 + DNAM 0.
        foreach (var aid in actorAliasIds ?? Enumerable.Empty<uint>())
        {
            WriteField(data, Sig("ALID"), U32Bytes(aid));
            WriteField(data, Sig("LNAM"), U32Bytes(0));
            WriteField(data, Sig("DNAM"), U32Bytes(0));
        }
        // Actions carry sequential INAM indices.
        uint iact = 0;
        foreach (var a in actions ?? Enumerable.Empty<SceneAction>())
        {
            WriteField(data, Sig("ANAM"), U16Bytes(a.Type));
            if (!string.IsNullOrEmpty(a.Name)) WriteField(data, Sig("NAM0"), ZString(a.Name));
            // An alias id of -1 is written as 0xFFFFFFFF.
            WriteField(data, Sig("ALID"), U32Bytes((uint)a.ActorAliasId));
            // INAM counts every action, timer actions included, starting at 0.
            WriteField(data, Sig("INAM"), U32Bytes(iact++));
            WriteField(data, Sig("FNAM"), U32Bytes(a.Flags));
            if (a.Type == 2) // Timer action: phases + seconds floats, NOT FormIDs
            {
                WriteField(data, Sig("SNAM"), U32Bytes(a.StartPhase));
                WriteField(data, Sig("ENAM"), U32Bytes(a.EndPhase));
                var sh = new List<byte>();
                WriteFloat(sh, a.TimerMaxSeconds);
                WriteField(data, Sig("SNAM"), sh); // second SNAM under a Timer ANAM = the max seconds, not a phase
                if (a.TimerStage >= 0)
                {
                    var sc = new List<byte>();
                    WriteU16(sc, (ushort)a.TimerStage);
                    WriteField(data, Sig("SCQS"), sc); // omitted when no stage is set
                }
                var th = new List<byte>();
                WriteFloat(th, a.TimerMinSeconds);
                WriteField(data, Sig("TNAM"), th); // minimum seconds
                continue;
            }
            WriteField(data, Sig("SNAM"), U32Bytes(a.StartPhase));
            WriteField(data, Sig("ENAM"), U32Bytes(a.EndPhase));
            ushort typeCode = a.Type;
            // Any type other than 1, 2 or 3 falls through to the DATA topic field.
            switch (typeCode)
            {
                case 1: // Package
                    WriteField(data, Sig("PNAM"), U32Bytes(a.PackageFormId));
                    break;
                case 3: // DTGT (target alias) + ESCE/ESCS choice pairs
                    WriteField(data, Sig("DTGT"), U32Bytes((uint)a.DialogueTarget));
                    foreach (var (escape, cue) in a.Choices)
                    {
                        WriteField(data, Sig("ESCE"), U32Bytes(escape));
                        WriteField(data, Sig("ESCS"), U32Bytes(cue));
                    }
                    break;
                default: // Dialogue — DATA = topic FormID
                    WriteField(data, Sig("DATA"), U32Bytes(a.TopicFormId));
                    // A radio action's audio/model path follows its topic.
                    if (typeCode == 6 && !string.IsNullOrEmpty(a.AudioModelPath))
                        WriteField(data, Sig("MODL"), ZString(a.AudioModelPath));
                    break;
            }
        }
        return data.ToArray();
    }

    private static byte[] U16Bytes(ushort v)
    {
        var b = new List<byte>(2);
        WriteU16(b, v);
        return b.ToArray();
    }

    private static byte[] U32Bytes(uint v)
    {
        var b = new List<byte>(4);
        WriteU32(b, v);
        return b.ToArray();
    }

    /// <summary>New CELL body: EDID, DATA (interior flag), and XCLC grid for an exterior cell.</summary>
    private byte[] BuildNewCellBody()
    {
        var data = new List<byte>();
        WriteField(data, EDID, ZString(NewCellEditorId));
        var cellDataField = new List<byte>();
        // DATA is 1 for an interior cell and 0 for an exterior one.
        WriteU16(cellDataField, (ushort)(NewCellIsInterior ? 1 : 0));
        WriteField(data, DATA, cellDataField);
        if (!NewCellIsInterior)
        {
            var xclc = new List<byte>();
            // Negative grid coordinates are written in two's complement.
            WriteU32(xclc, (uint)CellGridX);
            WriteU32(xclc, (uint)CellGridY);
            WriteU32(xclc, 0);
            WriteField(data, Sig("XCLC"), xclc);
        }
        return data.ToArray();
    }

    /// <summary>
    /// New WRLD body: EDID, FULL, DATA, DNAM land/water heights, WCTR center,
    /// MNAM map data, ONAM map offset, NAM0/NAM9 object bounds.
    /// </summary>
    public static byte[] BuildWorldspaceBody(string editorId, string name, float defaultLandHeight = -2048f, float defaultWaterHeight = 0f)
    {
        var data = new List<byte>();
        WriteField(data, EDID, ZString(editorId));
        // FULL falls back to the editor ID when no name is given.
        WriteField(data, Sig("FULL"), ZString(name ?? editorId));
        WriteField(data, DATA, new List<byte> { 0 });
        var dnam = new List<byte>();
        WriteFloat(dnam, defaultLandHeight);
        WriteFloat(dnam, defaultWaterHeight);
        WriteField(data, Sig("DNAM"), dnam);
        var wctr = new List<byte>();
        WriteU16(wctr, 0);
        WriteU16(wctr, 0);
        WriteField(data, Sig("WCTR"), wctr);
        var mnam = new List<byte>();
        WriteU32(mnam, 512);
        WriteU32(mnam, 512);
        WriteU16(mnam, 0xFFE0);
        WriteU16(mnam, 32);
        WriteU16(mnam, 32);
        WriteU16(mnam, 0xFFE0);
        WriteField(data, Sig("MNAM"), mnam);
        var onam = new List<byte>();
        WriteFloat(onam, 1f);
        WriteFloat(onam, 0f);
        WriteFloat(onam, 0f);
        WriteFloat(onam, 0f);
        WriteField(data, Sig("ONAM"), onam);
        var nam0 = new List<byte>();
        WriteFloat(nam0, -134217728f);
        WriteFloat(nam0, -134217728f);
        WriteField(data, Sig("NAM0"), nam0);
        var nam9 = new List<byte>();
        WriteFloat(nam9, 134217728f);
        WriteFloat(nam9, 134217728f);
        WriteField(data, Sig("NAM9"), nam9);
        return data.ToArray();
    }

    /// <summary>New LAYR body: EDID, [PNAM parent layer], [XCLP color when <paramref name="colorRgb"/> is not negative].</summary>
    public static byte[] BuildLayerBody(string editorId, uint parentLayerFormId = 0, int colorRgb = -1)
    {
        var data = new List<byte>();
        WriteField(data, EDID, ZString(editorId ?? "NewLayer"));
        if (parentLayerFormId != 0)
        {
            var pnam = new List<byte>();
            WriteU32(pnam, parentLayerFormId);
            WriteField(data, Sig("PNAM"), pnam);
        }
        if (colorRgb >= 0)
            WriteField(data, Sig("XCLP"), new List<byte> { (byte)(colorRgb >> 16), (byte)(colorRgb >> 8), (byte)colorRgb, 255 });
        return data.ToArray();
    }

    private List<byte> BuildTes4(uint numRecords, uint nextObjectId)
    {
        var tes = new List<byte>();

        var hedr = new List<byte>();
        WriteFloat(hedr, HeaderVersion);
        WriteU32(hedr, numRecords);
        WriteU32(hedr, nextObjectId);
        WriteField(tes, HEDR, hedr);

        if (!string.IsNullOrEmpty(Author))
            WriteField(tes, CNAM, ZString(Author));
        if (!string.IsNullOrEmpty(Description))
            WriteField(tes, SNAM, ZString(Description));

        // Masters are written in list order. Their position is the master index in the top byte of
        // any FormID that refers to them.
        foreach (var (name, size) in Masters)
        {
            WriteField(tes, MAST, ZString(name));
            var dataPayload = new List<byte>();
            WriteU64(dataPayload, size);
            WriteField(tes, DATA, dataPayload);
        }

        uint tesFlags = 0;
        if (IsMasterFlag) tesFlags |= RecordFlagMaster;
        if (Localized) tesFlags |= RecordFlagLocalized;

        // The TES4 form version follows the CELL form version, at least 1.
        return WriteRecord(TES4, 0, tesFlags, (ushort)MathF.Max(1f, CellFormVersion), tes);
    }

    private byte[] BuildRefrData(PlacedRef r)
    {
        // The comparison is ordinal and case-sensitive; only "ACHR" gets XLCM.
        bool isAchr = string.Equals(r.Signature, "ACHR", StringComparison.Ordinal);

        var p = new List<byte>();
        if (!string.IsNullOrEmpty(r.EditorId))
            WriteField(p, EDID, ZString(r.EditorId));
        var name = new List<byte>();
        WriteU32(name, r.BaseFormId);
        WriteField(p, NAME, name);
        // XLCM — level modifier, ACHR only.
        if (isAchr)
        {
            var lvlm = new List<byte>();
            WriteU32(lvlm, (uint)r.LevelModifier);
            WriteField(p, XLCM, lvlm);
        }
        if (r.LayerFormId != 0)
        {
            var xlyr = new List<byte>();
            WriteU32(xlyr, r.LayerFormId);
            WriteField(p, XLYR, xlyr);
        }
        // XSCL is written only for a positive scale that differs from 1 by more than 1e-6. Zero,
        // negative or near-1 scales leave it out.
        if (MathF.Abs(r.Scale - 1f) > 0.000001f && r.Scale > 0f)
        {
            var s = new List<byte>(); WriteFloat(s, r.Scale); WriteField(p, XSCL, s);
        }
        var xy = new List<byte>();
        WriteFloat(xy, r.Position.X);
        WriteFloat(xy, r.Position.Y);
        WriteFloat(xy, r.Position.Z);
        WriteFloat(xy, r.RotationRadians.X);
        WriteFloat(xy, r.RotationRadians.Y);
        WriteFloat(xy, r.RotationRadians.Z);
        // DATA is 24 bytes: position X, Y, Z, then rotation X, Y, Z in radians.
        WriteField(p, DATA, xy);
        return p.ToArray();
    }

    /// <summary>Builds a complete little-endian record: 4-char sig, data length, flags, formid, 4-byte timestamp, 2-byte form version, 2-byte version control info.</summary>
    private static List<byte> WriteRecord(uint type, uint formId, uint flags, ushort formVersion, IReadOnlyList<byte> data)
    {
        var list = new List<byte>(24 + data.Count);
        WriteU32(list, type);
        // The record size excludes the 24-byte header; only the body is counted.
        WriteU32(list, (uint)data.Count);
        WriteU32(list, flags);
        WriteU32(list, formId);
        WriteU32(list, 0);                // timestamp/unknown
        WriteU16(list, formVersion);
        WriteU16(list, 0);                // version control info — unused
        list.AddRange(data);
        return list;
    }

    /// <summary>
    /// Builds a complete GRUP: signature, size, label, group type, timestamp,
    /// form version. The size field covers the full group byte count (24-byte
    /// header plus every child record and sub-group nested inside).
    /// </summary>
    private static List<byte> WriteGroup(uint groupType, uint label, ushort formVersion, IReadOnlyList<byte> children)
    {
        var list = new List<byte>(24 + children.Count);
        WriteU32(list, GRUP);
        // The group size includes its 24-byte header. A group holding one record with a 10-byte
        // body is 24 + 24 + 10 = 58.
        WriteU32(list, (uint)(24 + children.Count));
        WriteU32(list, label);
        WriteU32(list, groupType);
        WriteU32(list, 0);                // timestamp/unknown
        WriteU16(list, formVersion);
        WriteU16(list, 0);                // version control info — unused
        list.AddRange(children);
        return list;
    }

    private static void WriteField(List<byte> b, uint type, IReadOnlyList<byte> data)
    {
        // A field body is capped at 65535 bytes by its 16-bit length; anything larger throws
        // rather than being cut.
        if (data.Count > 0xFFFF)
            throw new NotSupportedException("Fields larger than 0xFFFF (XXXX escape) are not supported by the Mod Builder writer.");
        WriteU32(b, type);
        WriteU16(b, (ushort)data.Count);
        b.AddRange(data);
    }

    /// <summary>
    /// All integers are written little-endian, low byte first.
    /// </summary>
    private static void WriteU16(List<byte> b, ushort v) { b.Add((byte)v); b.Add((byte)(v >> 8)); }
    private static void WriteU32(List<byte> b, uint v) { b.Add((byte)v); b.Add((byte)(v >> 8)); b.Add((byte)(v >> 16)); b.Add((byte)(v >> 24)); }
    private static void WriteU64(List<byte> b, ulong v) { for (int i = 0; i < 8; i++) b.Add((byte)(v >> (8 * i))); }
    /// <summary>
    /// The float is written as its IEEE 754 bit pattern, little-endian.
    /// </summary>
    private static void WriteFloat(List<byte> b, float v) => WriteU32(b, BitConverter.SingleToUInt32Bits(v));

    private static byte[] ZString(string s)
    {
        // A zero terminator is appended; null gives a single zero byte.
        var raw = Encoding.UTF8.GetBytes(s ?? "");
        var outgoing = new byte[raw.Length + 1];
        Array.Copy(raw, outgoing, raw.Length);
        return outgoing;
    }
}
