using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Server76.Logic.StoryTeller;

public sealed partial class StoryTeller
{
}
public sealed class StoryTellerDebugActorSnapshot
{
    public uint EntityId { get; set; }

    public string? Name { get; set; }

    public bool IsPlayer { get; set; }

    public uint LocationId { get; set; }

    public System.Numerics.Vector3 Position { get; set; }

    public List<StoryTellerDebugQuestSnapshot> Quests { get; set; } = new();
}

public sealed class StoryTellerDebugQuestSnapshot
{
    public Quests QuestIndex { get; set; }

    public string? QuestIndexName { get; set; }

    public uint QuestFormId { get; set; }

    public string? EditorId { get; set; }

    public string? FullName { get; set; }

    public uint InstanceId { get; set; }

    public uint OwningPlayer { get; set; }

    public ushort CurrentStage { get; set; }

    public bool Active { get; set; }

    public bool Complete { get; set; }

    public bool Failed { get; set; }

    public bool ServerOwned { get; set; }

    public string? Flags { get; set; }

    public uint FlagsRaw { get; set; }

    public string? Source { get; set; }

    public List<ushort> StagesDone { get; set; } = new();

    public List<StoryTellerDebugStageSnapshot> Stages { get; set; } = new();

    public List<StoryTellerDebugObjectiveSnapshot> Objectives { get; set; } = new();

    public List<StoryTellerDebugAliasSnapshot> Aliases { get; set; } = new();

    public List<StoryTellerDebugTargetSnapshot> Targets { get; set; } = new();

    public List<StoryTellerDebugSceneSnapshot> Scenes { get; set; } = new();

    public List<StoryTellerDebugBindingSnapshot> Bindings { get; set; } = new();

    public StoryTellerLinkGraph? LinkGraph { get; set; }

    public List<StoryTellerLink> InferredLinks { get; set; } = new();
}

public sealed class StoryTellerDebugStageSnapshot
{
    public ushort Index { get; set; }

    public string? Flags { get; set; }

    public bool Done { get; set; }

    public List<string> Notes { get; set; } = new();
}

public sealed class StoryTellerDebugObjectiveSnapshot
{
    public ushort Index { get; set; }

    public string? State { get; set; }

    public ushort? StageToSet { get; set; }

    public string? Text { get; set; }

    public string? Notes { get; set; }

    public List<int> TargetAliases { get; set; } = new();
}

public sealed class StoryTellerDebugAliasSnapshot
{
    public uint Id { get; set; }

    public string? Name { get; set; }

    public string? Kind { get; set; }

    public uint ForcedRef { get; set; }

    public uint FormId { get; set; }

    public uint RefDisplayMessageFormId { get; set; }

    public uint FilledEntityId { get; set; }

    public string? FilledEntityName { get; set; }

}

public sealed class StoryTellerDebugTargetSnapshot
{
    public ushort TargetInstanceId { get; set; }

    public ushort ObjectiveIndex { get; set; }

    public string? QuestIndexName { get; set; }

    public ushort Flags { get; set; }

    public uint Radius { get; set; }

    public List<StoryTellerDebugTargetRefSnapshot> Refs { get; set; } = new();
}

public sealed class StoryTellerDebugTargetRefSnapshot
{
    public uint Target { get; set; }

    public uint LocalTrackingTarget { get; set; }

    public uint WorldTrackingTarget { get; set; }

    public string? FallbackCoords { get; set; }

    public bool QuestItem { get; set; }

    public uint Flags { get; set; }
}

public sealed class StoryTellerDebugSceneSnapshot
{
    public uint FormId { get; set; }

    public string? EditorId { get; set; }

    public ushort OnBegin { get; set; }

    public ushort OnEnd { get; set; }

    public int ActionCount { get; set; }

    public int PhaseCount { get; set; }
}

public sealed class StoryTellerDebugBindingSnapshot
{
    public string? Name { get; set; }

    public int? AliasId { get; set; }

    public uint? FormId { get; set; }

    public int? IntValue { get; set; }
}

/// <summary>A node in a quest link graph.</summary>
public sealed class StoryTellerLinkNode
{
    /// <summary>Author-supplied node category (for example "Stage", "Quest", "Actor", "Scene", "Condition", "Item", "Object").</summary>
    public string? Type { get; set; }

    /// <summary>Author-supplied identifier for the node, typically a form ID in hex.</summary>
    public string? Id { get; set; }

    /// <summary>Human-readable label for the node.</summary>
    public string? Label { get; set; }

    /// <summary>Author-supplied node value, most commonly a form ID in hex (with any prefix) when the node refers to a real game form.</summary>
    public string? Value { get; set; }
}

/// <summary>A single directed link between two nodes.</summary>
public sealed class StoryTellerLink
{
    /// <summary>The node the link starts from.</summary>
    public StoryTellerLinkNode From { get; set; } = new();

    /// <summary>The node the link points at.</summary>
    public StoryTellerLinkNode To { get; set; } = new();

    /// <summary>Author-supplied relation between the two nodes (for example "Triggers", "RequiresActor", "References").</summary>
    public string Relation { get; set; } = "Linked";

    /// <summary>Optional note about why the author linked the two nodes.</summary>
    public string? Note { get; set; }

    /// <summary>Optional author-supplied metadata: quest stage number required for this link to apply.</summary>
    public string? PreReqStage { get; set; }

    /// <summary>Optional author-supplied metadata: quest stage number this link advances to.</summary>
    public string? TargetStage { get; set; }

    /// <summary>Optional author-supplied metadata: dialog menu item number routed to this option/link.</summary>
    public string? MenuItem { get; set; }

    /// <summary>Optional author-supplied metadata: maximum number of times this link/option may be used.</summary>
    public string? Limit { get; set; }
}

/// <summary>
/// An author-supplied aggregate of requirements and the node they set.
/// </summary>
public sealed class StoryTellerAggregate
{
    /// <summary>How the aggregate is applied.</summary>
    public string Type { get; set; } = "ActorValue";

    /// <summary>Stage/value nodes that must all be satisfied for the aggregate to fire.</summary>
    public List<string> Requires { get; set; } = new();

    /// <summary>The node the aggregate sets.</summary>
    public StoryTellerLinkNode Set { get; set; } = new();

    /// <summary>The value <see cref="Set"/> is driven to when requirements are met.</summary>
    public string? RequireValue { get; set; }

    /// <summary>Optional note describing why the author aggregated the listed requirements.</summary>
    public string? Note { get; set; }
}

/// <summary>
/// The per-quest link/relationship graph, persisted as one JSON file per quest under
/// the server data path in StoryTeller\QuestLinks.
/// </summary>
public sealed class StoryTellerLinkGraph
{
    /// <summary>Form ID of the quest the links/aggregates belong to.</summary>
    public uint QuestFormId { get; set; }

    /// <summary>Optional editor ID of the quest the links/aggregates belong to.</summary>
    public string? QuestEditorId { get; set; }

    /// <summary>Manually authored links; see <see cref="StoryTellerLink"/>.</summary>
    public List<StoryTellerLink> Links { get; set; } = new();

    /// <summary>Manually authored multi-ref aggregates; see <see cref="StoryTellerAggregate"/>.</summary>
    public List<StoryTellerAggregate> Aggregates { get; set; } = new();

    public bool AllowOutOfOrderStages { get; set; }

    /// <summary>
    /// Rebuilt from Settings on every access, so a changed ServerDataPath takes effect on the next
    /// load or save.
    /// </summary>
    public static string DirectoryPath => Path.Combine(Settings.Instance.ServerDataPath, "StoryTeller", "QuestLinks");

    /// <summary>
    /// The file name is the quest form id as eight uppercase hex digits, e.g. 0x1A2B gives
    /// "00001A2B.json".
    /// </summary>
    public static string PathFor(uint questFormId) => Path.Combine(DirectoryPath, $"{questFormId:X8}.json");

    /// <summary>
    /// Aggregates is left to its initializer, so an empty graph has empty lists rather than nulls.
    /// </summary>
    public static StoryTellerLinkGraph Empty(uint questFormId, string? editorId = null) => new()
    {
        QuestFormId = questFormId,
        QuestEditorId = editorId,
        Links = new()
    };

    /// <summary>Loads the saved graph for <paramref name="questFormId"/>, or an empty graph when none exists.</summary>
    public static StoryTellerLinkGraph Load(uint questFormId, string? editorId = null)
    {
        string path = PathFor(questFormId);
        // A missing file yields an in-memory empty graph; nothing is written until Save is called.
        if (!File.Exists(path))
            return Empty(questFormId, editorId);

        try
        {
            StoryTellerLinkGraph? graph = Server76.Common.Json.Deserialize<StoryTellerLinkGraph>(File.ReadAllText(path));
            if (graph == null)
                return Empty(questFormId, editorId);

            // A stored QuestFormId of 0 counts as missing, so the id the file was looked up by is
            // used instead and a later Save writes back to the same file.
            graph.QuestFormId = graph.QuestFormId == 0 ? questFormId : graph.QuestFormId;
            if (string.IsNullOrWhiteSpace(graph.QuestEditorId))
                graph.QuestEditorId = editorId;
            // JSON with explicit nulls for the lists leaves them null after deserializing; both
            // are reset to empty so callers can enumerate without null checks.
            graph.Links ??= new();
            graph.Aggregates ??= new();
            return graph;
        }
        catch (Exception ex)
        {
            // Any read or parse failure is logged and treated like a missing file, so Load never
            // throws for a bad file.
            Logging.Write(LogLevel.Error, "StoryTellerLinkGraph: failed loading {0}: {1}", path, ex);
            return Empty(questFormId, editorId);
        }
    }

    /// <summary>Persists this graph to its per-quest file, creating the QuestLinks directory on demand.</summary>
    public void Save()
    {
        // CreateDirectory does nothing when the directory already exists, so it is safe on every
        // save.
        Directory.CreateDirectory(DirectoryPath);
        // The whole file is replaced with the current graph; links or aggregates removed from
        // memory disappear from disk.
        File.WriteAllText(PathFor(QuestFormId), Server76.Common.Json.Serialize(this));
    }

    /// <summary>Links leaving the node identified by <paramref name="fromType"/>/<paramref name="fromId"/>,
    /// optionally filtered to the supplied <paramref name="relations"/>.</summary>
    public IEnumerable<StoryTellerLink> Outgoing(string fromType, string fromId, params string[] relations)
    {
        // A null relations array and blank entries are ignored. If nothing is left, every relation
        // matches. Matching ignores case.
        HashSet<string> relationSet = (relations ?? Array.Empty<string>()).Where(r => !string.IsNullOrWhiteSpace(r))
                                                                           .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The query is lazy, so it reads Links as they are when enumerated, not when Outgoing is
        // called. Null links and links without From are skipped. When a relation filter is set, a
        // link with a null Relation never matches, because blank names were removed from the set.
        return Links.Where(link => link?.From != null &&
                                   string.Equals(link.From.Type, fromType, StringComparison.OrdinalIgnoreCase) &&
                                   string.Equals(link.From.Id, fromId, StringComparison.OrdinalIgnoreCase) &&
                                   (relationSet.Count == 0 || relationSet.Contains(link.Relation ?? string.Empty)));
    }

    /// <summary>Stage numbers of the "Stage" nodes linked from the given node.</summary>
    public IEnumerable<ushort> LinkedStages(string fromType, string fromId, params string[] relations)
    {
        // To.Id is parsed as a plain decimal number. Ids that are not numeric, are hex such as
        // "0x1F", or exceed 65535 become 0 and are dropped, so stage 0 is never returned. Example:
        // ids "20", "10", "abc", "10" yield 10, 20.
        return Outgoing(fromType, fromId, relations)
               .Where(link => link.To != null && string.Equals(link.To.Type, "Stage", StringComparison.OrdinalIgnoreCase))
               .Select(link => ushort.TryParse(link.To.Id, out ushort stage) ? stage : (ushort)0)
               .Where(stage => stage > 0)
               .Distinct()
               .OrderBy(stage => stage);
    }
}
