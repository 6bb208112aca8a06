/*
 * Turns a quest's VMAD script data into the plan's lookup state and derives per-stage objective
 * actions from that state. IndexAliasScripts reads each alias-attached script's named properties
 * into a QuestAliasScript and files it under its alias id in aliasScripts; a MenuData or ValueSet
 * struct list instead yields one BuildMenuDataEntry result per struct. BindVmad records every
 * script's Object, Int32 and Float properties as QuestBinding entries in bindings. DeriveStage
 * reads objCompletionStage, objectiveIndices and aliasForcedRef to decide which objectives a stage
 * completes, which one it displays and which aliases that objective fills.
 */
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.StoryTeller;

/// <summary>
/// The decoded script plan for one quest, from which stage actions are derived.
/// </summary>
public sealed partial class QuestPlan
{
    /// <summary>
    /// Walks every alias-attached script on the quest and produces one
    /// QuestAliasScript per script, or one per entry when the script carries
    /// MenuData/ValueSet struct lists.
    /// </summary>
    private void IndexAliasScripts(VMAD? vmad)
    {
        // A null VMAD or a null script list leaves aliasScripts untouched.
        if (vmad?.Scripts is null) return;
        foreach (var script in vmad.Scripts)
        {
            // Reads the first Int32 property with this name, ignoring case, and returns 0 when it
            // is absent or has no data, so a missing property and an explicit 0 look the same.
            int IntProp(string name)
            {
                var p = script.Properties?.FirstOrDefault(p =>
                    p.Propertytype == VMADType.Int32
                 && string.Equals(p.Propertyname, name, StringComparison.OrdinalIgnoreCase));
                return p?.Data?.Int32Data ?? 0;
            }

            // Only scripts attached to an alias (non-negative alias id) are indexed here; other
            // scripts contribute nothing to aliasScripts.
            if (script.Source == VMAD.ScriptSource.Attached
             && script.AttachedAliasId >= 0)
            {
                // PreReqStage takes precedence; StageToRegister is the fallback.
                int preRegisterStage = IntProp("PreReqStage");
                // Because IntProp reports a missing property as 0, a PreReqStage that is
                // explicitly 0 also falls through to StageToRegister.
                if (preRegisterStage == 0) preRegisterStage = IntProp("StageToRegister");

                // Each Math.Max clamps negatives to 0 before the ushort cast, so a property of -1
                // becomes stage 0 instead of wrapping to 65535.
                var qas = new QuestAliasScript
                {
                    Name               = script.Scriptname,
                    StageToSet         = (ushort)Math.Max(0, IntProp("StageToSet")),
                    RemainingStage     = (ushort)Math.Max(0, IntProp("MyRemainingStage")),
                    PreReqStage        = (ushort)Math.Max(0, preRegisterStage),
                    TurnOffStage       = (ushort)Math.Max(0, IntProp("TurnOffStage")),
                    ObjectiveToComplete = Math.Max(0, IntProp("Objective")),
                    StageToShowObjective = (ushort)Math.Max(0, IntProp("StageToShowObjective")),
                    // ObjectiveIndex is "absent" only when no such property is
                    // pinned; otherwise the value may legitimately be 0.
                    ObjectiveIndex     = script.Properties?.Any(p =>
                        p.Propertytype == VMADType.Int32
                     && string.Equals(p.Propertyname, "ObjectiveIndex", StringComparison.OrdinalIgnoreCase)) == true
                                            ? IntProp("ObjectiveIndex")
                                            : -1,
                };
                // Capture every Int32/Bool property generically, alongside the
                // Object, ObjectArray, Float and struct-list properties.
                var menuEntries = new List<QuestAliasScript>();
                // Null Properties is treated as an empty list, so qas keeps only the values set in
                // its initializer.
                foreach (var prop in script.Properties ?? Enumerable.Empty<VMAD.VmadPropertyStruct>())
                {
                    if (prop.Propertytype == VMADType.Int32)
                    {
                        if (prop.Propertyname is not null)
                        {
                            // Unlike IntProp, which uses the first match, this loop visits every
                            // Int32 property in order, including repeated names.
                            qas.IntProperties[prop.Propertyname] = prop.Data?.Int32Data ?? 0;
                            // When more than one of the player-causer names is present, the one
                            // that comes last in property order sets PlayerCauserType.
                            if (PlayerCauserTypePropertyNames.Contains(prop.Propertyname))
                                qas.PlayerCauserType = prop.Data?.Int32Data ?? 0;
                        }
                        continue;
                    }
                    if (prop.Propertytype == VMADType.Bool)
                    {
                        if (prop.Propertyname is not null)
                            qas.BoolProperties[prop.Propertyname] = prop.Data?.BooleanData ?? false;
                        // PlayerHitOnly is inverted: false gives HitByAnyAttacker true, while
                        // true, or a property with no data (defaulting to true), gives false.
                        if (string.Equals(prop.Propertyname, "PlayerHitOnly", StringComparison.OrdinalIgnoreCase))
                            qas.HitByAnyAttacker = !(prop.Data?.BooleanData ?? true);
                        continue;
                    }
                    if (prop.Propertytype == VMADType.Float)
                    {
                        // fTargetDistance is the only Float property kept; other floats are
                        // skipped here.
                        if (string.Equals(prop.Propertyname, "fTargetDistance", StringComparison.OrdinalIgnoreCase))
                            qas.TargetDistance = prop.Data?.FloatData ?? 0f;
                        continue;
                    }
                    if (prop.Propertytype == VMADType.Object)
                    {
                        if (prop.Data?.ObjectData is not null)
                        {
                            // FormID 0 means no form and a negative Alias means no alias, so one
                            // object value can land in ObjectProperties, AliasProperties, both or
                            // neither.
                            if (prop.Propertyname is not null && prop.Data.ObjectData.FormID != 0)
                                qas.ObjectProperties[prop.Propertyname] = prop.Data.ObjectData.FormID;
                            if (prop.Propertyname is not null && prop.Data.ObjectData.Alias >= 0)
                                qas.AliasProperties[prop.Propertyname] = prop.Data.ObjectData.Alias;

                            // The null-coalesced empty name matches no entry, so an unnamed
                            // property goes to none of the targeted fields below.
                            if (WatchedFormPropertyNames.Contains(prop.Propertyname ?? string.Empty))
                            {
                                if (prop.Data.ObjectData.FormID != 0)
                                    qas.WatchedForms.Add(prop.Data.ObjectData.FormID);
                            }
                            else if (string.Equals(prop.Propertyname, "TargetAlias", StringComparison.OrdinalIgnoreCase))
                            {
                                // TargetAliasId takes Alias as stored, without the non-negative
                                // check used for AliasProperties.
                                qas.TargetAliasId = prop.Data.ObjectData.Alias;
                            }
                            else if (string.Equals(prop.Propertyname, "MessageToShow", StringComparison.OrdinalIgnoreCase))
                            {
                                qas.MessageToShow = prop.Data.ObjectData.FormID;
                            }
                            else if (string.Equals(prop.Propertyname, "Alias_SpawnMapCenter", StringComparison.OrdinalIgnoreCase))
                            {
                                qas.SpawnMapCenterAlias = prop.Data.ObjectData.Alias;
                            }
                        }
                        continue;
                    }
                    if (prop.Propertytype == VMADType.ObjectArray)
                    {
                        if (prop.Data?.ObjectDataArray is not null)
                        {
                            // The branches are exclusive and a watched-form name is tested first,
                            // so each array feeds at most one list.
                            if (WatchedFormPropertyNames.Contains(prop.Propertyname ?? string.Empty))
                            {
                                qas.WatchedForms.AddRange(
                                    prop.Data.ObjectDataArray
                                        .Where(o => o is not null && o.FormID != 0)
                                        .Select(o => o.FormID));
                            }
                            else if (string.Equals(prop.Propertyname, "EnteringOneOfTheseLocations",
                                                   StringComparison.OrdinalIgnoreCase))
                            {
                                qas.WatchedLocations.AddRange(
                                    prop.Data.ObjectDataArray
                                        .Where(o => o is not null && o.FormID != 0)
                                        .Select(o => o.FormID));
                            }
                            else if (CauserAliasPropertyNames.Contains(prop.Propertyname ?? string.Empty))
                            {
                                // Entries are alias references (Alias >= 0), not forms.
                                qas.CauserAliases.AddRange(
                                    prop.Data.ObjectDataArray
                                        .Where(o => o is not null && o.Alias >= 0)
                                        .Select(o => (int)o.Alias));
                            }
                            else if (CauserFactionPropertyNames.Contains(prop.Propertyname ?? string.Empty))
                            {
                                // Faction entries with FormID 0 are dropped, as in the other
                                // form-based arrays.
                                qas.CauserFactions.AddRange(
                                    prop.Data.ObjectDataArray
                                        .Where(o => o is not null && o.FormID != 0)
                                        .Select(o => o.FormID));
                            }
                            else if (CauserReferencePropertyNames.Contains(prop.Propertyname ?? string.Empty))
                            {
                                qas.CauserForms.AddRange(
                                    prop.Data.ObjectDataArray
                                        .Where(o => o is not null && o.FormID != 0)
                                        .Select(o => o.FormID));
                            }
                        }
                        continue;
                    }
                    if (prop.Propertytype == VMADType.StructList)
                    {
                        if (prop.Data?.ScriptArray is not null)
                        {
                            // Each struct becomes one ChallengeRow; the MenuData/ValueSet test
                            // below is separate, but no name can match both.
                            if (string.Equals(prop.Propertyname, "MessageChallengeData",
                                              StringComparison.OrdinalIgnoreCase))
                            {
                                // One struct per challenge row.
                                foreach (var msgRow in prop.Data.ScriptArray)
                                {
                                    // Field returns the first struct member with the name,
                                    // ignoring case; Form and Int then give 0 when the member or
                                    // its data is missing.
                                    VMAD.VmadPropertyStruct? Field(string n) => msgRow.Properties?
                                        .FirstOrDefault(@as => string.Equals(@as.Propertyname, n, StringComparison.OrdinalIgnoreCase));
                                    uint Form(string n) => Field(n)?.Data?.ObjectData?.FormID ?? 0;
                                    int  Int (string n) => Field(n)?.Data?.Int32Data ?? 0;
                                    // The ChallengeRow constructor receives these eight values in
                                    // this order, some named and some positional.
                                    qas.ChallengeRows.Add(new ChallengeRow(
                                        Int ("ButtonToCheck"),
                                        ItemToCheck              : Form("Item_ToCheck"),
                                        ItemCountNeeded          : Int ("ItemCountNeeded"),
                                        SpecialToCheck           : Form("SPECIAL_ToCheck"),
                                        Form("SPECIAL_Challenge_Global"),
                                        Int ("StageToSet_OnPASS"),
                                        Form("PassMessage"),
                                        Form("FailMessage")));
                                }
                            }

                            if (string.Equals(prop.Propertyname, "MenuData",
                                              StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(prop.Propertyname, "ValueSet",
                                              StringComparison.OrdinalIgnoreCase))
                            {
                                // A struct for which BuildMenuDataEntry returns null is skipped,
                                // so a list whose entries all return null leaves menuEntries
                                // empty.
                                foreach (var described in prop.Data.ScriptArray)
                                {
                                    var built = BuildMenuDataEntry(script.Scriptname, described);
                                    if (built is not null) menuEntries.Add(built);
                                }
                            }
                        }
                        continue;
                    }
                }
                // Only a positive RequiredAmount overwrites qas; 0 or a negative value leaves the
                // property's existing default.
                if (IntProp("RequiredAmount") > 0)
                    qas.RequiredAmount = IntProp("RequiredAmount");

                // The cast cannot wrap because the enclosing test requires AttachedAliasId >= 0.
                var aid = (uint)script.AttachedAliasId;
                // Creates the per-alias list the first time an id is seen, so several scripts on
                // one alias add to the same list.
                if (!aliasScripts.TryGetValue(aid, out var list))
                    aliasScripts[aid] = list = [];

                // When any menu entry was built, the parsed qas is not stored at all; only the
                // entries go into the alias's list.
                if (menuEntries.Count > 0)
                    list.AddRange(menuEntries);
                else
                    list.Add(qas);
            }
        }
    }

    /// <summary>
    /// Records the quest's own VMAD script properties (Object, Int32, Float)
    /// as bindings.
    /// </summary>
    private void BindVmad(VMAD? vmad)
    {
        // Unlike IndexAliasScripts, this reads every script regardless of its source or alias.
        if (vmad?.Scripts is null) return;
        foreach (var script in vmad.Scripts)
        {
            if (script.Properties is null) continue;
            foreach (var prop in script.Properties)
            {
                // Property types other than Object, Int32 and Float add no binding.
                switch (prop.Propertytype)
                {
                    case VMADType.Object:
                        if (prop.Data?.ObjectData is not null)
                        {
                            // A negative alias becomes null and FormID 0 becomes null, so a
                            // binding can carry an alias, a form, both or neither.
                            bindings.Add(new QuestBinding
                            {
                                Name    = prop.Propertyname,
                                AliasId = prop.Data.ObjectData.Alias >= 0 ? prop.Data.ObjectData.Alias : null,
                                FormId  = prop.Data.ObjectData.FormID != 0 ? prop.Data.ObjectData.FormID : null,
                            });
                        }
                        break;
                    case VMADType.Int32:
                        // An Int32 or Float property with no data still adds a binding, with a
                        // null value.
                        bindings.Add(new QuestBinding { Name = prop.Propertyname, IntValue = prop.Data?.Int32Data });
                        break;
                    case VMADType.Float:
                        bindings.Add(new QuestBinding { Name = prop.Propertyname, FloatValue = prop.Data?.FloatData });
                        break;
                }
            }
        }
    }

    public StageActions DeriveStage(ushort stage, IReadOnlyDictionary<short, QuestObjectiveState> objectiveStates, IReadOnlyCollection<ushort> stagesDone, bool running, bool completed, Func<CTDA.ConditionsStruct, float?>? worldEval = null)
    {
        var actions = new StageActions();
        // Pass one: every objective whose completion stage equals this stage is completed, unless
        // its state already has the Completed flag.
        foreach (var (qobjIdx, completionStage) in objCompletionStage)
        {
            if (completionStage != stage) continue;
            if (objectiveStates.TryGetValue((short)qobjIdx, out var s) && s.HasFlag(QuestObjectiveState.Completed)) continue;
            actions.CompleteObjectives.Add((short)qobjIdx);
        }
        // Pass two picks the objective to display, starting with those whose completion stage is
        // this stage.
        var selected = objectiveIndices.Where(i => objCompletionStage.TryGetValue(i, out var completionStage) && completionStage == stage).ToList();
        // With no objective states at all, the lowest objective index is shown.
        if (selected.Count == 0 && objectiveStates.Count == 0 && objectiveIndices.Count > 0) selected = [objectiveIndices.Min()];
        if (selected.Count == 0)
        {
            // Otherwise fall back to objectives that are not yet displayed, whether or not their
            // completion stage is known.
            selected = objectiveIndices.Where(i => !(objectiveStates.TryGetValue((short)i, out var s) && s.HasFlag(QuestObjectiveState.Displayed))).ToList();
            if (selected.Count == 0)
            {
                // When every objective is displayed, look ahead to the smallest greater completion
                // stage; for example, with {0→10, 1→20, 2→20} and stage 15, nextStage is 20 and
                // indices 1 and 2 are selected, and the Min below shows only 1.
                int nextStage = objCompletionStage.Where(kv => kv.Value > stage).Select(kv => (int)kv.Value).DefaultIfEmpty(-1).Min();
                if (nextStage >= 0) selected = objCompletionStage.Where(kv => kv.Value == nextStage).Select(kv => kv.Key).ToList();
            }
        }
        // Several QOBJ rows can advance from the same stage; only the lowest
        // selected one is displayed per pass.
        var newlyDisplayed = selected.Count > 0 ? new List<ushort> { selected.Min() } : new List<ushort>();
        foreach (var i in newlyDisplayed)
        {
            // Only one index can reach here per call, so this guard only rules out a duplicate
            // within DisplayObjectives itself.
            if (!actions.DisplayObjectives.Contains((short)i)) actions.DisplayObjectives.Add((short)i);
            // Only target aliases that have a forced reference are filled; the others are left out
            // of FillAliases.
            foreach (var aliasId in TargetAliasesFor(i))
                if (aliasId >= 0 && aliasForcedRef.TryGetValue((uint)aliasId, out var form)) actions.FillAliases[(uint)aliasId] = form;
        }
        if (newlyDisplayed.Count > 0)
        {
            // newlyDisplayed holds a single index, so this is the objective shown for this call.
            var shownForThisStage = newlyDisplayed.Min();
            foreach (var (qobjIdx, state) in objectiveStates)
            {
                // Objectives numbered below the shown one that are displayed but not completed are
                // completed now; for example, showing 3 while 1 is displayed adds 1 to
                // CompleteObjectives.
                if (qobjIdx >= shownForThisStage) continue;
                if (state.HasFlag(QuestObjectiveState.Displayed) && !state.HasFlag(QuestObjectiveState.Completed) && !actions.CompleteObjectives.Contains(qobjIdx))
                    actions.CompleteObjectives.Add(qobjIdx);
            }
        }
        return actions;
    }

    /// <summary>
    /// Object or ObjectArray properties with these names, matched ignoring case, add their non-zero
    /// FormIDs to WatchedForms.
    /// </summary>
    private static readonly HashSet<string> WatchedFormPropertyNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "HolotapeToWatchFor",
            "ItemToWatchFor",
            "BookToWatchFor",
            "NoteToWatchFor",
            "RequiredItems",
            "ItemsToWatchFor",
            "ItemToCraft",
            "TargetObject",
        };

    private static readonly HashSet<string> CauserAliasPropertyNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // Alias-array properties whose values are alias references rather
            // than forms.
            "TriggeredByAliases",
            "ActivatedByAliases",
            "ItemChangedToAliases",
            "KilledByAliases",
            "ReadByAliases",
            "OpenedByAliases",
            "HitByAliases",
        };

    /// <summary>
    /// ObjectArray properties with these names add their non-zero FormIDs to CauserFactions.
    /// </summary>
    private static readonly HashSet<string> CauserFactionPropertyNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "TriggeredByFactions",
            "ActivatedByFactions",
            "KilledByFactions",
            "HitByFactions",
        };

    private static readonly HashSet<string> CauserReferencePropertyNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // Concrete references matched against the same causer vocabulary. These lists name a
            // reference form directly and must not be confused with alias-reference arrays.
            "TriggeredByReferences",
            "ActivatedByReferences",
            "KilledByReferences",
            "HitByReferences",
            "ItemChangedToReferences",
        };

    /// <summary>
    /// Int32 properties with these names set PlayerCauserType in addition to being stored in
    /// IntProperties.
    /// </summary>
    private static readonly HashSet<string> PlayerCauserTypePropertyNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "PlayerTriggerType",
            "PlayerActivateType",
            "PlayerPickupType",
        };
}
