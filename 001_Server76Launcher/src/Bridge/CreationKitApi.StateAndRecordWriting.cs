using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Runtime.InteropServices.JavaScript;
using System.Runtime.Versioning;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic;
using Server76.Logic.Papyrus.Source;
using Photino.NET;

namespace Server76.Launcher.Bridge;

public partial class CreationKitApi : IBridgeApi
{
    /// <summary>Rebuilds an LVLI/LVLN record body with its leveled-entry group swapped for
    /// <paramref name="entries"/>. The new LLCT+LVLO block is written where the first entry
    /// subrecord sat (or at the end when there was none); other subrecords are carried over,
    /// and CTDA subrecords that follow the replaced block are dropped.</summary>
    private static byte[] RebuildLeveledEntries(byte[] body, IList<LvlEntryDto> entries)
    {
        var outb = new List<byte>();
        // Every subrecord is written as a 4-byte signature, a 2-byte length, then the payload. So
        // a one-byte LLCT payload takes 7 bytes, and a 12-byte LVLO payload takes 18.
        void Emit(uint type, byte[] data) { outb.AddRange(BitConverter.GetBytes(type)); outb.AddRange(BitConverter.GetBytes((ushort)data.Length)); outb.AddRange(data); }
        void EmitBlock()
        {
            // LLCT count first, then one LVLO per entry with a non-zero reference.
            var live = entries.Where(en => TryHex(en.Reference, out var f) && f != 0).ToList();
            // The count is a single byte, so it saturates at 255 even though every live entry
            // still gets its own LVLO below.
            Emit(Sig4("LLCT"), [(byte)Math.Min(live.Count, 255)]);
            foreach (var en in live)
            {
                // The earlier filter already proved this parses, so r holds the non-zero
                // reference.
                TryHex(en.Reference, out var r);
                // Level and count are clamped to the 16-bit range and chance-none to 0..100 before
                // packing. For example, a level of 70000 is written as 65535 and a chance-none of
                // -5 as 0.
                Emit(Sig4("LVLO"), PluginWriter.LeveledEntryBytes((ushort)Math.Clamp(en.Level, 0, 65535), r,
                    (ushort)Math.Clamp(en.Count, 0, 65535), (byte)Math.Clamp(en.ChanceNone, 0, 100)));
            }
        }

        var replaced = false;
        // A null body is read as empty, so the result is just the new leveled block.
        foreach (var sf in EsmReader.ReadFields(body ?? Array.Empty<byte>()))
        {
            var entryField = LeveledEntryTags.Contains(sf.Tag);
            // CTDA subrecords after the replaced block are dropped with it.
            var afterCoed = replaced && sf.Tag == "CTDA";
            // Every tag in LeveledEntryTags is consumed, and only the first one triggers the new
            // block. Non-entry subrecords that sit between old entries are still emitted, after
            // the new block.
            if (entryField) { if (!replaced) { EmitBlock(); replaced = true; } }
            else if (!afterCoed) Emit(sf.Type, sf.Data);
        }
        // A record that carried no cluster at all still gets entries appended at its end.
        if (!replaced) EmitBlock();
        // The caller gets a fresh array, and the input body is not modified.
        return [.. outb];
    }

    /// <summary>
    /// Packs the first four characters into a little-endian uint with the first character in the
    /// low byte. So "ABCD" becomes 0x44434241. The tag must have at least four characters.
    /// </summary>
    private static uint Sig4(string tag) => tag[0] | ((uint)tag[1] << 8) | ((uint)tag[2] << 16) | ((uint)tag[3] << 24);

    /// <summary>Rebuilds a record body with every occurrence of <paramref name="tag"/> swapped
    /// for <paramref name="newEntries"/>; the swap happens at the position of the first
    /// occurrence (so subrecord ordering is preserved) and the rest are dropped.</summary>
    private static byte[] ReplaceRepeatedField(byte[] body, string tag, IList<byte[]> newEntries)
    {
        // This uses the same packing as Sig4, so the new entries carry the signature the reader
        // reports for this tag.
        var sig = tag[0] | ((uint)tag[1] << 8) | ((uint)tag[2] << 16) | ((uint)tag[3] << 24);
        var outb = new List<byte>();
        void Emit(uint type, byte[] data) { outb.AddRange(BitConverter.GetBytes(type)); outb.AddRange(BitConverter.GetBytes((ushort)data.Length)); outb.AddRange(data); }
        var replaced = false;
        foreach (var sf in EsmReader.ReadFields(body ?? Array.Empty<byte>()))
        {
            // All occurrences of the tag are skipped, and the full replacement list goes in at the
            // first one. An empty list therefore removes the field entirely.
            if (sf.Tag == tag) { if (!replaced) { foreach (var e in newEntries) Emit(sig, e); replaced = true; } continue; }
            Emit(sf.Type, sf.Data);
        }
        // If the tag never occurred, the new entries are appended after all existing subrecords.
        if (!replaced) foreach (var e in newEntries) Emit(sig, e);
        return [.. outb];
    }

    /// <summary>Writer for a file we create: carries the configured masters (except the active
    /// file itself) and starts object ids at the next id the existing active file reserved.</summary>
    private PluginWriter NewObjectWriter(DataConfig cfg, string dir, ushort fv, bool localized)
    {
        // An fv of 0 falls back to 0xB8 for CellFormVersion. Any other value is used as given.
        var writer = new PluginWriter { Author = BuilderAuthor, Localized = localized, IsMasterFlag = cfg.AsEsm,
            HeaderVersion = MasterHeaderVersion(dir, cfg), CellFormVersion = fv == 0 ? (ushort)0xB8 : fv };
        // The active file is never listed as its own master. The name match ignores case.
        foreach (var m in cfg.Masters)
            if (!m.Item1.Equals(cfg.ActiveFile, StringComparison.OrdinalIgnoreCase)) writer.Masters.Add(m);
        // New object ids continue from the id the existing active file reserved, so they do not
        // reuse ids it already handed out.
        writer.FirstObjectId = NextObjectIdForActive(dir, cfg.ActiveFile);
        return writer;
    }

    /// <summary>The HEDR NextObjectId an existing active file reserved (2048 when creating
    /// new); a file that won't parse falls back to 2048.</summary>
    internal static uint NextObjectIdForActive(string dir, string activeFile)
    {
        // Any failure to read or parse the existing file is swallowed, and the default of 2048 is
        // used.
        try
        {
            var f = Path.Combine(dir, activeFile);
            if (File.Exists(f))
            {
                var h = EsmReader.ReadHeaderOnly(f);
                // A header that is missing, or reserves an id below 2048, falls back to 2048
                // rather than starting lower.
                if (h != null && h.NextObjectId >= 2048u) return h.NextObjectId;
            }
        }
        catch { }
        return 2048u;
    }

    /// <summary>Everything each object-save endpoint does after it builds its writer: build
    /// the whole document, refuse a clobber (a file the Mod Builder did not create), write,
    /// and report the receipt.</summary>
    private (bool ok, string? path, int size, string? error) BuildAndWrite(PluginWriter writer, DataConfig cfg, string dir)
    {
        byte[] bytes;
        // The build runs before the ownership check, so a build failure is reported even when the
        // target would be refused.
        try { bytes = writer.Build(); }
        catch (Exception e) { return (false, null, 0, "Failed to build plugin: " + e.Message); }
        var path = Path.Combine(dir, cfg.ActiveFile);
        // A path that does not exist yet is always written. An existing file is written only when
        // IsBuilderPlugin accepts it.
        if (File.Exists(path) && !IsBuilderPlugin(path))
            return (false, null, 0, $"'{cfg.ActiveFile}' exists and was not created by the Mod Builder. Pick another active file in the Data dialog.");
        try { WritePluginBytes(path, bytes); }
        catch (Exception e) { return (false, null, 0, "Could not write plugin: " + e.Message); }
        // The size reported is the built byte count that was handed to WritePluginBytes.
        return (true, path, bytes.Length, null);
    }

    /// <summary>Re-parses the saved bytes and looks up the written record; reports its field
    /// count, that it is missing, or the reader's error.</summary>
    private static string VerifyObjectRoundTrip(byte[] bytes, string sig, uint formId)
    {
        try
        {
            // This parses the bytes just built rather than the file on disk, so it checks the
            // writer's output itself.
            var tree = new EsmReader(bytes).BuildTree();
            // Only the first non-group record matching both signature and FormId is checked.
            // Duplicates are not reported.
            var rec = CellVisualPlanBuilder.EnumerateRecords(tree)
                .FirstOrDefault(n => !n.IsGroup && n.Tag == sig && n.FormId == formId);
            // Every outcome, including a reader exception, comes back as a message string, so this
            // method never throws to its caller.
            if (rec == null) return sig + " MISSING";
            var fields = EsmReader.ReadFields(rec.GetData());
            return $"{sig} re-parsed ({fields.Count()} fields).";
        }
        catch (Exception e) { return "reader rejected the output: " + e.Message; }
    }

    private static List<uint> DecodeKeywords(byte[] body)
    {
        var kwda = FindFieldData(body, "KWDA");
        var outb = new List<uint>();
        // KWDA is read as consecutive 4-byte FormIDs, and trailing bytes short of four are
        // ignored. A 10-byte field yields 2 ids, and a missing KWDA yields an empty list.
        if (kwda != null) for (var i = 0; i + 4 <= kwda.Length; i += 4) outb.Add(BitConverter.ToUInt32(kwda, i));
        return outb;
    }

    /// <summary>
    /// This appends the terminating zero byte, so "Iron" becomes 5 bytes. Encoding.ASCII writes
    /// each non-ASCII character as '?'.
    /// </summary>
    private static byte[] Zstr(string s) => System.Text.Encoding.ASCII.GetBytes(s + "\0");

    // =============== Creation Kit–style object/record editing ===============

    /// <summary>Record header flags for a rebuilt record: the edited flags (or the original
    /// ones) with the Compressed bit cleared.</summary>
    private static uint HeaderFlagsFor(ObjectEditDto? e, uint originalFlags)
        => (uint)(e?.HeaderFlags ?? originalFlags) & 0xFFFBFFFF;

    /// <summary>
    /// The Put helpers silently skip writes that would fall outside the buffer. A 4-byte put at
    /// offset 5 of an 8-byte array changes nothing.
    /// </summary>
    private static void PutU32(byte[] b, int off, uint v) { if (off >= 0 && off + 4 <= b.Length) BitConverter.GetBytes(v).CopyTo(b, off); }
    private static void PutI32(byte[] b, int off, int v) { if (off >= 0 && off + 4 <= b.Length) BitConverter.GetBytes(v).CopyTo(b, off); }
    private static void PutF32(byte[] b, int off, float v) { if (off >= 0 && off + 4 <= b.Length) BitConverter.GetBytes(v).CopyTo(b, off); }
    private static void PutU16(byte[] b, int off, ushort v) { if (off >= 0 && off + 2 <= b.Length) BitConverter.GetBytes(v).CopyTo(b, off); }

    private readonly object _editSync = new();
    private readonly List<PluginWriter.PlacedRef> _placements = new();
    private readonly Dictionary<uint, PluginWriter.PlacedRef> _placedBySynthetic = new();
    private readonly Dictionary<uint, MovableRef> _movable = new();
    private readonly PapyrusSourceDocuments fragmentSources = new([]);

    public CreationKitApi()
    {
    }

    /// <summary>Category tabs in the Creation Kit's own object-tree order, mapped to the
    /// record signatures each one holds.</summary>
    private static readonly (string Name, string[] Sigs)[] CategoryMap =
    {
        ("Actors", ["NPC_", "LVLN", "LVPC"]),
        ("Items", ["AMMO", "ARMO", "ARMA", "BOOK", "CMPO", "COBJ", "CONT", "INGR", "KEYM", "LVLI", "MISC", "NOTE", "OMOD", "OTFT", "WEAP", "PACH", "LGDI", "CNCY", "RESO", "PKIN", "LVLP"]),
        ("Magic", ["ALCH", "ENCH", "MGEF", "PERK", "SPEL"]),
        ("Character", ["AACT", "ASTP", "AVIF", "BPTD", "CLAS", "CSTY", "DFOB", "DMGT", "EQUP", "FACT", "HDPT", "IDLE", "IDLM", "MOVT", "PACK", "RACE", "RELA", "VTYP"]),
        ("Story / Quest", ["QUST", "DIAL", "INFO", "SCSN", "SCCO", "SMBN", "SMEN", "SMQN"]),
        ("Audio", ["AECH", "ASPC", "FSTP", "FSTS", "KSSM", "MUSC", "MUST", "REVB", "SECH", "SNCT", "SNDR", "SOPM", "SOUN", "STAG"]),
        ("Special Effects", ["CAMS", "DEBR", "EFSH", "EXPL", "HAZD", "IMAD", "IPCT", "IPDS", "LENS", "MATT", "PROJ", "RFCT", "SPGD"]),
        ("World Objects", ["ACTI", "BNDS", "DOOR", "FLOR", "FURN", "GCVR", "GRAS", "LIGH", "MSTT", "SCOL", "STAT", "TACT", "TERM", "TREE"]),
        ("World Data", ["CELL", "CLMT", "IMGS", "LCRT", "LCTN", "LGTM", "LTEX", "NAVI", "REGN", "VOLI", "WRLD", "WTHR"]),
    };

    /// <summary>ACBS/template trait flag names by bit, exact CK "Traits" checkbox set.</summary>
    private static readonly (int Bit, string Name)[] AcbsTraits =
        [(0, "Female"), (1, "Essential"), (2, "Is CharGen Face Preset"), (3, "Respawn"),
         (4, "Auto-calc stats"), (5, "Unique"), (6, "Doesn't affect stealth meter"),
         (8, "Has Actor Sounds"), (11, "Protected"), (26, "Spawns Dead"), (27, "Player Protected")];

    /// <summary>Signatures with a modeled Creation Kit record page.</summary>
    private static readonly HashSet<string> ObjectEditSigs = new(StringComparer.Ordinal)
        {"WEAP", "ARMO", "AMMO", "ALCH", "MISC", "OMOD", "CONT", "LVLI", "LVLN", "COBJ", "PACK",
         "FLST", "GLOB", "FACT", "SMQN", "SMEN", "SMBN", "KYWD", "OTFT", "MESG", "PERK", "BOOK", "NOTE", "TERM",
         "ENCH", "SPEL", "MGEF", "LIGH", "IDLM", "FURN", "EXPL", "HAZD", "SOUN", "MUSC", "LCRT",
         "CSTY", "PROJ", "SNDR", "LCTN", "GMST", "HDPT", "RACE", "ACTI", "DOOR", "STAT", "TACT", "FLOR",
         "KEYM", "INGR", "CMPO", "TXST", "MSWP"};

    /// <summary>Signatures whose subrecord layout carries a CTDA condition stack.</summary>
    private static readonly HashSet<string> ConditionEditSigs = new(StringComparer.Ordinal) { "SMQN", "SMEN", "SMBN", "PERK", "PACK", "SCEN", "INFO", "QUST" };

    /// <summary>TERM sub-blocks the body-text editor owns: the BSIZ page count and its BTXT
    /// pages.</summary>
    private static readonly HashSet<string> TermBodyTags = new(StringComparer.Ordinal) { "BSIZ", "BTXT" };

    /// <summary>TERM menu-item subrecords the menu editor owns.</summary>
    private static readonly HashSet<string> TermMenuTags = new(StringComparer.Ordinal) { "ISIZ", "ITXT", "RNAM", "ANAM", "ITID", "UNAM", "VNAM", "TNAM" };

    /// <summary>Subrecords the story-quest editor owns.</summary>
    private static readonly HashSet<string> StoryQuestTags = new(StringComparer.Ordinal) { "QNAM", "NNAM", "FNAM", "RNAM", "UNAM" };

    /// <summary>Leveled-list entry subrecords: the whole group is rebuilt on save.</summary>
    private static readonly HashSet<string> LeveledEntryTags = new(StringComparer.Ordinal)
        { "LLCT", "LVLO", "COED", "LVOV", "LVOC", "LVOT", "LVIV", "LVIG", "LVLV", "LVOG", "LVLT" };

    private sealed class DataConfig
    {
        /// <summary>
        /// This is joined with the data directory to form the path that is read and written.
        /// </summary>
        public string ActiveFile;
        /// <summary>
        /// This becomes the writer's IsMasterFlag.
        /// </summary>
        public bool AsEsm;
        /// <summary>
        /// The active file is filtered out of this list when a writer is built.
        /// </summary>
        public readonly List<(string Name, ulong Size)> Masters = new();
    }

    private sealed class CellEdit
    {
        public uint FormId;
        public byte[] Data;
        public uint Flags;
        public ushort FormVersion;
        public bool Localized;
        public string Label;
        public bool NewCell;
        public string NewEditorId;
        public uint WorldFormId;
        public byte[] WorldData;
        public int GridX;
        public int GridY;
    }

    private sealed class MovableRef
    {
        public uint FormId;
        public string Signature;
        public byte[] Body;
        public uint ChildGroupType;
        public System.Numerics.Vector3 Position;
        public System.Numerics.Vector3 RotationRad;
        public float Scale;
        public bool Moved;
    }

    private sealed class ConditionEdit
    {
        public byte Type;
        public float Comparison;
        public ushort Function;
        public uint Param1;
        public int RunOn;
    }

    private sealed class DialogLineEdit
    {
        public string Text;
        public uint Emotion;
        public string Notes;
        public ushort Flags;
        public string AudioPath;
        public string VoiceType;
        public uint SpeakerIdle;        // Speaker Animation (IDLE FormID)
        public uint ListenerIdle;       // Listener Animation (IDLE FormID)
        public string BeginFragment;
        public string EndFragment;
        public int CamTargetAlias = -1;     // -1 = no alias
        public int CamLocAlias = -1;        // -1 = no alias
        public readonly List<ConditionEdit> Conditions = new();
    }

    private sealed class DialogTopicEdit
    {
        public string EditorId;
        public string SubtypeCode = "CUST";            // Topic subtype code
        public readonly List<DialogLineEdit> Lines = new();
    }

    private sealed class QuestEdit
    {
        public string EditorId, Name;
        public byte Priority, QuestType;
        public ushort Flags;
        public int? SourceQuestNodeId;     // non-null: seed from that node's live subrecords
        public byte[]? OriginalVmad;       // original VMAD preserved verbatim
        public uint OriginalFormId;
        public readonly List<PluginWriter.QuestStage> Stages = new();
        public readonly List<PluginWriter.QuestObjective> Objectives = new();
        public readonly List<PluginWriter.QuestAlias> Aliases = new();
        public readonly List<SceneEdit> Scenes = new();
        public readonly List<DialogTopicEdit> Topics = new();
    }

    /// <summary>One scene's authored payload: phases, actions and actor aliases.</summary>
    private sealed class SceneEdit
    {
        public string EditorId;
        public string BeginFragment;
        public string EndFragment;
        public readonly List<string> Phases = new();       // phase index = position
        public readonly List<SceneActionEdit> Actions = new();
        public readonly List<uint> ActorAliasIds = new();
    }

    private sealed class SceneActionEdit
    {
        public int Type;
        public string Name;
        public int ActorAliasId;
        public uint StartPhase, EndPhase;
        public uint PackageFormId;
        public float TimerMin, TimerMax;
        public int TopicIndex = -1;        // -1 = none
        /// <summary>
        /// -1 means none for both.
        /// </summary>
        public int TimerStage = -1, DialogueTarget = -1;
        public string AudioModelPath;
        public readonly List<(uint Topic, int Exit)> Choices = new();
    }

    /// <summary>Scene choice: the topic index and the phase to exit to.</summary>
    public sealed class SceneChoiceDto { public int TopicIndex { get; set; } = -1; public int Exit { get; set; } }

    public sealed class SceneActionDto
    {
        public int Type { get; set; }
        public string? Name { get; set; }
        public int ActorAliasId { get; set; } = -1;
        public int StartPhase { get; set; }
        public int EndPhase { get; set; }
        public string? PackageFormId { get; set; }
        public float TimerMin { get; set; }
        public float TimerMax { get; set; }
        public int TopicIndex { get; set; } = -1;
        public int TimerStage { get; set; } = -1;
        public int DialogueTarget { get; set; } = -1;
        public List<SceneChoiceDto>? Choices { get; set; }
    }

    /// <summary>Actor faction membership: faction and rank.</summary>
    public sealed class ActorFactionDto { public string? Faction { get; set; } public int Rank { get; set; } }
    /// <summary>Actor inventory entry: item and count.</summary>
    public sealed class ActorInvDto { public string? Item { get; set; } public int Count { get; set; } }

    /// <summary>Actor perk: perk and rank.</summary>
    public sealed class ActorPerkDto { public string? Perk { get; set; } public int Rank { get; set; } }
    public sealed partial class ObjectEditDto
    {
        public int? Value { get; set; }
        public float? Weight { get; set; }
        public int? BaseDamage { get; set; }
        public float? Speed { get; set; }
        public float? Reach { get; set; }
        /// <summary>Weapon Min Range/Max Range.</summary>
        public float? MinRange { get; set; }
        public float? MaxRange { get; set; }
        /// <summary>Weapon flag bits.</summary>
        public long? WeaponFlags { get; set; }
        public float? CritMult { get; set; }
        public float? CritCharge { get; set; }
        public string? CritEffect { get; set; }
        public int? ArmorRating { get; set; }
        public List<ResistanceDto>? Resistances { get; set; }
        public float? Damage { get; set; }
        public long? AidFlags { get; set; }
        public string? Addiction { get; set; }
        public int? Priority { get; set; }
        /// <summary>LVLI/LVLN chance "none" (0..100).</summary>
        public int? ChanceNone { get; set; }
        /// <summary>LVLF flags byte: 1 Calculate from All Levels &lt;= PC, 2 Calculate for each
        /// item in count, 4 Use All. Independent checkboxes.</summary>
        public long? LvlFlags { get; set; }
        /// <summary>Leveled-list entries.</summary>
        public List<LvlEntryDto>? LeveledEntries { get; set; }
        /// <summary>COBJ crafting: created object and count, workbench keyword, components.</summary>
        public string? CreatedObject { get; set; }
        public int? CreatedCount { get; set; }
        public string? WorkbenchKeyword { get; set; }
        public List<CobjComponentDto>? Components { get; set; }
        /// <summary>PACK package data.</summary>
        public long? PackageFlags { get; set; }
        public int? PackageType { get; set; }
        public int? InterruptOverride { get; set; }
        /// <summary>Preferred Speed.</summary>
        public int? PreferredSpeed { get; set; }
        public long? InterruptFlags { get; set; }
        /// <summary>Package combat style, owner quest and schedule.</summary>
        public string? CombatStyle { get; set; }
        public string? OwnerQuest { get; set; }
        public int? SchedMonth { get; set; }
        public int? SchedDay { get; set; }
        public int? SchedHour { get; set; }
        public int? SchedMinute { get; set; }
        public int? SchedDuration { get; set; }
        /// <summary>FLST member FormIDs, as hex strings.</summary>
        public List<string>? FormListIds { get; set; }
        public string? GlobalType { get; set; }
        public float? GlobalValue { get; set; }
        /// <summary>FACT flags and relations.</summary>
        public long? FactionFlags { get; set; }
        public List<FactionRelationDto>? Relations { get; set; }
        /// <summary>Story-manager node fields; Parent/Sibling are hex FormIDs.</summary>
        public string? StoryParent { get; set; }
        public long? StoryNodeFlags { get; set; }
        public long? StoryQuestFlags { get; set; }
        public int? MaxConcurrent { get; set; }
        public int? NumToRun { get; set; }
        public List<StoryQuestDto>? StoryQuests { get; set; }
        public string? StorySibling { get; set; }
        public string? EventType { get; set; }
        /// <summary>KYWD color.</summary>
        public string? KeywordColor { get; set; }
        /// <summary>OTFT items.</summary>
        public List<string>? OutfitItems { get; set; }
        /// <summary>MESG flags and display time.</summary>
        public long? MessageFlags { get; set; }
        public int? DisplayTime { get; set; }
        /// <summary>MESG button texts, one per button.</summary>
        public List<string>? ButtonTexts { get; set; }
        /// <summary>PERK data fields.</summary>
        public bool? PerkTrait { get; set; }
        public int? PerkLevel { get; set; }
        public int? PerkNumRanks { get; set; }
        public bool? PerkPlayable { get; set; }
        public bool? PerkHidden { get; set; }
        /// <summary>CONT items.</summary>
        public List<ContItemDto>? Items { get; set; }
        /// <summary>CONT open/close/take-all sounds.</summary>
        public string? OpenSound { get; set; }
        public string? CloseSound { get; set; }
        public string? TakeAllSound { get; set; }
        /// <summary>BOOK type, what it teaches and its body text.</summary>
        public int? BookType { get; set; }
        public string? Teaches { get; set; }
        public string? BookText { get; set; }
        /// <summary>NOTE type and attachment.</summary>
        public int? NoteType { get; set; }
        public string? NoteAttached { get; set; }
        public string? ProgramFile { get; set; }
        /// <summary>TERM header, welcome text, flags and related quest.</summary>
        public string? Header { get; set; }
        public string? Welcome { get; set; }
        public long? TermFlags { get; set; }
        public string? TermQuest { get; set; }
        /// <summary>TERM body pages.</summary>
        public List<string>? BodyPages { get; set; }
        /// <summary>TERM menu items.</summary>
        public List<TermMenuItemDto>? MenuItems { get; set; }
        /// <summary>ENCH cost, cast type, amount, target type, type and charge time.</summary>
        public int? EnchCost { get; set; }
        public int? EnchCastType { get; set; }
        public int? EnchAmount { get; set; }
        public int? EnchTargetType { get; set; }
        public int? EnchType { get; set; }
        public float? EnchChargeTime { get; set; }
        /// <summary>SPEL cost, type, charge time and cast type.</summary>
        public int? SpellCost { get; set; }
        public int? SpellType { get; set; }
        public float? SpellChargeTime { get; set; }
        public int? SpellCastType { get; set; }
    }
}
