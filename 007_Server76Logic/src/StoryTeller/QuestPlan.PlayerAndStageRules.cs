/*
 * Turns a quest's VMAD script attachments into rule objects held in this QuestPlan's rule lists.
 * Each Index method walks every attached script and skips those whose name does not match. It
 * reads properties by both name and expected VMADType, so a property of the wrong type counts as
 * absent and yields a sentinel (0, -1 or false). Entries that fail range checks are dropped. The
 * actor value, item, alias, cleanup and timed objective methods skip rules equal to one already
 * listed; the map marker, random stage and instance-load methods append without checking. A null
 * vmad adds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.StoryTeller;

public sealed partial class QuestPlan
{
    /// <summary>
    /// Each struct in the MapMarkerData array becomes one rule. For example, StageToEnableMapMarker
    /// 20 with MapMarkerAlias 3 yields a rule for alias 3 at stage 20. An entry whose
    /// StageToEnableMapMarker is 70000, or whose alias is missing (-1), is dropped.
    /// </summary>
    private void IndexQuestMapMarkerRules(VMAD? vmad)
    {
        foreach (var script in vmad?.Scripts ?? Enumerable.Empty<VMAD.ScriptStruct>())
        {
            if (!string.Equals(script.Scriptname, "DefaultQuestShowMapMarkerScript", StringComparison.OrdinalIgnoreCase))
                continue;

            // Both the type and the name must match, so a MapMarkerData property stored as
            // anything other than an array of structs is treated as missing and the script adds no
            // rules.
            var mapMarkerData = script.Properties?.FirstOrDefault(property =>
                    property.Propertytype == VMADType.ArrayOfStruct
                    && string.Equals(property.Propertyname, "MapMarkerData", StringComparison.OrdinalIgnoreCase))
                ?.Data?.ScriptArray;
            foreach (var entry in mapMarkerData ?? Enumerable.Empty<VMAD.ScriptpropertiesStruct>())
            {
                if (entry?.Properties == null)
                    continue;

                var stageToEnable = entry.Properties.FirstOrDefault(property =>
                        property.Propertytype == VMADType.Int
                        && string.Equals(property.Propertyname, "StageToEnableMapMarker", StringComparison.OrdinalIgnoreCase))
                    ?.Data?.Int32Data ?? 0;
                var mapMarkerAlias = entry.Properties.FirstOrDefault(property =>
                        property.Propertytype == VMADType.Object
                        && string.Equals(property.Propertyname, "MapMarkerAlias", StringComparison.OrdinalIgnoreCase))
                    ?.Data?.ObjectData?.Alias ?? -1;
                var markDiscovered = entry.Properties.FirstOrDefault(property =>
                        property.Propertytype == VMADType.Bool
                        && string.Equals(property.Propertyname, "MarkDiscovered", StringComparison.OrdinalIgnoreCase))
                    ?.Data?.BooleanData ?? false;
                // A stage of 0 is what a missing property produces, so it is rejected. The upper
                // bound keeps the ushort cast from wrapping, since 65536 would otherwise become
                // stage 0.
                if (stageToEnable is > 0 and <= 0xFFFF && mapMarkerAlias >= 0)
                {
                    questMapMarkerRules.Add(new QuestMapMarkerRule
                    {
                        AliasId = mapMarkerAlias,
                        StageToEnable = (ushort)stageToEnable,
                        MarkDiscovered = markDiscovered
                    });
                }
            }
        }
    }

    /// <summary>
    /// Reads the ActorValueToSet object's FormID. A FormID of 0 means the property was missing or
    /// had no object, and no rule is added. Rules are unique by form ID, so two scripts naming the
    /// same actor value produce one rule.
    /// </summary>
    private void IndexQuestOnAddPlayerActorValueRules(VMAD? vmad)
    {
        foreach (var script in vmad?.Scripts ?? Enumerable.Empty<VMAD.ScriptStruct>())
        {
            if (!string.Equals(script.Scriptname, "DefaultQuestOnAddPlayerSetActorValue", StringComparison.OrdinalIgnoreCase))
                continue;

            var actorValue = script.Properties?.FirstOrDefault(property =>
                    property.Propertytype == VMADType.Object
                    && string.Equals(property.Propertyname, "ActorValueToSet", StringComparison.OrdinalIgnoreCase))
                ?.Data?.ObjectData?.FormID ?? 0u;
            if (actorValue != 0 && !onAddPlayerActorValueRules.Any(rule => rule.ActorValue == actorValue))
            {
                onAddPlayerActorValueRules.Add(new QuestOnAddPlayerActorValueRule
                {
                    ActorValue = actorValue
                });
            }
        }
    }

    /// <summary>
    /// Same pattern as the actor value rules, keyed on the FormToGive form ID: 0 is skipped and
    /// repeats are collapsed.
    /// </summary>
    private void IndexQuestOnAddPlayerItemRules(VMAD? vmad)
    {
        foreach (var script in vmad?.Scripts ?? Enumerable.Empty<VMAD.ScriptStruct>())
        {
            if (!string.Equals(script.Scriptname, "DefaultQuestOnAddPlayersAddItem", StringComparison.OrdinalIgnoreCase))
                continue;

            var item = script.Properties?.FirstOrDefault(property =>
                    property.Propertytype == VMADType.Object
                    && string.Equals(property.Propertyname, "FormToGive", StringComparison.OrdinalIgnoreCase))
                ?.Data?.ObjectData?.FormID ?? 0u;
            if (item != 0 && !onAddPlayerItemRules.Any(rule => rule.Item == item))
            {
                onAddPlayerItemRules.Add(new QuestOnAddPlayerItemRule
                {
                    Item = item
                });
            }
        }
    }

    /// <summary>
    /// Handles two script kinds and maps each to a pair of force alias and collection alias, where
    /// -1 marks an unused side.
    /// </summary>
    private void IndexQuestOnAddPlayerAliasRules(VMAD? vmad)
    {
        foreach (var script in vmad?.Scripts ?? Enumerable.Empty<VMAD.ScriptStruct>())
        {
            // The local function captures the current loop's script, so each call reads that
            // script's properties. It returns -1 when the named object property or its alias is
            // missing.
            int Alias(string propertyName) =>
                script.Properties?.FirstOrDefault(property =>
                        property.Propertytype == VMADType.Object
                        && string.Equals(property.Propertyname, propertyName, StringComparison.OrdinalIgnoreCase))
                    ?.Data?.ObjectData?.Alias ?? -1;

            int forceAlias;
            int collectionAlias;
            // This kind names both aliases directly, and either one may be absent.
            if (string.Equals(script.Scriptname, "DefaultQuestOnAddPlayersAddToAlias", StringComparison.OrdinalIgnoreCase))
            {
                forceAlias = Alias("AliasToForceTo");
                collectionAlias = Alias("CollectionAliasToAddTo");
            }
            else if (string.Equals(script.Scriptname, "DefaultQuestAddPlayers", StringComparison.OrdinalIgnoreCase))
            {
                // Alias_Player is preferred. Alias_Players is consulted only when the first is
                // missing or negative.
                var alias = Alias("Alias_Player");
                if (alias < 0)
                    alias = Alias("Alias_Players");
                // Math.Max stops a -1 alias from being cast to a huge uint. In that case alias 0
                // is checked instead, and both fields still end up -1 because the alias itself is
                // -1. Otherwise exactly one of the two fields holds the alias, depending on
                // whether it is a collection alias.
                forceAlias = IsCollectionAlias((uint)Math.Max(alias, 0)) ? -1 : alias;
                collectionAlias = IsCollectionAlias((uint)Math.Max(alias, 0)) ? alias : -1;
            }
            else
            {
                continue;
            }

            // A rule needs at least one usable alias. A pair identical to an existing rule is
            // skipped.
            if ((forceAlias < 0 && collectionAlias < 0) || onAddPlayerAliasRules.Any(rule =>
                    rule.ForceAlias == forceAlias && rule.CollectionAlias == collectionAlias))
            {
                continue;
            }

            onAddPlayerAliasRules.Add(new QuestOnAddPlayerAliasRule
            {
                ForceAlias = forceAlias,
                CollectionAlias = collectionAlias
            });
        }
    }

    /// <summary>
    /// All three script names are read with the same QuestItemsToCleanUpArray layout. Each struct
    /// entry yields one rule naming a single alias, a collection alias, or both.
    /// </summary>
    private void IndexQuestItemCleanupRules(VMAD? vmad)
    {
        foreach (var script in vmad?.Scripts ?? Enumerable.Empty<VMAD.ScriptStruct>())
        {
            if (!string.Equals(script.Scriptname, "DefaultQuestCleanupItemsOnShutdown", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(script.Scriptname, "OBSOLETEQuestCleanupItemsOnShutdown", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(script.Scriptname, "DefaultQuestRemovePlayersScript", StringComparison.OrdinalIgnoreCase))
                continue;

            var cleanupItems = script.Properties?.FirstOrDefault(property =>
                    property.Propertytype == VMADType.ArrayOfStruct
                    && string.Equals(property.Propertyname, "QuestItemsToCleanUpArray", StringComparison.OrdinalIgnoreCase))
                ?.Data?.ScriptArray;
            foreach (var entry in cleanupItems ?? Enumerable.Empty<VMAD.ScriptpropertiesStruct>())
            {
                var properties = entry?.Properties;
                if (properties == null)
                    continue;

                var aliasId = properties.FirstOrDefault(property =>
                        property.Propertytype == VMADType.Object
                        && string.Equals(property.Propertyname, "QuestItemToCleanUp", StringComparison.OrdinalIgnoreCase))
                    ?.Data?.ObjectData?.Alias ?? -1;
                var collectionAliasId = properties.FirstOrDefault(property =>
                        property.Propertytype == VMADType.Object
                        && string.Equals(property.Propertyname, "QuestItemCollectionToCleanUp", StringComparison.OrdinalIgnoreCase))
                    ?.Data?.ObjectData?.Alias ?? -1;
                var doNotCleanUpOnStage = properties.FirstOrDefault(property =>
                        property.Propertytype == VMADType.Int
                        && string.Equals(property.Propertyname, "DoNotCleanUpOnStage", StringComparison.OrdinalIgnoreCase))
                    ?.Data?.Int32Data ?? 0;
                // An entry with neither alias set has nothing to clean up and is ignored.
                if (aliasId < 0 && collectionAliasId < 0)
                    continue;

                var rule = new QuestItemCleanupRule
                {
                    AliasId = aliasId,
                    CollectionAliasId = collectionAliasId,
                    DoNotCleanUpOnStage = (ushort)Math.Clamp(doNotCleanUpOnStage, 0, ushort.MaxValue)
                };
                // Rules are de-duplicated on all three fields. The same alias with a different
                // protected stage is kept as a separate rule.
                if (!itemCleanupRules.Any(existing => existing.AliasId == rule.AliasId &&
                                                      existing.CollectionAliasId == rule.CollectionAliasId &&
                                                      existing.DoNotCleanUpOnStage == rule.DoNotCleanUpOnStage))
                {
                    itemCleanupRules.Add(rule);
                }
            }
        }
    }

    /// <summary>
    /// Reads the ObjectiveData struct array and keeps entries that carry a positive objective index
    /// and a positive time limit.
    /// </summary>
    private void IndexQuestTimedObjectiveRules(VMAD? vmad)
    {
        foreach (var script in vmad?.Scripts ?? Enumerable.Empty<VMAD.ScriptStruct>())
        {
            if (!string.Equals(script.Scriptname, "DefaultQuestObjectiveScript", StringComparison.OrdinalIgnoreCase))
                continue;

            var objectives = script.Properties?.FirstOrDefault(property =>
                    property.Propertytype == VMADType.ArrayOfStruct
                    && string.Equals(property.Propertyname, "ObjectiveData", StringComparison.OrdinalIgnoreCase))
                ?.Data?.ScriptArray;
            foreach (var entry in objectives ?? Enumerable.Empty<VMAD.ScriptpropertiesStruct>())
            {
                var props = entry?.Properties;
                if (props == null)
                    continue;

                // Unlike the other lookups, these `is` patterns compare names case-sensitively.
                // Only the three listed spellings are accepted as the objective index.
                var objective = props.FirstOrDefault(property =>
                        property.Propertytype == VMADType.Int
                        && property.Propertyname is "Objective" or "ObjectiveID" or "ObjectiveIndex")
                    ?.Data?.Int32Data ?? 0;
                var duration = props.FirstOrDefault(property =>
                        property.Propertytype == VMADType.Float
                        && property.Propertyname is "TimeLimit" or "timeLimit")
                    ?.Data?.FloatData ?? 0f;
                // A float TimeLimit is preferred. If it is absent or not positive, an int
                // TimeLimit is used instead, so an Int property of 30 gives a duration of 30f.
                if (duration <= 0)
                {
                    duration = props.FirstOrDefault(property =>
                            property.Propertytype == VMADType.Int
                            && property.Propertyname is "TimeLimit" or "timeLimit")
                        ?.Data?.Int32Data ?? 0;
                }

                // The objective must fit the short cast. 40000 is dropped here rather than
                // wrapping to a negative value.
                if (objective <= 0 || objective > short.MaxValue || duration <= 0)
                    continue;

                var rule = new QuestTimedObjectiveRule
                {
                    Objective = (short)objective,
                    DurationSeconds = duration
                };
                // Durations are compared with a 0.001 tolerance, so float rounding does not create
                // near-duplicate rules for the same objective.
                if (!timedObjectiveRules.Any(existing => existing.Objective == rule.Objective
                                                      && Math.Abs(existing.DurationSeconds - rule.DurationSeconds) < 0.001f))
                {
                    timedObjectiveRules.Add(rule);
                }
            }
        }
    }

    private void IndexQuestRandomStageRules(VMAD? vmad)
    {
        foreach (var script in vmad?.Scripts ?? Enumerable.Empty<VMAD.ScriptStruct>())
        {
            // This helper is declared before the name check but only runs for matching scripts. It
            // returns 0 for a missing or non-Int property.
            int Int(string name) => script.Properties?.FirstOrDefault(property =>
                    property.Propertytype == VMADType.Int
                    && string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))
                ?.Data?.Int32Data ?? 0;
            // The script name only has to contain the substring, in any case, so differently
            // prefixed or suffixed variants all match. A null name is skipped because the null
            // result is not true.
            if (script.Scriptname?.Contains("SetRandomStages", StringComparison.OrdinalIgnoreCase) != true)
                continue;

            var possibleStages = script.Properties?.FirstOrDefault(property =>
                    property.Propertytype == VMADType.ArrayOfInt
                    && string.Equals(property.Propertyname, "PossibleStages", StringComparison.OrdinalIgnoreCase))
                ?.Data?.Int32DataArray;
            var triggerStage = Int("TriggerStage");
            var turnOffStage = Int("TurnOffStage");
            // A trigger stage and a PossibleStages int array are required. TurnOffStage and
            // NumToSet are optional.
            if (triggerStage <= 0 || triggerStage > ushort.MaxValue || possibleStages == null)
                continue;

            var rule = new QuestRandomStageRule
            {
                TriggerStage = (ushort)triggerStage,
                TurnOffStage = turnOffStage > 0 && turnOffStage <= ushort.MaxValue ? (ushort)turnOffStage : (ushort)0,
                Count = Math.Max(1, Int("NumToSet"))
            };
            // Out-of-range and repeated values are dropped while the original order is kept. For
            // example, [10, 10, 0, 70000, 20] becomes [10, 20].
            rule.PossibleStages.AddRange(possibleStages
                .Where(value => value > 0 && value <= ushort.MaxValue)
                .Select(value => (ushort)value)
                .Distinct());
            // A rule is added only if the filter left at least one stage.
            if (rule.PossibleStages.Count > 0)
                randomStageRules.Add(rule);
        }
    }

    /// <summary>
    /// Each InstancedLocationData entry maps a target location's FormID to the stage to set. It
    /// also records optional prerequisite and shutdown stages.
    /// </summary>
    private void IndexQuestInstanceLoadLocationRules(VMAD? vmad)
    {
        foreach (var script in vmad?.Scripts ?? Enumerable.Empty<VMAD.ScriptStruct>())
        {
            if (!string.Equals(script.Scriptname, "DefaultSetStageOnInstanceLoadQuest", StringComparison.OrdinalIgnoreCase))
                continue;

            var locations = script.Properties?.FirstOrDefault(property =>
                    property.Propertytype == VMADType.ArrayOfStruct
                    && string.Equals(property.Propertyname, "InstancedLocationData", StringComparison.OrdinalIgnoreCase))
                ?.Data?.ScriptArray;
            foreach (var entry in locations ?? Enumerable.Empty<VMAD.ScriptpropertiesStruct>())
            {
                var props = entry?.Properties;
                // Both local helpers tolerate null props, but null entries are skipped just below
                // before either helper is called.
                int Int(string name) => props?.FirstOrDefault(property =>
                        property.Propertytype == VMADType.Int
                        && string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))
                    ?.Data?.Int32Data ?? 0;
                uint Location(string name) => props?.FirstOrDefault(property =>
                        property.Propertytype == VMADType.Object
                        && string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))
                    ?.Data?.ObjectData?.FormID ?? 0u;
                if (props == null)
                    continue;

                var targetLocation = Location("TargetLocation");
                var stageToSet = Int("StageToSet");
                // A missing location (FormID 0) or a stage outside 1 to 65535 drops the entry.
                if (targetLocation == 0 || stageToSet <= 0 || stageToSet > ushort.MaxValue)
                    continue;

                instanceLoadLocationRules.Add(new QuestInstanceLoadLocationRule
                {
                    Location = targetLocation,
                    PrerequisiteStage = (ushort)Math.Clamp(Int("PreReqStage"), 0, ushort.MaxValue),
                    ShutdownStage = (ushort)Math.Clamp(Int("ShutdownStage"), 0, ushort.MaxValue),
                    StageToSet = (ushort)stageToSet
                });
            }
        }
    }
}
