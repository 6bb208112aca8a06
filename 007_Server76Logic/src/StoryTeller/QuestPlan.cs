/*
 * Builds a lookup plan from one QUST record so that runtime code can resolve objectives, aliases,
 * locations, bindings and scenes without re-reading the record. The constructor copies stages,
 * objectives and reference, location and collection aliases into dictionaries, then runs the VMAD
 * handlers, then lets bindings supply forced references for aliases that have none. It finally
 * collects the scenes whose parent quest is this quest. Most state is fixed after construction;
 * SetLocationFor, ReloadLinks and SaveLinks are the members here that change it later. Stage
 * preview uses ResolveInitialBranchStage to pick between unfinished objectives that share the same
 * target aliases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.CTDA;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.Services.ServiceClasses;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.StoryTeller;

public sealed partial class QuestPlan
{
    private readonly QUST? def;
    /// <summary>
    /// Objective index to the stage it sets; a StageToSet of 0 is not stored, so such objectives
    /// count as unfinished alternatives in InitialAlternateObjectiveStages.
    /// </summary>
    private readonly Dictionary<ushort, ushort> objCompletionStage = new();
    private readonly Dictionary<ushort, List<QuestTargetPlan>> objTargets = new();
    private readonly Dictionary<ushort, List<int>> objAliases = new();
    private readonly Dictionary<ushort, List<ConditionsStruct>> objConditions = new();
    /// <summary>
    /// Alias id to the form it resolves to. The ForcedReference wins, then UniqueActor, then the
    /// first qualifying VMAD binding.
    /// </summary>
    private readonly Dictionary<uint, uint> aliasForcedRef = new();
    private readonly Dictionary<uint, uint> locationAliasLocation = new();
    private readonly Dictionary<uint, LocationAlias> locationAliasDefs = new();
    /// <summary>
    /// Reference alias id to location alias id. It is written by three constructor passes, and
    /// later passes overwrite earlier ones.
    /// </summary>
    private readonly Dictionary<uint, uint> refAliasLocationAlias = new();
    private readonly Dictionary<uint, uint> locationAliasRefType = new();
    private readonly Dictionary<uint, uint> refAliasLocationRefType = new();
    private readonly Dictionary<uint, string> aliasNames = new();
    private readonly Dictionary<uint, RefAlias> refAliasDefs = new();
    private readonly List<uint> dynamicFillAliasIds = new();
    private readonly Dictionary<uint, List<QuestAliasScript>> aliasScripts = new();
    private readonly List<QuestBinding> bindings = new();
    private readonly List<ushort> objectiveIndices = new();
    private readonly List<ushort> stageIndices = new();
    private readonly List<SCEN> scenes = new();
    private readonly List<QuestWave> encounterWaves = new();
    private readonly List<QuestWave> configuredEncounterWaves = new();
    private readonly List<QuestRespawnRule> respawnRules = new();
    private readonly List<uint> mapMarkerAliases = new();
    private readonly List<QuestMapMarkerRule> questMapMarkerRules = new();
    private readonly List<QuestOnAddPlayerActorValueRule> onAddPlayerActorValueRules = new();
    private readonly List<QuestOnAddPlayerItemRule> onAddPlayerItemRules = new();
    private readonly List<QuestOnAddPlayerAliasRule> onAddPlayerAliasRules = new();
    private readonly List<QuestItemCleanupRule> itemCleanupRules = new();
    private readonly List<QuestTimedObjectiveRule> timedObjectiveRules = new();
    private readonly List<QuestRandomStageRule> randomStageRules = new();
    private readonly List<QuestInstanceLoadLocationRule> instanceLoadLocationRules = new();
    private readonly List<QuestKillManagerRule> killManagerRules = new();
    private readonly List<QuestStageTimerRule> stageTimerRules = new();
    private uint nextSyntheticAliasKey = 0x8000_0000;
    private readonly List<(int SetIndex, ushort Stage)> checkpointStages = new();
    private QuestAssaultRule? assaultRule;

    public FormIndexLists.Quests QuestIndex { get; }
    public uint QuestFormID { get; }
    public IReadOnlyList<QuestBinding> Bindings => bindings;

    /// <summary>Link graph loaded for this quest.</summary>
    public StoryTellerLinkGraph LinkGraph { get; private set; }
    public IReadOnlyList<SCEN> Scenes => scenes;

    public bool HasStage(ushort stage) => stageIndices.Contains(stage);

    /// <summary>
    /// When def is null, only the quest index, the form id and the link graph are set, and every
    /// lookup returns its empty or zero default.
    /// </summary>
    public QuestPlan(FormIndexLists.Quests questIndex, QUST? def, ESMDataService? data = null)
    {
        QuestIndex = questIndex;
        QuestFormID = questIndex.GetFormID();
        this.def = def;
        LinkGraph = StoryTellerLinkGraph.Load(QuestFormID, def?.EditorId);
        if (def is null)
        {
            return;
        }

        // Missing record lists are treated as empty, so the loops below never see null.
        var stages = def.Stages ?? [];
        var objs = def.Objectives ?? [];
        var aliases = def.RefAliases ?? [];
        var locAliases = def.LocAliases ?? [];
        var refCollections = def.RefCollectionAliases ?? [];

        foreach (var s in stages)
        {
            stageIndices.Add(s.StageIndex);
        }

        foreach (var o in objs)
        {
            objectiveIndices.Add(o.Index);
            if (o.StageToSet is { } ss && ss != 0)
            {
                objCompletionStage[o.Index] = ss;
            }

            // Targets with a negative alias are dropped. Each target's conditions are copied into
            // a new list.
            objTargets[o.Index] = [.. (o.Targets ?? []).Where(t => t.Alias >= 0).Select(t => new QuestTargetPlan
                {
                    Alias = t.Alias,
                    Conditions = t.Conditions is not null ? [.. t.Conditions] : [],
                })];
            // objAliases holds each alias once, and objConditions keeps every target's conditions
            // in target order.
            objAliases[o.Index] = [.. objTargets[o.Index].Select(t => t.Alias).Distinct()];
            objConditions[o.Index] = [.. objTargets[o.Index].SelectMany(t => t.Conditions)];
        }

        foreach (var a in aliases)
        {
            aliasNames[a.Id] = a.Name;
            refAliasDefs[a.Id] = a;
            if (a.ForcedReference is { } f && f != 0)
            {
                aliasForcedRef[a.Id] = f;
            }
            else if (a.UniqueActor is { } actor && actor != 0)
            {
                // Without a forced reference, the alias resolves to its unique actor.
                aliasForcedRef[a.Id] = actor;
            }

            // An alias counts as dynamic when any one of the three fill sources is present.
            if (!string.IsNullOrEmpty(a.FromEventData)
                || a.NearAlias is not null
                || (a.CreateObject is { } createObj && createObj != 0))
            {
                // Event-data, near-alias and create-object aliases are filled at runtime.
                dynamicFillAliasIds.Add(a.Id);
            }
        }

        // Sorting once after all reference aliases are added keeps DynamicFillAliasIds ascending.
        dynamicFillAliasIds.Sort();

        foreach (var a in locAliases)
        {
            // Location aliases share aliasNames with reference aliases, so a location alias with
            // the same id replaces the reference alias's name.
            aliasNames[a.Id] = a.Name;
            locationAliasDefs[a.Id] = a;
            if (a.SpecificLocation is { } specificLocation && specificLocation != 0)
            {
                locationAliasLocation[a.Id] = specificLocation;
            }
        }

        foreach (var a in refCollections)
        {
            // A collection alias replaces an existing name only when its own name is not blank.
            // For example, a blank-named collection alias 5 keeps the name already stored for
            // alias 5.
            if (!aliasNames.ContainsKey(a.Id) || !string.IsNullOrWhiteSpace(a.Name))
            {
                aliasNames[a.Id] = a.Name;
            }
        }

        // These id sets tell whether a ForceIntoAliasWhenFilled target is a location alias or a
        // reference alias.
        var locationAliasIds = locAliases.Select(a => a.Id).ToHashSet();
        var refAliasIds = aliases.Select(a => a.Id).ToHashSet();
        foreach (var a in aliases)
        {
            if (a.ForceIntoAliasWhenFilled is { } target
                && target >= 0 && locationAliasIds.Contains((uint)target))
            {
                refAliasLocationAlias[a.Id] = (uint)target;
            }
        }
        // The reverse direction maps the target reference alias back to this location alias and
        // overwrites any entry from the previous pass.
        foreach (var a in locAliases)
        {
            if (a.ForceIntoAliasWhenFilled is { } target
                && target >= 0 && refAliasIds.Contains((uint)target))
            {
                refAliasLocationAlias[(uint)target] = a.Id;
            }
        }
        // This pass runs last, so an AliasReference with a nonzero location ref type overrides
        // both earlier mappings for that reference alias. When several aliases point at one
        // location alias, the last one's ref type is kept.
        foreach (var a in aliases)
        {
            if (a.AliasReference is { } refTarget
                && refTarget >= 0
                && a.AliasLocationRefType is { } refType
                && refType != 0
                && locationAliasIds.Contains((uint)refTarget))
            {
                locationAliasRefType[(uint)refTarget] = refType;
                refAliasLocationAlias[a.Id] = (uint)refTarget;
                refAliasLocationRefType[a.Id] = refType;
            }
        }

        // The VMAD handlers run after every alias map is filled and before the binding pass below
        // reads bindings.
        BindVmad(def.Virtualmachineadapter);
        IndexAliasScripts(def.Virtualmachineadapter);
        IndexEncounterWaves(def.Virtualmachineadapter);
        IndexRespawnRules(def.Virtualmachineadapter);
        IndexCrashedSatellitePlacement(def.Virtualmachineadapter);
        IndexPlayerInstanceContainer(def.Virtualmachineadapter);
        IndexObjectMinePlacement(def.Virtualmachineadapter);
        IndexDynamicPlacement(def.Virtualmachineadapter);
        IndexMapMarkerAliases(def.Virtualmachineadapter);
        IndexQuestMapMarkerRules(def.Virtualmachineadapter);
        IndexQuestOnAddPlayerActorValueRules(def.Virtualmachineadapter);
        IndexQuestOnAddPlayerItemRules(def.Virtualmachineadapter);
        IndexQuestOnAddPlayerAliasRules(def.Virtualmachineadapter);
        IndexQuestItemCleanupRules(def.Virtualmachineadapter);
        IndexQuestTimedObjectiveRules(def.Virtualmachineadapter);
        IndexQuestRandomStageRules(def.Virtualmachineadapter);
        IndexQuestInstanceLoadLocationRules(def.Virtualmachineadapter);
        IndexQuestKillManagerRules(def.Virtualmachineadapter);
        IndexQuestStageTimerRules(def.Virtualmachineadapter);
        IndexQuestLevelScriptRules(def.Virtualmachineadapter);
        IndexCheckpoint(def.Virtualmachineadapter);
        IndexAssaultRule(def.Virtualmachineadapter);

        foreach (QuestBinding binding in bindings)
        {
            // A binding fills a forced reference only when its alias id is non-negative, its form
            // is not the quest itself and no forced reference exists yet. Record-defined
            // references therefore win, and among bindings the first one wins.
            if (binding.AliasId is { } aliasId && binding.FormId is { } formId
                && aliasId >= 0
                && formId != QuestFormID
                && !aliasForcedRef.ContainsKey((uint)aliasId))
            {
                aliasForcedRef[(uint)aliasId] = formId;
            }
        }

        // Scenes are collected only when a data service is passed; without one, Scenes stays
        // empty.
        if (data is not null)
        {
            foreach (var s in data.GetAll<SCEN>())
            {
                if (s is not null && s.Parentquest == QuestFormID)
                {
                    scenes.Add(s);
                }
            }
        }
    }

    /// <summary>
    /// Unfiltered targets in first-seen order; an unknown objective gives an empty array.
    /// </summary>
    public IReadOnlyList<int> TargetAliasesFor(ushort objIndex) =>
        objAliases.TryGetValue(objIndex, out List<int>? a) ? a : Array.Empty<int>();

    /// <summary>
    /// A target with no conditions is always included; any other target needs every condition to
    /// pass QuestConditions.All with the given quest state and optional world evaluator.
    /// </summary>
    public IReadOnlyList<int> TargetAliasesFor(ushort objIndex, ushort currentStage, IReadOnlyCollection<ushort> stagesDone,
        bool running, bool completed, Func<ConditionsStruct, float?>? worldEval = null)
    {
        if (!objTargets.TryGetValue(objIndex, out List<QuestTargetPlan>? targets))
        {
            return [];
        }

        return targets
            .Where(t => t.Alias >= 0 && (t.Conditions.Count == 0 || QuestConditions.All(
                t.Conditions, currentStage, stagesDone, running, completed, worldEval)))
            .Select(t => t.Alias)
            .Distinct()
            .ToList();
    }

    private bool ObjectiveConditionsPass(ushort objIndex, ushort currentStage, IReadOnlyCollection<ushort> stagesDone,
        bool running, bool completed, Func<ConditionsStruct, float?>? worldEval)
    {
        // An objective with no targets passes. Otherwise one passing target is enough.
        if (!objTargets.TryGetValue(objIndex, out List<QuestTargetPlan>? targets) || targets.Count == 0)
        {
            return true;
        }

        return targets.Any(t => t.Conditions.Count == 0 || QuestConditions.All(
            t.Conditions, currentStage, stagesDone, running, completed, worldEval));
    }

    /// <summary>
    /// Returns 0 when the alias has no forced reference.
    /// </summary>
    public uint ForcedRefFor(uint aliasId) =>
        aliasForcedRef.TryGetValue(aliasId, out uint r) ? r : 0;

    public RefAlias? RefAliasDef(uint aliasId) =>
        refAliasDefs.TryGetValue(aliasId, out RefAlias? alias) ? alias : null;

    /// <summary>
    /// First event id linked to an alias through a FillFrom link, or null.
    /// </summary>
    public string? EventFillFor(uint aliasId) =>
        LinkGraph.Outgoing("Alias", aliasId.ToString(), "FillFrom")
            .Where(l => l.To is not null && string.Equals(l.To.Type, "Event", StringComparison.OrdinalIgnoreCase))
            .Select(l => l.To!.Id)
            .FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));

    /// <summary>
    /// Reference aliases filled at runtime (event data, near-alias search or
    /// create object), in ascending alias id order.
    /// </summary>
    public IReadOnlyList<uint> DynamicFillAliasIds => dynamicFillAliasIds;

    /// <summary>
    /// True for quests that allow multiple instances or carry the random
    /// encounter script.
    /// </summary>
    public bool IsRandomEncounterQuest =>
        (def?.General?.Flags64.HasFlag(QuestFlags64.AllowMultipleInstances) ?? false)
            || (def?.Virtualmachineadapter?.Scripts?.Any(s => string.Equals(s.Scriptname, "rescript", StringComparison.OrdinalIgnoreCase)) ?? false);

    /// <summary>
    /// Returns an empty string for unknown ids.
    /// </summary>
    public string AliasName(uint aliasId) =>
        aliasNames.TryGetValue(aliasId, out string? n) ? n : string.Empty;

    /// <summary>
    /// Reads the record directly rather than aliasNames, so it is false for every id when def is
    /// null.
    /// </summary>
    public bool IsCollectionAlias(uint aliasId) =>
        def?.RefCollectionAliases?.Any(alias => alias.Id == aliasId) ?? false;

    /// <summary>
    /// Only bindings that carry a form id are tested, and a null name reaches the predicate as an
    /// empty string.
    /// </summary>
    public IEnumerable<QuestBinding> FormBindingsWhere(Func<string, bool> predicate) =>
        bindings.Where(b => b.FormId.HasValue && predicate(b.Name ?? string.Empty));

    /// <summary>Reload the link graph for this quest.</summary>
    public void ReloadLinks() => LinkGraph = StoryTellerLinkGraph.Load(QuestFormID, def?.EditorId);

    /// <summary>
    /// Persist an edited link graph, stamping it with this quest's form id and
    /// filling in the editor id when it is blank.
    /// </summary>
    public void SaveLinks(StoryTellerLinkGraph graph)
    {
        // A null graph is replaced by an empty one, so a null argument still saves a blank graph
        // for this quest.
        graph ??= StoryTellerLinkGraph.Empty(QuestFormID, def?.EditorId);
        graph.QuestFormId = QuestFormID;
        if (string.IsNullOrWhiteSpace(graph.QuestEditorId))
        {
            graph.QuestEditorId = def?.EditorId;
        }
        graph.Save();
        // LinkGraph is replaced only after Save returns, so an exception in Save leaves the
        // previous graph in place.
        LinkGraph = graph;
    }

    /// <summary>First positive stage linked from an objective.</summary>
    public ushort? LinkedStageAfterObjective(short objective, params string[] relations) =>
        LinkGraph.LinkedStages("Objective", objective.ToString(), relations).Where(s => s > 0).Cast<ushort?>().FirstOrDefault();

    /// <summary>
    /// Stage 0 is skipped, and the cast makes FirstOrDefault return null rather than 0 when no
    /// positive stage is linked.
    /// </summary>
    public ushort? LinkedStageAfterAlias(uint aliasId, params string[] relations) =>
        LinkGraph.LinkedStages("Alias", aliasId.ToString(), relations).Where(s => s > 0).Cast<ushort?>().FirstOrDefault();

    /// <summary>
    /// Returns 0 while the location alias has no specific or runtime-assigned location.
    /// </summary>
    public uint LocationFor(uint aliasId) =>
        locationAliasLocation.TryGetValue(aliasId, out uint location) ? location : 0;

    internal LocationAlias? LocationAliasDef(uint aliasId) =>
        locationAliasDefs.TryGetValue(aliasId, out LocationAlias? alias) ? alias : null;

    /// <summary>
    /// Ignores a zero location and ids that are not location aliases. The location also goes to a
    /// location alias named by ForceIntoAliasWhenFilled, one level only.
    /// </summary>
    internal void SetLocationFor(uint aliasId, uint locationFormId)
    {
        if (locationFormId == 0 || !locationAliasDefs.TryGetValue(aliasId, out LocationAlias? alias))
        {
            return;
        }

        locationAliasLocation[aliasId] = locationFormId;
        if (alias.ForceIntoAliasWhenFilled is { } target && target >= 0
            && locationAliasDefs.ContainsKey((uint)target))
        {
            locationAliasLocation[(uint)target] = locationFormId;
        }
    }

    /// <summary>
    /// Follows reference alias to location alias to location, and returns 0 if either link is
    /// missing.
    /// </summary>
    public uint LinkedLocationFor(uint aliasId) =>
        refAliasLocationAlias.TryGetValue(aliasId, out uint locationAliasId) ? LocationFor(locationAliasId) : 0;

    /// <summary>
    /// Marker ref type recorded for the first location alias that resolves to
    /// the given location, or 0 when none has one.
    /// </summary>
    public uint LocationMarkerRefTypeFor(uint locationFormId)
    {
        // Which alias counts as first follows the dictionary's enumeration order, and aliases
        // without a recorded ref type are passed over.
        foreach (KeyValuePair<uint, uint> kvp in locationAliasLocation)
        {
            if (kvp.Value == locationFormId && locationAliasRefType.TryGetValue(kvp.Key, out uint refType))
            {
                return refType;
            }
        }
        return 0;
    }

    public uint LocationMarkerRefTypeForAlias(uint aliasId) =>
        refAliasLocationRefType.TryGetValue(aliasId, out uint refType) ? refType : 0;

    /// <summary>
    /// A live view of the dictionary values, so locations set later by SetLocationFor appear here.
    /// The same location can appear more than once.
    /// </summary>
    public IReadOnlyCollection<uint> QuestLocations => locationAliasLocation.Values;

    /// <summary>
    /// Resolve a quest's initial author-selected stage before any player filter.
    /// QUST scripts can choose stages from local state (for example the current
    /// location alias), so preview only rewrites objectives that are unfinished
    /// alternatives with identical target aliases.
    /// </summary>
    public ushort ResolveInitialBranchStage(ushort requestedStage, bool preferLocationBranch)
    {
        // A request that is itself an objective index is returned unchanged.
        if (objectiveIndices.Contains(requestedStage))
        {
            return requestedStage;
        }

        List<ushort> alternates = InitialAlternateObjectiveStages(requestedStage);
        if (alternates.Count < 2)
        {
            return requestedStage;
        }
        // With alternates [20, 30], a location preference gives 30 and otherwise 20.
        return preferLocationBranch ? alternates[^1] : alternates[0];
    }

    private List<ushort> InitialAlternateObjectiveStages(ushort requestedStage)
    {
        // Candidates are the objective indices above the request that are also stages and set no
        // completion stage, in ascending order.
        List<ushort> candidates = [.. objectiveIndices
            .Where(oi => oi > requestedStage && stageIndices.Contains(oi) && !objCompletionStage.ContainsKey(oi))
            .OrderBy(oi => oi)];
        if (candidates.Count < 2)
        {
            return [];
        }

        ushort first = candidates[0];
        // The lowest candidate's unfiltered, sorted aliases are the reference set; with no aliases
        // there is nothing to compare.
        List<int> targets = [.. TargetAliasesFor(first).OrderBy(a => a)];
        if (targets.Count == 0)
        {
            return [];
        }

        List<ushort> same = [];
        // The scan stops at the first candidate whose sorted aliases differ. For candidates 20, 30
        // and 40 with aliases {1,2}, {2,1} and {3}, the result is [20, 30].
        foreach (ushort candidate in candidates)
        {
            List<int> candidateTargets = [.. TargetAliasesFor(candidate).OrderBy(a => a)];
            if (!candidateTargets.SequenceEqual(targets))
            {
                break;
            }
            same.Add(candidate);
        }
        return same.Count > 1 ? same : [];
    }

    /// <summary>
    /// An OnBegin match needs a nonzero stage. On the start stage, scenes flagged BeginOnQuestStart
    /// are added as well.
    /// </summary>
    public IEnumerable<SCEN> ScenesBeginningAt(ushort stage, bool isStartStage) =>
        scenes.Where(s => (s.SetParentQuestStage is not null && s.SetParentQuestStage.OnBegin == stage && stage != 0)
            || (isStartStage && s.SceneFlags.HasFlag(SceneFlags.BeginOnQuestStart)));
}
