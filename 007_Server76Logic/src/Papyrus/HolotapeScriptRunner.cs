using System.Collections.Concurrent;
using System.Diagnostics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Raw;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus;

/// <summary>
/// Plays a holotape for a session: dispatches the tape's own NOTE scripts, then applies
/// the quest rows indexed from DefaultStartQuestOnHolotapeEvent (on play) and
/// DefaultQuestAddMapMarkerOnHolotapeEnd (on end) to the session's active actor.
/// </summary>
public static class HolotapeScriptRunner
{
    /// <summary>
    /// Guards the one-time index build; indexed is checked once before taking the lock and again
    /// inside it.
    /// </summary>
    private static readonly object indexLock = new();
    private static bool indexed = false;

    /// <summary>One DefaultStartQuestOnHolotapeEvent row: holotape ->
    /// session actor ActorValue setters and an optional story-event fire.</summary>
    public sealed class ListenAction
    {
        /// <summary>
        /// Source quest, used only in log lines.
        /// </summary>
        public uint QuestFormId;
        /// <summary>
        /// 0 means this slot sets nothing; Set skips it.
        /// </summary>
        public uint ActorValue;
        public float NewValue;
        public uint ActorValue2;
        public float NewValue2;
        /// <summary>
        /// 0 means the row sends no story event.
        /// </summary>
        public uint StoryEventKeyword;
        public float StoryEventValue;
    }

    /// <summary>Holotape formid -> rows from DefaultStartQuestOnHolotapeEvent VMAD structs.</summary>
    private static Dictionary<uint, List<ListenAction>> onListen = new();
    /// <summary>Holotape formid -> map-marker formids from DefaultQuestAddMapMarkerOnHolotapeEnd rows.</summary>
    private static Dictionary<uint, List<uint>> onEndMapMarkers = new();
    /// <summary>Script host object per holotape NOTE.</summary>
    private static readonly ConcurrentDictionary<uint, TesObject> noteScriptHosts = new();

    /// <summary>
    /// Both names are matched against VMAD script names ignoring case.
    /// </summary>
    private const string StartQuestScript = "DefaultStartQuestOnHolotapeEvent";
    private const string AddMapMarkerScript = "DefaultQuestAddMapMarkerOnHolotapeEnd";

    /// <summary>
    /// Run the holotape behaviour for one holotape starting or stopping.
    /// </summary>
    public static void Play(WorldStateService world, AccountSession session, uint noteFormId)
        => Run(world, session, noteFormId, true);

    public static void End(WorldStateService world, AccountSession session, uint noteFormId)
        => Run(world, session, noteFormId, false);

    private static void Run(WorldStateService world, AccountSession session,
                            uint noteFormId, bool playing)
    {
        // A null session is allowed here: the NOTE scripts still run, and only the quest rows
        // below are skipped.
        if (world == null || noteFormId == 0) return;

        // Dispatch to the scripts attached to the NOTE itself.
        try
        {
            // A failing NOTE script is logged and does not stop the quest rows below.
            var hostObject = GetNoteScriptHost(world, noteFormId);
            if (hostObject?.VirtualMachine != null && hostObject.VirtualMachine.HasScripts)
            {
                Logging.Write(LogLevel.Trace, "Holotape {0} {1}: dispatching to its NOTE scripts",
                    noteFormId.ToHex(), playing ? "play" : "end");
                hostObject.VirtualMachine.DispatchHolotape(session, playing);
            }
        }
        catch (Exception ex)
        {
            Logging.Write(LogLevel.Error, "HolotapeScriptRunner: NOTE 0x{0:X8} script dispatch failed: {1}", noteFormId, ex.Message);
        }

        // Quest rows indexed by holotape.
        EnsureIndexed(world);
        // The index is built even when there is no actor, so the first call always pays the scan.
        var actor = session?.ActiveActor;
        if (actor == null) return;

        // Listen rows apply only on play and markers only on end; a tape with both does each at
        // its own time.
        if (playing && onListen.TryGetValue(noteFormId, out var actions))
        {
            foreach (var action in actions) ApplyListen(world, actor, noteFormId, action);
        }

        if (!playing && onEndMapMarkers.TryGetValue(noteFormId, out var markers))
        {
            RevealMarkers(world, actor, noteFormId, markers);
        }
    }

    /// <summary>Apply one DefaultStartQuestOnHolotapeEvent row: set up to two actor values
    /// and, when a keyword is given, send a story event.</summary>
    private static void ApplyListen(WorldStateService world, Actor actor, uint noteFormId, ListenAction action)
    {
        void Set(uint avId, float newValue)
        {
            if (avId == 0) return;
            // The flag argument is true only for positive values, and the short cast drops the
            // fraction, e.g. 2.7 gives 2; the default 1 gives true and 1.
            actor.SetActorValue(avId, newValue, newValue > 0f, 0f, 0f, 0f, (short)newValue);
            Logging.Write(LogLevel.Trace, "Holotape {0}: quest 0x{1:X8} sets AV 0x{2:X8} = {3} on {4}",
                noteFormId.ToHex(), action.QuestFormId, avId, newValue, actor.EntityId.ToHex());
        }
        Set(action.ActorValue, action.NewValue);
        Set(action.ActorValue2, action.NewValue2);

        // Only rows that carry a story keyword send a story event.
        if (action.StoryEventKeyword != 0)
        {
            Logging.Write(LogLevel.Trace, "Holotape {0}: quest 0x{1:X8} sends story keyword {2} for {3}",
                noteFormId.ToHex(), action.QuestFormId, action.StoryEventKeyword.ToHex(), actor.EntityId.ToHex());
            // With no StoryManager, the event is skipped silently, after the actor values are
            // already set.
            world.StoryManager?.InvokeScriptEvent(new StoryManagerEventData
            {
                actor = actor,
                keywordID = action.StoryEventKeyword,
                Value1 = action.StoryEventValue
            }, action.StoryEventKeyword);
        }
    }

    /// <summary>Reveal the holotape's map markers for the actor and send the updated
    /// map-marker packet when anything changed.</summary>
    private static void RevealMarkers(WorldStateService world, Actor actor, uint noteFormId, List<uint> markers)
    {
        // The packet goes out only if at least one marker actually changed.
        bool changed = false;
        foreach (var objectId in markers)
        {
            if (objectId == 0) continue;
            // Markers already Visible are skipped, so replaying a tape sends no packet; Visible is
            // added to any other flag value, so flags already granted are kept.
            if (actor.MapMarkers.TryGetValue(objectId, out var flags) && flags.HasFlag(Server76.Common.Common.MapMarkerFlags.Visible))
                continue;
            actor.MapMarkers[objectId] = flags | Server76.Common.Common.MapMarkerFlags.Visible;
            changed = true;
            Logging.Write(LogLevel.Trace, "Holotape {0} end: revealing map marker {1} for {2}",
                noteFormId.ToHex(), objectId.ToHex(), actor.EntityId.ToHex());
        }
        // An actor with no session still gets the flags, but no packet is queued.
        if (changed && actor.Session != null)
        {
            var packet = actor.GetMapMarkers();
            if (packet != null)
                world.QueueService.Queue(actor.Session, packet);
        }
    }

    /// <summary>Host object for one tape's scripts, cached per note.</summary>
    private static TesObject GetNoteScriptHost(WorldStateService world, uint noteFormId)
        => noteScriptHosts.GetOrAdd(noteFormId, id =>
        {
            // One host per note, shared by every session that plays it; GetOrAdd may run this
            // factory more than once under contention and keep only one result.
            var host = new TesObject(id, uint.MaxValue, PoolTypes.SERVER, new List<ComponentType>(), false, null) { ReferenceFormID = id };
            host.InitVirtualMachine();
            return host;
        });

    /// <summary>Scan QUST entries with a VMAD payload once and index the two holotape
    /// scripts by holotape formid: DefaultStartQuestOnHolotapeEvent rows into
    /// onListen, DefaultQuestAddMapMarkerOnHolotapeEnd rows into onEndMapMarkers.</summary>
    private static void EnsureIndexed(WorldStateService world)
    {
        // Fast path once indexed; the second check inside the lock stops a second scan.
        if (indexed) return;
        lock (indexLock)
        {
            if (indexed) return;
            // Built in local maps and swapped in at the end, so readers never see a half-filled
            // index.
            var byTape = new Dictionary<uint, List<ListenAction>>();
            var markers = new Dictionary<uint, List<uint>>();
            var sw = Stopwatch.StartNew();
            int rows = 0, rowsForIndex = 0;
            try
            {
                // Without an ESM the index stays empty but is still marked done and is never
                // retried.
                var questIds = world.ESM?.GetRawFormIdsByType("QUST") ?? Array.Empty<uint>();
                foreach (var questId in questIds)
                {
                    // Counts QUST records visited, not indexed rows.
                    rows++;
                    byte[] vmad;
                    try { vmad = world.ESM?.GetRawForm(questId)?.Field("VMAD"); }
                    catch { continue; } // unreadable form: index without it
                    if (vmad == null) continue;
                    VmadDocument doc;
                    try { doc = VmadParser.Parse("QUST", vmad); }
                    catch { continue; } // a corrupt/unknown VMAD must not break the whole index
                    foreach (var script in doc.Scripts)
                    {
                        if (string.Equals(script.Name, StartQuestScript, StringComparison.OrdinalIgnoreCase))
                            rowsForIndex += IndexListenRows(questId, script, byTape);
                        else if (string.Equals(script.Name, AddMapMarkerScript, StringComparison.OrdinalIgnoreCase))
                            rowsForIndex += IndexMarkerRows(script, markers);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Error, "HolotapeScriptRunner: QUST listener scan failed: {0}", ex.Message);
            }

            // Published even after a failed scan, so partial results stand and the scan never runs
            // again in this process.
            onListen = byTape;
            onEndMapMarkers = markers;
            indexed = true;
            Logging.Write(LogLevel.Debug, "HolotapeScriptRunner: indexed {0} quest holotape rows over {1} QUST records in {2}ms ({3} listen tapes, {4} marker tapes)",
                rowsForIndex, rows, sw.ElapsedMilliseconds, byTape.Count, markers.Count);
        }
    }

    /// <summary>Index the script's HolotapeData rows into the map keyed by each row's
    /// TriggeringTape formid. Returns the count indexed.</summary>
    public static int IndexListenRows(uint questId, VmadScript script, Dictionary<uint, List<ListenAction>> into)
    {
        int n = 0;
        foreach (var row in StructRows(script, "HolotapeData"))
        {
            // Rows without a tape object are dropped.
            var tape = FormOf(Member(row, "TriggeringTape"));
            if (tape == 0) continue;
            var action = new ListenAction
            {
                QuestFormId = questId,
                ActorValue = FormOf(Member(row, "ValueToSetOnListen")),
                NewValue = NumberOf(Member(row, "OnListenActorValueNewValue"), 1f),
                ActorValue2 = FormOf(Member(row, "ValueToSetOnListen02")),
                NewValue2 = NumberOf(Member(row, "OnListenActorValueNewValue02"), 1f),
                StoryEventKeyword = FormOf(Member(row, "StoryEventKeyword")),
                StoryEventValue = NumberOf(Member(row, "StoryEventValueToSend"), 0f)
            };
            // Several quests may name the same tape; their rows apply in scan order.
            if (!into.TryGetValue(tape, out var list))
                into[tape] = list = new List<ListenAction>();
            list.Add(action);
            n++;
        }
        return n;
    }

    /// <summary>Index DefaultQuestAddMapMarkerOnHolotapeEnd rows (Tape/MapMarker) into
    /// the map; returns the count indexed.</summary>
    public static int IndexMarkerRows(VmadScript script, Dictionary<uint, List<uint>> into)
    {
        int n = 0;
        foreach (var row in StructRows(script, "HolotapeMapMarkerData"))
        {
            var tape = FormOf(Member(row, "Tape"));
            var marker = FormOf(Member(row, "MapMarker"));
            // Both Tape and MapMarker are required.
            if (tape == 0 || marker == 0) continue;
            if (!into.TryGetValue(tape, out var list))
                into[tape] = list = new List<uint>();
            // Duplicate markers per tape are stored once but still counted in n.
            if (!list.Contains(marker)) list.Add(marker);
            n++;
        }
        return n;
    }

    /// <summary>
    /// First member whose name matches, ignoring case; a null row gives null.
    /// </summary>
    private static VmadStructMember Member(IReadOnlyList<VmadStructMember> row, string name)
        => row?.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A missing member or a value that is not an object gives 0, which callers treat as "none".
    /// </summary>
    private static uint FormOf(VmadStructMember member)
        => (member?.Value?.Value as VmadObject)?.FormId ?? 0;

    /// <summary>
    /// Numeric and bool values become float (true = 1); any other type, or a missing member, yields
    /// the fallback.
    /// </summary>
    private static float NumberOf(VmadStructMember member, float fallback)
        => member?.Value?.Value switch
        {
            int i => i,
            float f => f,
            bool b => b ? 1f : 0f,
            short s => s,
            byte b8 => b8,
            _ => fallback
        };

    /// <summary>Enumerate every struct row of a named list property of the script.</summary>
    private static IEnumerable<IReadOnlyList<VmadStructMember>> StructRows(VmadScript script, string propertyName)
    {
        // A missing property, or one that is not a list, yields no rows; list items that are not
        // structs are skipped.
        var list = script.Properties?.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase))?.Value?.Value;
        if (list is not IReadOnlyList<VmadValue> rows) yield break;
        foreach (var row in rows)
            if (row?.Value is IReadOnlyList<VmadStructMember> members)
                yield return members;
    }
}
