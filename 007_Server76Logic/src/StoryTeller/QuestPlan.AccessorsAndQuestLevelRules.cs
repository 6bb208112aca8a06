/*
 * Gives read-only access to the quest plan's rule lists, builds debug snapshots of stages,
 * objectives, scenes and bindings, resolves alias IDs, and turns quest-level VMAD scripts into
 * alias script entries. The debug and lookup members read shared state (def, scenes, bindings,
 * aliasScripts) and build their results lazily through LINQ or iterators, so each enumeration
 * reflects the state at that moment. IndexQuestLevelScriptRules writes into aliasScripts under
 * fresh keys taken from nextSyntheticAliasKey. It reads locationAliasLocation, which has to be
 * filled first for rows that name a location only by alias to resolve.
 */
using System.Linq;
using Server76.Logic.ESM.Signatures;

namespace Server76.Logic.StoryTeller
{
    public sealed partial class QuestPlan
    {
        public QuestAssaultRule AssaultRule => assaultRule;

        /// <summary>
        /// These list properties return the backing fields themselves rather than copies, so later
        /// changes to the lists show through to callers.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<QuestInstanceLoadLocationRule> InstanceLoadLocationRules => instanceLoadLocationRules;
        public System.Collections.Generic.IReadOnlyList<QuestKillManagerRule> KillManagerRules => killManagerRules;

        public System.Collections.Generic.IReadOnlyList<QuestStageTimerRule> StageTimerRules => stageTimerRules;

        /// <summary>
        /// A scene is included when any of its phases has ParentStageOnCompletion strictly above
        /// the given stage; scenes with no PhaseList are left out. For example, with stage 20,
        /// phases ending at 10 and 30 qualify the scene, but a scene whose phases all end at 20
        /// does not.
        /// </summary>
        public System.Collections.Generic.IEnumerable<SCEN> ScenesCompletingAfter(ushort stage) =>
            scenes.Where(s => s.PhaseList != null && s.PhaseList.Any(p => p.ParentStageOnCompletion > stage));
        /// <summary>
        /// Yields nothing when def or its Stages list is null. Done is true only when a non-null
        /// done set contains the stage index. Notes collect the Note, Comments and LogEntry text of
        /// every log entry, drop null or blank strings, and fall back to an empty list when the
        /// stage has no log entries.
        /// </summary>
        public System.Collections.Generic.IEnumerable<StoryTellerDebugStageSnapshot> DebugStages(
            System.Collections.Generic.IReadOnlyCollection<ushort> done) =>
            def?.Stages?.Select(s => new StoryTellerDebugStageSnapshot
            {
                Index = s.StageIndex,
                Flags = s.Flags.ToString(),
                Done = done != null && done.Contains(s.StageIndex),
                Notes = s.LogEntries?.SelectMany(le =>
                        new[] { le.Note, le.Comments, le.LogEntry })
                    .Where(txt => !string.IsNullOrWhiteSpace(txt))
                    .ToList()
                    ?? new System.Collections.Generic.List<string>()
            }) ?? System.Linq.Enumerable.Empty<StoryTellerDebugStageSnapshot>();

        /// <summary>
        /// Yields one snapshot per objective of def, or nothing when def or Objectives is null; the
        /// stage and run flags are passed through unchanged to TargetAliasesFor.
        /// </summary>
        public System.Collections.Generic.IEnumerable<StoryTellerDebugObjectiveSnapshot> DebugObjectives(
            System.Collections.Generic.IReadOnlyDictionary<short, QuestObjectiveState> states,
            ushort currentStage,
            System.Collections.Generic.IReadOnlyCollection<ushort> stagesDone,
            bool running,
            bool completed) =>
            def?.Objectives?.Select(o =>
            {
                // Hidden is the starting value; when states is null the ?. skips the lookup, so
                // the objective reports Hidden.
                QuestObjectiveState state = QuestObjectiveState.Hidden;
                // The objective index is narrowed to short to match the dictionary's key type.
                states?.TryGetValue((short)o.Index, out state);
                var targets = TargetAliasesFor(o.Index, currentStage, stagesDone, running, completed);
                // A Hidden state appears as an empty string, so only visible states show a name;
                // ToList materializes the target aliases inside the snapshot.
                return new StoryTellerDebugObjectiveSnapshot
                {
                    Index = o.Index,
                    State = state == QuestObjectiveState.Hidden ? string.Empty : state.ToString(),
                    StageToSet = o.StageToSet,
                    Text = o.DisplayText,
                    Notes = o.Notes,
                    TargetAliases = targets.ToList()
                };
            }) ?? System.Linq.Enumerable.Empty<StoryTellerDebugObjectiveSnapshot>();

        /// <summary>
        /// A scene without SetParentQuestStage reports 0 for both OnBegin and OnEnd, and missing
        /// Actions or PhaseList lists count as 0.
        /// </summary>
        public System.Collections.Generic.IEnumerable<StoryTellerDebugSceneSnapshot> DebugScenes() =>
            scenes.Select(s => new StoryTellerDebugSceneSnapshot
            {
                FormId = s.FormID,
                EditorId = s.EditorId,
                OnBegin = s.SetParentQuestStage?.OnBegin ?? 0,
                OnEnd = s.SetParentQuestStage?.OnEnd ?? 0,
                ActionCount = s.Actions?.Count ?? 0,
                PhaseCount = s.PhaseList?.Count ?? 0
            });

        /// <summary>
        /// Copies each binding's name, alias, form ID and integer value into a flat snapshot, one
        /// per binding, in list order.
        /// </summary>
        public System.Collections.Generic.IEnumerable<StoryTellerDebugBindingSnapshot> DebugBindings() =>
            bindings.Select(b => new StoryTellerDebugBindingSnapshot
            {
                Name = b.Name,
                AliasId = b.AliasId,
                FormId = b.FormId,
                IntValue = b.IntValue
            });

        /// <summary>
        /// Builds a directed edge between two typed, labelled nodes; note is optional and stays
        /// null when omitted.
        /// </summary>
        static StoryTellerLink Link(
            string fromType, string fromId, string fromLabel,
            string relation,
            string toType, string toId, string toLabel,
            string note = null) => new()
            {
                From = new StoryTellerLinkNode { Type = fromType, Id = fromId, Label = fromLabel },
                Relation = relation,
                To = new StoryTellerLinkNode { Type = toType, Id = toId, Label = toLabel },
                Note = note
            };

        /// <summary>
        /// Index 3 with text "Find the key" gives "Objective 3: Find the key"; blank or null text
        /// gives just "Objective 3".
        /// </summary>
        static string ObjectiveLabel(QuestObjective objective) =>
            string.IsNullOrWhiteSpace(objective.DisplayText)
                ? $"Objective {objective.Index}"
                : $"Objective {objective.Index}: {objective.DisplayText}";

        /// <summary>
        /// Yields reference alias IDs, then location alias IDs, then collection alias IDs, skipping
        /// any list that is null; duplicates are not removed and a null def yields nothing.
        /// </summary>
        System.Collections.Generic.IEnumerable<uint> validAliasIds()
        {
            if (def?.RefAliases != null)
                foreach (var a in def.RefAliases) yield return a.Id;
            if (def?.LocAliases != null)
                foreach (var a in def.LocAliases) yield return a.Id;
            if (def?.RefCollectionAliases != null)
                foreach (var a in def.RefCollectionAliases) yield return a.Id;
        }

        /// <summary>
        /// Checks the three alias lists in the same order as validAliasIds, so an ID found in more
        /// than one list reports the first kind matched; an unknown ID gives an empty string.
        /// </summary>
        string AliasKind(uint id)
        {
            if (def?.RefAliases?.Any(a => a.Id == id) == true) return "Reference";
            if (def?.LocAliases?.Any(a => a.Id == id) == true) return "Location";
            if (def?.RefCollectionAliases?.Any(a => a.Id == id) == true) return "Collection";
            return string.Empty;
        }

        /// <summary>
        /// An alias with no stored entry gets an empty array instead of null, so callers can
        /// enumerate the result directly.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<QuestAliasScript> AliasScriptsFor(uint aliasId) =>
            aliasScripts.TryGetValue(aliasId, out var list) ? list : System.Array.Empty<QuestAliasScript>();

        /// <summary>
        /// First script of the alias that matches <paramref name="predicate"/>, or null.
        /// </summary>
        public QuestAliasScript AliasScriptWhere(uint aliasId, System.Func<QuestAliasScript, bool> predicate)
        {
            // Scans in stored list order, so when several scripts match, the earliest one is
            // returned.
            foreach (var s in AliasScriptsFor(aliasId))
                if (predicate(s)) return s;
            return null;
        }

        /// <summary>A quest dialogue topic and the alias that speaks it.</summary>
        public sealed class DialogueTopic { public int? SpeakerAlias { get; init; } }

        /// <summary>
        /// The quest's dialogue topic for <paramref name="alias"/>, with its speaker's alias. The plan
        /// loads no DIAL or INFO records, so none is known and this returns null.
        /// </summary>
        public DialogueTopic DialogueTopicForAlias(uint alias) => null;

        /// <summary>
        /// The keys include the synthetic ones added by IndexQuestLevelScriptRules, so not every
        /// key here has to appear among the quest's declared aliases.
        /// </summary>
        public System.Collections.Generic.IReadOnlyCollection<uint> AliasIdsWithScripts => aliasScripts.Keys;
        public System.Collections.Generic.IReadOnlyList<QuestWave> ConfiguredEncounterWaves => configuredEncounterWaves;
        public System.Collections.Generic.IReadOnlyList<QuestWave> EncounterWaves => encounterWaves;
        public System.Collections.Generic.IReadOnlyList<QuestRespawnRule> RespawnRules => respawnRules;
        /// <summary>
        /// These four placement and container rules have private setters and are assigned elsewhere
        /// in the class.
        /// </summary>
        public QuestCrashedSatellitePlacementRule CrashedSatellitePlacement { get; private set; }
        public QuestPlayerInstanceContainerRule PlayerInstanceContainer { get; private set; }
        public QuestObjectMinePlacementRule ObjectMinePlacement { get; private set; }
        public QuestDynamicPlacementRule DynamicPlacement { get; private set; }
        public System.Collections.Generic.IReadOnlyList<uint> MapMarkerAliases => mapMarkerAliases;
        public System.Collections.Generic.IReadOnlyList<QuestMapMarkerRule> QuestMapMarkerRules => questMapMarkerRules;
        public System.Collections.Generic.IReadOnlyList<QuestOnAddPlayerActorValueRule> OnAddPlayerActorValueRules => onAddPlayerActorValueRules;
        public System.Collections.Generic.IReadOnlyList<QuestOnAddPlayerItemRule> OnAddPlayerItemRules => onAddPlayerItemRules;
        public System.Collections.Generic.IReadOnlyList<QuestOnAddPlayerAliasRule> OnAddPlayerAliasRules => onAddPlayerAliasRules;
        public System.Collections.Generic.IReadOnlyList<QuestItemCleanupRule> ItemCleanupRules => itemCleanupRules;
        public System.Collections.Generic.IReadOnlyList<QuestTimedObjectiveRule> TimedObjectiveRules => timedObjectiveRules;
        /// <summary>
        /// Linear scan of timedObjectiveRules in order; the first rule for the objective wins, and
        /// null means none is configured.
        /// </summary>
        public QuestTimedObjectiveRule TimedObjectiveRuleFor(short objective)
        {
            foreach (var rule in timedObjectiveRules)
                if (rule.Objective == objective) return rule;
            return null;
        }
        public System.Collections.Generic.IReadOnlyList<QuestRandomStageRule> RandomStageRules => randomStageRules;
        public uint CheckpointAvif { get; private set; }
        public System.Collections.Generic.IReadOnlyList<(int Stat, ushort Stage)> CheckpointStages => checkpointStages;

        /// <summary>
        /// Turns quest-level VMAD script rules (not bound to an alias) into synthetic alias script entries.
        /// </summary>
        void IndexQuestLevelScriptRules(ESM.SubSignatures.VMAD vmad)
        {
            // A missing VMAD or script list adds nothing.
            if (vmad == null || vmad.Scripts == null) return;
            // Each script is matched by name against the cases below; a script matching none of
            // them adds nothing.
            foreach (var script in vmad.Scripts)
            {
                // Fragments are quest scripts too, but they aren't triggered by location/distance alias events.
                if (script.Source == ESM.SubSignatures.VMAD.ScriptSource.Fragment) continue;
                // Cases are tried top to bottom, so a name containing both "distancecheck" and
                // "onitemadded" is handled only as a distance check.
                switch (script.Scriptname)
                {
                    case var name when string.Equals(name, "DefaultQuestChangeLocationScript", System.StringComparison.OrdinalIgnoreCase):
                        {
                            // A missing array property becomes an empty list, so the loop simply
                            // does nothing.
                            var changeLocationRows = GetVmadPropertyArray(script, "changeLocationStages", ESM.SubSignatures.VMADType.ScriptArray)
                                ?? new System.Collections.Generic.List<ESM.SubSignatures.VMAD.ScriptpropertiesStruct>();
                            foreach (var row in changeLocationRows)
                            {
                                if (row?.Properties == null) continue;
                                int stage = GetScriptIntProperty(row, "StageToSet", 0);
                                uint targetLocation = GetScriptFormIDProperty(row, "TargetLocation");
                                // A direct TargetLocation form ID takes precedence; only when it
                                // is 0 and an alias index of 0 or more is given does the
                                // alias-to-location map supply the location.
                                int targetAlias = GetScriptAliasProperty(row, "TargetLocationAlias");
                                if (targetLocation == 0 && targetAlias >= 0) locationAliasLocation.TryGetValue((uint)targetAlias, out targetLocation);
                                // Rows whose stage is not positive, or whose location is still 0
                                // after that lookup, produce no rule.
                                if (stage <= 0 || targetLocation == 0) continue;
                                // Prerequisite and turn-off stages go through Math.Max(0, ...), so
                                // any negative value read back, such as -1, becomes 0, while 15
                                // stays 15.
                                var rule = new QuestAliasScript
                                {
                                    Name = script.Scriptname,
                                    StageToSet = (ushort)stage,
                                    PreReqStage = (ushort)System.Math.Max(0, GetScriptIntProperty(row, "PrereqStage", -1)),
                                    TurnOffStage = (ushort)System.Math.Max(0, GetScriptIntProperty(row, "TurnOffStage", -1)),
                                    LocationWatchRequiresTransition = true
                                };
                                // LocationWatchOnExit is true only when setStageOnEnterLocation
                                // exists as a Bool holding false; a missing or non-Bool property
                                // leaves the rule watching entry.
                                var exitProp = GetScriptVmadProperty(row, "setStageOnEnterLocation");
                                rule.LocationWatchOnExit = exitProp?.Propertytype == ESM.SubSignatures.VMADType.Bool
                                    && !(GetScriptVmadProperty(row, "setStageOnEnterLocation")?.Data?.BooleanData ?? true);
                                rule.WatchedLocations.Add(targetLocation);
                                // Each row gets its own new key holding a one-element list, and
                                // incrementing nextSyntheticAliasKey keeps rows from overwriting
                                // one another.
                                aliasScripts[nextSyntheticAliasKey++] = new System.Collections.Generic.List<QuestAliasScript> { rule };
                            }
                        }
                        break;
                    case var name when string.Equals(name, "DefaultQuestEnterInstancedLocScript", System.StringComparison.OrdinalIgnoreCase):
                        {
                            var instanceRows = GetVmadPropertyArray(script, "EnterInstancedLocationStages", ESM.SubSignatures.VMADType.ScriptArray)
                                ?? new System.Collections.Generic.List<ESM.SubSignatures.VMAD.ScriptpropertiesStruct>();
                            foreach (var row in instanceRows)
                            {
                                if (row?.Properties == null) continue;
                                int stage = GetScriptIntProperty(row, "StageToSet", 0);
                                uint targetLocation = GetScriptFormIDProperty(row, "TargetLocation");
                                int targetAlias = GetScriptAliasProperty(row, "TargetLocationAlias");
                                if (targetLocation == 0 && targetAlias >= 0) locationAliasLocation.TryGetValue((uint)targetAlias, out targetLocation);
                                // Unlike the change-location case, stages above ushort.MaxValue
                                // are also rejected here, so the ushort cast cannot wrap; a stage
                                // of 70000 is skipped.
                                if (stage <= 0 || stage > ushort.MaxValue || targetLocation == 0) continue;
                                var rule = new QuestAliasScript
                                {
                                    Name = script.Scriptname,
                                    StageToSet = (ushort)stage,
                                    PreReqStage = (ushort)System.Math.Max(0, GetScriptIntProperty(row, "preReqStage", -1)),
                                    TurnOffStage = (ushort)System.Math.Max(0, GetScriptIntProperty(row, "TurnOffStage", -1)),
                                    LocationWatchRequiresTransition = true
                                };
                                // One watched location per row; the rule reuses the transition
                                // requirement used for change-location rows.
                                rule.WatchedLocations.Add(targetLocation);
                                aliasScripts[nextSyntheticAliasKey++] = new System.Collections.Generic.List<QuestAliasScript> { rule };
                            }
                        }
                        break;
                    case var name when (name?.Contains("distancecheck", System.StringComparison.OrdinalIgnoreCase) ?? false):
                        {
                            // No fallback list here: a missing array skips the whole script
                            // through the null check below.
                            var distanceRows = GetVmadPropertyArray(script, "DistanceCheckStages", ESM.SubSignatures.VMADType.ScriptArray);
                            if (distanceRows != null)
                            {
                                foreach (var row in distanceRows)
                                {
                                    if (row?.Properties == null) continue;
                                    var distanceProperty = GetScriptVmadProperty(row, "Distance");
                                    // Distance accepts an Int32 or a Float property, so an Int32
                                    // of 512 becomes 512f; any other type yields 0, which drops
                                    // the row at the following check.
                                    float distance = distanceProperty?.Propertytype switch
                                    {
                                        ESM.SubSignatures.VMADType.Int32 => distanceProperty.Data?.Int32Data ?? default,
                                        ESM.SubSignatures.VMADType.Float => distanceProperty.Data?.FloatData ?? default,
                                        _ => 0
                                    };
                                    // The target comes from the alias field of an object property;
                                    // when it is absent the value is -1 and the row is skipped.
                                    short targetAlias = GetScriptVmadProperty(row, "DistanceCheckAlias")?.Data?.ObjectData?.Alias ?? -1;
                                    int stage = GetScriptIntProperty(row, "StageToSet", 0);
                                    if (stage == 0 || distance <= 0 || targetAlias < 0) continue;
                                    // DistanceGreaterThan is the inverse of the DistanceLessThan
                                    // flag, read with true as the third argument, so a flag
                                    // reading true makes the rule compare as "within distance".
                                    var rule = new QuestAliasScript
                                    {
                                        Name = script.Scriptname,
                                        StageToSet = (ushort)stage,
                                        PreReqStage = (ushort)System.Math.Max(0, GetScriptIntProperty(row, "preReqStage", -1)),
                                        TurnOffStage = (ushort)System.Math.Max(0, GetScriptIntProperty(row, "TurnOffStage", -1)),
                                        TargetAliasId = targetAlias,
                                        TargetDistance = distance,
                                        DistanceGreaterThan = !GetScriptBooleanProperty(row, "DistanceLessThan", true),
                                        DistanceWatchRequiresTransition = true
                                    };
                                    aliasScripts[nextSyntheticAliasKey++] = new System.Collections.Generic.List<QuestAliasScript> { rule };
                                }
                            }
                        }
                        break;
                    case var name when (name?.Contains("onitemadded", System.StringComparison.OrdinalIgnoreCase) ?? false):
                        {
                            // Each usable row watches one item form and needs a positive stage.
                            var itemRows = GetVmadPropertyArray(script, "ItemStages", ESM.SubSignatures.VMADType.ScriptArray)
                                ?? new System.Collections.Generic.List<ESM.SubSignatures.VMAD.ScriptpropertiesStruct>();
                            foreach (var row in itemRows)
                            {
                                if (row?.Properties == null) continue;
                                var itemForm = GetScriptFormIDProperty(row, "itemFilter");
                                int stage = GetScriptIntProperty(row, "StageToSet", 0);
                                if (itemForm == 0 || stage <= 0) continue;
                                // RequiredAmount is at least 1, so a count of 0 or below still
                                // means one item.
                                var rule = new QuestAliasScript
                                {
                                    Name = script.Scriptname,
                                    StageToSet = (ushort)stage,
                                    RequiredAmount = System.Math.Max(1, GetScriptIntProperty(row, "count", 1))
                                };
                                rule.WatchedForms.Add(itemForm);
                                aliasScripts[nextSyntheticAliasKey++] = new System.Collections.Generic.List<QuestAliasScript> { rule };
                            }
                        }
                        break;
                    case var name when (name?.Contains("onitemcrafted", System.StringComparison.OrdinalIgnoreCase) ?? false):
                        {
                            // Crafting rows are read with the two-argument overloads and, unlike
                            // the other cases, are keyed by an objective rather than only a stage.
                            var crafted = GetVmadPropertyArray(script, "EventCountData", ESM.SubSignatures.VMADType.ScriptArray)
                                ?? new System.Collections.Generic.List<ESM.SubSignatures.VMAD.ScriptpropertiesStruct>();
                            foreach (var row in crafted)
                            {
                                if (row?.Properties == null) continue;
                                uint itemForm = GetScriptFormIDProperty(row, "requiredForm");
                                int objective = GetScriptIntProperty(row, "ObjectiveID");
                                int preReqStage = GetScriptIntProperty(row, "preReqStage");
                                int doneStage = GetScriptIntProperty(row, "doneStage");
                                int maxCount = GetScriptIntProperty(row, "maxCount");
                                // A row needs a non-zero form and an objective above 0; doneStage
                                // and preReqStage are not checked here and only clamped below.
                                if (itemForm == 0 || objective <= 0) continue;
                                // With preReqStage 10, doneStage 20 and maxCount 3, the rule shows
                                // the objective at stage 10, needs a count of 3 and sets stage 20;
                                // a maxCount of 0 or below means 1, and negative stages clamp to
                                // 0.
                                var rule = new QuestAliasScript
                                {
                                    Name = script.Scriptname,
                                    StageToSet = (ushort)System.Math.Max(0, doneStage),
                                    PreReqStage = (ushort)System.Math.Max(0, preReqStage),
                                    ObjectiveToComplete = objective,
                                    RequiredAmount = maxCount > 0 ? maxCount : 1,
                                    StageToShowObjective = (ushort)System.Math.Max(0, preReqStage)
                                };
                                rule.WatchedForms.Add(itemForm);
                                aliasScripts[nextSyntheticAliasKey++] = new System.Collections.Generic.List<QuestAliasScript> { rule };
                            }
                        }
                        break;
                }
            }
        }
    }
}
