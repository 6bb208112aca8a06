/*
 * Turns the VMAD script data of a quest record into rule objects for four recognized script
 * setups: menu-driven stage setters, kill-count managers, stage timers and an attacker/defender
 * assault rule. Each reader finds script entries by name, then looks up typed properties by
 * case-insensitive name. A missing property reads as 0, -1 or false, and the validity checks
 * depend on those defaults. Valid results are appended to killManagerRules or stageTimerRules, or
 * stored in assaultRule.
 */
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using System.Numerics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Server76.Logic.StoryTeller
{
    public sealed partial class QuestPlan
    {
        /// <summary>
        /// Returns null when the row or its properties are null, or when iStageToSet resolves to 0.
        /// Negative stage values are clamped to 0 before the ushort cast, so an iPrereqStage of -5
        /// becomes 0. MenuItemTarget keeps the raw int.
        /// </summary>
        static QuestAliasScript BuildMenuDataEntry(string scriptName, VMAD.ScriptpropertiesStruct row)
        {
            // Only vmInt properties match, and a missing or differently typed property yields 0.
            // This local function runs only after the null check below, so the row itself is known
            // to exist.
            int IntProp(string name)
                => row.Properties?.FirstOrDefault(p => p.Propertytype == VMADType.vmInt
                    && string.Equals(p.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.Int32Data ?? 0;

            if (row?.Properties == null)
                return null;

            var entry = new QuestAliasScript
            {
                Name = scriptName,
                StageToSet = (ushort)Math.Max(0, IntProp("iStageToSet")),
                PreReqStage = (ushort)Math.Max(0, IntProp("iPrereqStage")),
                TurnOffStage = (ushort)Math.Max(0, IntProp("iShutdownStage")),
                MenuItemTarget = IntProp("iMenuItemTarget")
            };

            // A zero StageToSet means the entry has nothing to do, so it is dropped even when the
            // other fields are set.
            if (entry.StageToSet == 0)
                return null;

            var terminal = row.Properties.FirstOrDefault(p => p.Propertytype == VMADType.vmObj
                && string.Equals(p.Propertyname, "TargetTerminal", StringComparison.OrdinalIgnoreCase))
                ?.Data?.ObjectData?.FormID ?? 0;

            // A form ID of 0 means TargetTerminal is absent, so no watched form is recorded.
            if (terminal != 0)
                entry.WatchedForms.Add(terminal);

            entry.KeywordToSend = row.Properties.FirstOrDefault(p => p.Propertytype == VMADType.vmObj
                && string.Equals(p.Propertyname, "KeywordToSend", StringComparison.OrdinalIgnoreCase))
                ?.Data?.ObjectData?.FormID ?? 0;

            return entry;
        }

        /// <summary>
        /// Produces at most one rule for each script named DefaultQuestOnKillManager. The helpers
        /// are declared inside the loop so they read the current script's properties.
        /// </summary>
        private void IndexQuestKillManagerRules(VMAD vmad)
        {
            foreach (var script in vmad?.Scripts ?? Enumerable.Empty<VMAD.ScriptStruct>())
            {
                uint Form(string name)
                    => script.Properties?.FirstOrDefault(property =>
                           property.Propertytype == VMADType.vmObj
                           && string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))
                       ?.Data?.ObjectData?.FormID ?? 0;

                // Defaults to -1 rather than 0, so that alias 0 still counts as present in the
                // check below.
                int Alias(string name)
                    => script.Properties?.FirstOrDefault(property =>
                           property.Propertytype == VMADType.vmObj
                           && string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))
                       ?.Data?.ObjectData?.Alias ?? -1;

                int Int(string name)
                    => script.Properties?.FirstOrDefault(property =>
                           property.Propertytype == VMADType.vmInt
                           && string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))
                       ?.Data?.Int32Data ?? 0;

                bool Bool(string name)
                    => script.Properties?.FirstOrDefault(property =>
                           property.Propertytype == VMADType.vmBool
                           && string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))
                       ?.Data?.BooleanData ?? false;

                if (!string.Equals(script.Scriptname, "DefaultQuestOnKillManager", StringComparison.OrdinalIgnoreCase))
                    continue;

                var victimKeyword = Form("VictimKeyword");
                var victimRace = Form("VictimRace");
                var victimCollection = Alias("RefCollection");
                var requiredVictims = Int("VictimsRequired");
                var objective = Int("VictimCountObjective");
                var stageToSet = Int("StageToSet");

                // A rule needs at least one way to identify victims: a keyword, a race, or a
                // collection alias of 0 or more.
                if (victimKeyword == 0 && victimRace == 0 && victimCollection < 0)
                    continue;
                if (requiredVictims <= 0)
                    continue;

                killManagerRules.Add(new QuestKillManagerRule
                {
                    VictimKeyword = victimKeyword,
                    VictimRace = victimRace,
                    VictimCollectionAlias = victimCollection,
                    RequiredVictims = requiredVictims,
                    Objective = objective > 0 && objective <= short.MaxValue ? (short)objective : (short)0,
                    CompletionStage = stageToSet > 0 && stageToSet <= ushort.MaxValue ? (ushort)stageToSet : (ushort)0,
                    TrackKillsImmediately = Bool("TrackKillsImmediately")
                });
            }
        }

        /// <summary>
        /// Produces at most one timer rule for each script named DefaultQuestSetStageOnTimerScript.
        /// A rule needs a completion stage that fits a ushort and a positive duration.
        /// </summary>
        private void IndexQuestStageTimerRules(VMAD vmad)
        {
            foreach (var script in vmad?.Scripts ?? Enumerable.Empty<VMAD.ScriptStruct>())
            {
                int Int(string name)
                    => script.Properties?.FirstOrDefault(property =>
                           property.Propertytype == VMADType.vmInt
                           && string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))
                       ?.Data?.Int32Data ?? 0;

                float Float(string name)
                    => script.Properties?.FirstOrDefault(property =>
                           property.Propertytype == VMADType.vmFloat
                           && string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))
                       ?.Data?.FloatData ?? 0f;

                bool Bool(string name)
                    => script.Properties?.FirstOrDefault(property =>
                           property.Propertytype == VMADType.vmBool
                           && string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))
                       ?.Data?.BooleanData ?? false;

                if (!string.Equals(script.Scriptname, "DefaultQuestSetStageOnTimerScript", StringComparison.OrdinalIgnoreCase))
                    continue;

                var startStage = Int("StageToStartTimer");
                var completionStage = Int("StageToSetOnTimerEnd");
                var duration = Float("TimerDuration");
                var startOnInit = Bool("StartTimerOnInit");

                if (completionStage <= 0 || completionStage > ushort.MaxValue)
                    continue;
                if (duration <= 0f)
                    continue;
                // A start stage is required only when the timer does not start on init.
                // StartTimerOnInit true with StageToStartTimer 0 is kept, with StartStage stored
                // as 0.
                if (!startOnInit && (startStage <= 0 || startStage > ushort.MaxValue))
                    continue;

                stageTimerRules.Add(new QuestStageTimerRule
                {
                    StartStage = startStage > 0 && startStage <= ushort.MaxValue ? (ushort)startStage : (ushort)0,
                    CompletionStage = (ushort)completionStage,
                    DurationSeconds = duration,
                    StartOnInit = startOnInit
                });
            }
        }

        /// <summary>
        /// Needs two scripts: the first whose name contains either assault script name, and the one
        /// named exactly rescript. If either script or its properties is missing, nothing is
        /// changed.
        /// </summary>
        private void IndexAssaultRule(VMAD vmad)
        {
            if (vmad?.Scripts == null)
                return;

            var assault = vmad.Scripts.FirstOrDefault(s =>
                (s.Scriptname?.Contains("REAssaultQuestScript", StringComparison.OrdinalIgnoreCase) ?? false)
                || (s.Scriptname?.Contains("REWhitespringAssaultQuestScript", StringComparison.OrdinalIgnoreCase) ?? false));

            var result = vmad.Scripts.FirstOrDefault(s =>
                string.Equals(s.Scriptname, "rescript", StringComparison.OrdinalIgnoreCase));

            // Negative aliases are ignored and duplicates are skipped, so each list holds each
            // alias index once, stored as uint.
            void AddAlias(List<uint> into, short alias)
            {
                if (alias < 0) return;
                if (!into.Contains((uint)alias)) into.Add((uint)alias);
            }

            // Reads from the assault script's properties. This helper and AddArray are called only
            // after the null check below has passed.
            void AddSingle(List<uint> into, string prop)
            {
                var p = assault.Properties.FirstOrDefault(j => j.Propertytype == VMADType.vmObj && string.Equals(j.Propertyname, prop, StringComparison.OrdinalIgnoreCase));
                if (p?.Data?.ObjectData != null) AddAlias(into, p.Data.ObjectData.Alias);
            }

            void AddArray(List<uint> into, string prop)
            {
                var arr = assault.Properties.FirstOrDefault(n => n.Propertytype == VMADType.vmObj_Array && string.Equals(n.Propertyname, prop, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectDataArray;
                if (arr == null) return;
                foreach (var e in arr)
                    AddAlias(into, e.Alias);
            }

            if (assault?.Properties == null || result?.Properties == null)
                return;

            var rule = new QuestAssaultRule();

            // The single alias property and the links array feed the same list. Alias_Attackers 3
            // plus AttackerLinks [3, 5] gives [3, 5].
            AddSingle(rule.AttackerAliases, "Alias_Attackers");
            AddArray(rule.AttackerAliases, "AttackerLinks");
            AddSingle(rule.DefenderAliases, "Alias_Defenders");
            AddArray(rule.DefenderAliases, "DefenderLinks");

            // Each DeadCountGroups struct supplies a description and a stage. Entries with no
            // description or with a stage of 0 or less are skipped.
            var dcg = result.Properties.FirstOrDefault(p => p.Propertytype == VMADType.vmStruct_Array && string.Equals(p.Propertyname, "DeadCountGroups", StringComparison.OrdinalIgnoreCase))?.Data?.ScriptArray;
            foreach (var entry in dcg ?? Enumerable.Empty<VMAD.ScriptpropertiesStruct>())
            {
                // The description is matched by name only, with no check on its property type.
                var desc = entry.Properties?.FirstOrDefault(p => string.Equals(p.Propertyname, "description", StringComparison.OrdinalIgnoreCase))?.Data?.LenStringData;
                var stage = entry.Properties?.FirstOrDefault(p => p.Propertytype == VMADType.vmInt && string.Equals(p.Propertyname, "StageToSet", StringComparison.OrdinalIgnoreCase))?.Data?.Int32Data ?? 0;
                if (stage <= 0 || string.IsNullOrEmpty(desc)) continue;
                // Attacker is tested first, so a description that contains both words sets the
                // attackers stage. A later matching entry overwrites an earlier one.
                if (desc.Contains("Attacker", StringComparison.OrdinalIgnoreCase)) rule.AttackersDeadStage = (ushort)stage;
                else if (desc.Contains("Defender", StringComparison.OrdinalIgnoreCase)) rule.DefendersDeadStage = (ushort)stage;
            }

            // When rule.Valid is false, any previously stored assaultRule is left in place.
            if (rule.Valid) assaultRule = rule;
        }
    }
}
