using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;

namespace Server76.Logic.StoryTeller
{
    /// <summary>
    /// The resolved plan of one quest: its objectives, scenes and script
    /// bindings, read by the story-teller.
    /// </summary>
    public sealed partial class QuestPlan
    {
        /// <summary>The links derived statically from the quest's authoring
        /// records: objective completion → stage, objective targets →
        /// aliases, scene start/end and phases → stages, and the script's
        /// property bindings.</summary>
        public IEnumerable<StoryTellerLink> DebugInferredLinks()
        {
            // QUST objectives — the stage each one sets and the aliases it targets.
            foreach (QuestObjective objective in def?.Objectives ?? Enumerable.Empty<QuestObjective>())
            {
                // A null or zero StageToSet yields no completion link, so only stages from 1 up
                // are reported.
                if (objective.StageToSet is { } stage && stage > 0)
                    yield return Link("Objective", objective.Index.ToString(), ObjectiveLabel(objective),
                        "CompletesTo", "Stage", stage.ToString(),
                        $"Stage {stage}",
                        "QUST objective SNAM");

                // Null Targets counts as no targets, so the objective still yields its stage link.
                foreach (QuestObjectiveTarget target in objective.Targets ?? Enumerable.Empty<QuestObjectiveTarget>())
                {
                    // A negative alias means no alias target. It is skipped before the uint cast,
                    // which would otherwise wrap it to a huge alias id.
                    if (target.Alias < 0) continue;
                    yield return Link("Objective", objective.Index.ToString(), ObjectiveLabel(objective),
                        "TargetsAlias", "Alias", target.Alias.ToString(),
                        AliasName((uint)target.Alias), "QUST objective QSTA");
                }
            }

            foreach (SCEN scene in scenes)
            {
                // A scene with no editor id is labelled by its form id in hex, e.g. 0x0001A2B3.
                string sceneLabel = string.IsNullOrWhiteSpace(scene.EditorId)
                    ? $"0x{scene.FormID:X8}"
                    : scene.EditorId;

                // A null SetParentQuestStage or an OnBegin of zero yields no link. Zero is treated
                // as unset.
                if (scene.SetParentQuestStage is { OnBegin: > 0 } onBegin)
                    yield return Link("Stage", onBegin.OnBegin.ToString(),
                        $"Stage {onBegin.OnBegin}", "Starts", "Scene", scene.FormID.ToString(),
                        sceneLabel, "SCEN OnBegin");

                // This check is separate from the OnBegin one, so a single scene can yield both a
                // start link and a completion link.
                if (scene.SetParentQuestStage is { OnEnd: > 0 } onEnd)
                    yield return Link("Scene", scene.FormID.ToString(), sceneLabel,
                        "CompletesTo", "Stage", onEnd.OnEnd.ToString(),
                        $"Stage {onEnd.OnEnd}", "SCEN OnEnd");

                // Phase links are labelled "scene:phase" and use the same zero-means-unset rule as
                // the scene's own stages.
                foreach (SCEN.ScenePhase phase in scene.PhaseList ?? Enumerable.Empty<SCEN.ScenePhase>())
                {
                    if (phase.ParentStageOnStart > 0)
                        yield return Link("Stage", phase.ParentStageOnStart.ToString(),
                            $"Stage {phase.ParentStageOnStart}", "StartsPhase", "Scene", scene.FormID.ToString(),
                            sceneLabel + ":" + phase.Name, "SCEN phase start");

                    if (phase.ParentStageOnCompletion > 0)
                        yield return Link("Scene", scene.FormID.ToString(), sceneLabel + ":" + phase.Name,
                            "CompletesTo", "Stage", phase.ParentStageOnCompletion.ToString(),
                            $"Stage {phase.ParentStageOnCompletion}", "SCEN phase completion");
                }
            }

            // VMAD — the script's direct property assignments.
            foreach (QuestBinding binding in bindings)
            {
                // The three checks are independent, so one binding yields a link for each
                // populated field, from none up to three.
                if (binding.AliasId is { } alias)
                    yield return Link("Binding", binding.Name, binding.Name, "FillsAlias", "Alias",
                        alias.ToString(),
                        AliasName((uint)alias), "QUST VMAD property");

                if (binding.FormId is { } form)
                    yield return Link("Binding", binding.Name, binding.Name, "ReferencesForm", "Form",
                        form.ToString(),
                        $"0x{form:X8}", "QUST VMAD property");

                if (binding.IntValue is { } number)
                    yield return Link("Binding", binding.Name, binding.Name, "Value", "Form",
                        number.ToString(),
                        number.ToString(),
                        "QUST VMAD property");
            }
        }
    }

    /// <summary>
    /// Identifies the session-only quests and removes the vault-mission
    /// actor values from a player's value set.
    /// </summary>
    internal static class SessionOnlyActivities
    {
        /// <summary>True when <paramref name="def"/> is a session-only
        /// quest: one of the session quest types, or an editor id matching
        /// the vault-mission pattern.</summary>
        internal static bool Is(QUST def)
        {
            if (def == null) return false;
            // A null General gives a null type that matches no case, so the quest falls through to
            // the editor id test.
            switch (def.General?.QuestType)
            {
                case QuestType.Script:
                case QuestType.DialogueC1:
                case QuestType.DialogueC2:
                case QuestType.DialogueC3:
                case QuestType.Repeatable:
                    return true;
            }
            // The match is anchored and case-insensitive. V94, v96_3, V94_12_Personal,
            // V96Instance, V94Misc and VaultSystem all match, but V94_Extra does not.
            return !string.IsNullOrEmpty(def.EditorId) && VaultMissionEditorId.IsMatch(def.EditorId);
        }

        /// <summary>Membership cache for <see cref="IsForm"/>, keyed by
        /// quest form id.</summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<uint, bool> byForm = new();

        /// <summary>Form-keyed <see cref="Is"/>: the record is looked up in
        /// the ESM first, then in the data service.</summary>
        internal static bool IsForm(Logic.Services.ServiceClasses.WorldStateService world, uint questFormId)
        {
            // A zero form id or a null world returns false and is never cached.
            if (questFormId == 0 || world == null) return false;
            // The result is cached whether true or false, but only once a record was found.
            if (byForm.TryGetValue(questFormId, out bool cached)) return cached;
            // The ESM is tried first. The data service is only the fallback when the ESM has no
            // record.
            QUST def = world.ESM?.GetRawTyped<QUST>(questFormId, "QUST")
                ?? world.DataService?.Get<QUST>(questFormId);
            // A missing record is not cached, so a later call can still find it once the record is
            // loaded.
            if (def == null) return false;
            // Concurrent callers may compute the same entry at once. Each writes the same value,
            // so the last write wins.
            return byForm[questFormId] = Is(def);
        }

        /// <summary><see cref="IsForm"/> for a quest index, resolved to its
        /// form id through the data service.</summary>
        internal static bool IsIndex(Logic.Services.ServiceClasses.WorldStateService world, uint questIndex)
        {
            // Index 0 is rejected here. An index that resolves to form id 0 is rejected inside
            // IsForm.
            if (questIndex == 0 || world?.DataService == null) return false;
            return IsForm(world, world.DataService.GetQUSTForm(questIndex));
        }

        /// <summary>
        /// Editor ids of the vault-mission quests.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex VaultMissionEditorId =
            new System.Text.RegularExpressions.Regex(
                @"^(V94|V96)(_\d+(_Personal)?|Instance|Misc)?$|^VaultSystem$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Removes every vault-mission actor value from
        /// <paramref name="values"/>.
        /// </summary>
        internal static void RemoveVaultMissionActorValues(System.Collections.Generic.IDictionary<uint, float> values)
        {
            // A null set is a no-op.
            if (values == null) return;
            // Removing an id that is not present does nothing, so sets lacking some of these
            // values are fine.
            foreach (uint formId in VaultMissionActorValues) values.Remove(formId);
        }

        /// <summary>
        /// The form ids of the vault-mission actor values.
        /// </summary>
        internal static readonly uint[] VaultMissionActorValues = new uint[]
        {
            4206646,
            4206647,
            4206649,
            4206650,
            5628601
        };
    }
}
