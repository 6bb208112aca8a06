/*
 * Drives quest progress from player events: items entering the owner's inventory, authored form
 * links, trigger-volume entry and exit, scripted object events and terminal menu picks. The public
 * Notify entry points only act while the quest is Active and only for the owning player. They then
 * scan the plan's alias scripts or link graph and call CompleteObjective, SetStage,
 * DisplayObjective or the actor-value helpers. Every rule is judged against the same shared state:
 * CurrentStage, stagesDone, objectiveStates, textVars and the filled aliases. Checkpoint and
 * daily-reputation logic reads and writes actor values on the owner through the GetOwnerActorValue
 * and SetOwnerActorValue pair.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Globalization;

namespace Server76.Logic.StoryTeller {
    public sealed partial class StoryTeller {
        /// <summary>
        /// Complete every count-based objective rule watching this form once the actor holds the
        /// required amount, then set the rule's authored stage if it is still ahead.
        /// </summary>
        private bool TryCompleteObjectiveCountRules(uint refId, uint baseFormId, Actor actor) {
            // Text variables are refreshed before any rule is judged, so HUD counts follow the
            // inventory even when nothing completes.
            UpdateItemCountTextVariables(actor);
            bool completed = false;
            foreach (uint aliasId in plan.AliasIdsWithScripts) {
                foreach (var script in plan.AliasScriptsFor(aliasId)) {
                    // Only scripts that name a positive objective and watch at least one form
                    // count as count rules.
                    if (script.ObjectiveToComplete <= 0 || script.WatchedForms.Count == 0) {
                        continue;
                    }
                    // The event matches on either the reference id or the base form; a baseFormId
                    // of 0 means only the reference id can match. Both callers in this class pass
                    // refId 0, so for them the match rests on the base form.
                    if (!script.WatchedForms.Contains(refId) && (baseFormId == 0 || !script.WatchedForms.Contains(baseFormId))) {
                        continue;
                    }
                    // A rule is closed once the current stage has reached its turn-off stage or
                    // that stage was ever done. For example, TurnOffStage 50 with CurrentStage 40
                    // is still closed if 50 is in stagesDone.
                    if (script.TurnOffStage != 0 && (CurrentStage >= script.TurnOffStage || stagesDone.Contains(script.TurnOffStage))) {
                        continue;
                    }
                    // A prerequisite is met either by the current stage being at or past it or by
                    // having been done at some point.
                    if (script.PreReqStage != 0 && CurrentStage < script.PreReqStage && !stagesDone.Contains(script.PreReqStage)) {
                        continue;
                    }
                    // An objective with no recorded state defaults to no flags, so it counts as
                    // not completed.
                    QuestObjectiveState state = objectiveStates.TryGetValue((short)script.ObjectiveToComplete, out QuestObjectiveState known) ? known : default;
                    if (state.HasFlag(QuestObjectiveState.completed)) {
                        continue;
                    }
                    // Counts of all watched forms are added together, and a missing inventory or
                    // item counts 0. For example, watched forms holding 2 and 1 meet a
                    // RequiredAmount of 3.
                    int held = 0;
                    foreach (uint form in script.WatchedForms) {
                        held += (int)(actor.Inventory?.GetItem(form)?.Count ?? 0);
                    }
                    if (held < script.RequiredAmount) {
                        continue;
                    }
                    Logging.Write(LogLevel.Debug, "StoryTeller: {0} inventory rule {1} satisfied ({2}/{3}) — completing objective {4}", QuestIndex, script.Name, held, script.RequiredAmount, script.ObjectiveToComplete);
                    CompleteObjective((short)script.ObjectiveToComplete, 0);
                    // The stage is set only while the quest is still Active after the completion,
                    // only forward, and never for a stage already done.
                    if (Active && script.StageToSet != 0 && script.StageToSet > CurrentStage && !stagesDone.Contains(script.StageToSet)) {
                        SetStage(script.StageToSet, true);
                    }
                    // The result reports a completed objective even when no stage was set.
                    completed = true;
                }
            }
            return completed;
        }

        /// <summary>Keep the item-count / required-amount text variables of watched items in sync with the actor's inventory.</summary>
        private void UpdateItemCountTextVariables(Actor? actor) {
            // With no actor, the text variables keep their current values.
            if (actor is null) {
                return;
            }
            bool changed = false;
            foreach (uint aliasId in plan.AliasIdsWithScripts) {
                foreach (var script in plan.AliasScriptsFor(aliasId)) {
                    if (script.WatchedForms.Count == 0 || !script.IntProperties.TryGetValue("ItemCountTextVar", out int countVar)) {
                        continue;
                    }
                    // The sum is taken as a float because text variable values are compared as
                    // floats.
                    float held = script.WatchedForms.Sum(form => (float)(actor.Inventory?.GetItem(form)?.Count ?? 0));
                    // A write happens only when no text variable with this id already holds
                    // exactly this value, so unchanged counts cause no HUD refresh.
                    if (!textVars.Any(t => (int)t.Id == countVar && t.Value == held)) {
                        SetTextVariable((uint)countVar, held);
                        changed = true;
                    }
                    // The required-amount variable is written only when the script authors one,
                    // and it is compared the same exact way.
                    if (script.IntProperties.TryGetValue("ItemRequiredAmountTextVar", out int requiredVar) &&
                        !textVars.Any(t => (int)t.Id == requiredVar && t.Value == script.RequiredAmount)) {
                        SetTextVariable((uint)requiredVar, script.RequiredAmount);
                        changed = true;
                    }
                }
            }
            // At most one HUD refresh per pass, however many variables changed.
            if (changed) {
                RefreshHud(null, 0, null);
            }
        }

        /// <summary>Display alias-script objectives whose show stage has been reached and whose turn-off stage has not.</summary>
        private void ApplyAliasScriptObjectiveWindows() {
            // Counts are synced against the owner first, so an objective shown below displays
            // current numbers.
            UpdateItemCountTextVariables(OwnerActor);
            foreach (uint aliasId in plan.AliasIdsWithScripts) {
                foreach (var script in plan.AliasScriptsFor(aliasId)) {
                    // Scripts that complete no objective fall back to ObjectiveIndex, so
                    // display-only scripts also open a window.
                    int objective = script.ObjectiveToComplete > 0 ? script.ObjectiveToComplete : script.ObjectiveIndex;
                    if (objective <= 0 || script.StageToShowObjective == 0) {
                        continue;
                    }
                    // The show stage counts as reached if the current stage is at or past it or it
                    // was ever done.
                    if (CurrentStage < script.StageToShowObjective && !stagesDone.Contains(script.StageToShowObjective)) {
                        continue;
                    }
                    if (script.TurnOffStage != 0 && (CurrentStage >= script.TurnOffStage || stagesDone.Contains(script.TurnOffStage))) {
                        continue;
                    }
                    QuestObjectiveState state = objectiveStates.TryGetValue((short)objective, out QuestObjectiveState known) ? known : default;
                    // Objectives already displayed or already completed are not displayed again.
                    if (!state.HasFlag(QuestObjectiveState.displayed) && !state.HasFlag(QuestObjectiveState.completed)) {
                        DisplayObjective((short)objective, 0);
                    }
                }
            }
            // Runs after the windows open, so items the owner held beforehand can complete newly
            // shown objectives at once.
            TryCompleteHeldObjectiveCountRules();
        }

        /// <summary>Re-check count rules against what the owner already holds.</summary>
        private bool TryCompleteHeldObjectiveCountRules() {
            Actor? actor = OwnerActor;
            // Without an Active quest and an owner actor, nothing can be checked.
            if (!Active || actor is null) {
                return false;
            }
            bool completed = false;
            foreach (uint aliasId in plan.AliasIdsWithScripts) {
                // Scripts and watched forms are copied to lists, so the loops run over a fixed
                // snapshot while nested calls set stages.
                foreach (var script in plan.AliasScriptsFor(aliasId).ToList()) {
                    if (script.ObjectiveToComplete <= 0 || script.WatchedForms.Count == 0) {
                        continue;
                    }
                    // Each watched form runs the whole count-rule scan with that form as the base
                    // form. Objectives completed on an earlier pass are skipped by the
                    // completed-flag check.
                    foreach (uint form in script.WatchedForms.ToList()) {
                        // Active is re-read per form, so work stops once a stage change
                        // deactivates the quest.
                        if (Active) {
                            completed |= TryCompleteObjectiveCountRules(0, form, actor);
                        }
                    }
                }
            }
            return completed;
        }

        public bool NotifyInventoryItemAdded(uint itemBaseFormId, Actor actor) {
            // Other players' inventories and a zero base form are ignored.
            if (!Active || actor == null || actor.EntityId != OwningPlayer || itemBaseFormId == 0) {
                return false;
            }
            return TryCompleteObjectiveCountRules(0, itemBaseFormId, actor);
        }

        /// <summary>
        /// Authored link graph: a Form or FormType source related by <paramref name="kind"/> either sets
        /// an actor value on the owner or sets a stage.
        /// </summary>
        private bool TryAdvanceStageForFormLink(uint refId, uint baseFormId, string kind) {
            bool advanced = false;
            bool actorValueChanged = false;
            foreach (StoryTellerLink link in plan.LinkGraph.Links) {
                // Sources with a null From or a type other than Form or FormType are skipped.
                bool isForm = link?.From != null && string.Equals(link.From.Type, "Form", StringComparison.OrdinalIgnoreCase);
                bool isFormType = link?.From != null && string.Equals(link.From.Type, "FormType", StringComparison.OrdinalIgnoreCase);
                if (!isForm && !isFormType) {
                    continue;
                }
                // The link's Relation must equal the event kind, ignoring case.
                if (link.To == null || !string.Equals(link.Relation, kind, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                uint sourceFormId;
                if (isForm) {
                    // A Form source holds a hex form id, which must equal either the reference id
                    // or the base form.
                    if (!TryParseHexForm(link.From.Id, out sourceFormId)) {
                        continue;
                    }
                    if (sourceFormId != refId && sourceFormId != baseFormId) {
                        continue;
                    }
                }
                else {
                    // A FormType source holds a record signature. It is compared, ignoring case,
                    // with the ESM record of the base form, or of the reference when no base form
                    // is known.
                    uint candidate = baseFormId != 0 ? baseFormId : refId;
                    string? signature = candidate != 0 ? world.ESM?.GetRawForm(candidate)?.Signature : null;
                    if (signature == null || !string.Equals(signature, link.From.Id, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    sourceFormId = candidate;
                }
                // The flags are raised only when ApplyActorValueLink reports a real change.
                if (string.Equals(link.To.Type, "ActorValue", StringComparison.OrdinalIgnoreCase)) {
                    if (ApplyActorValueLink(link.To, sourceFormId, kind)) {
                        advanced = true;
                        actorValueChanged = true;
                    }
                }
                else if (string.Equals(link.To.Type, "Stage", StringComparison.OrdinalIgnoreCase) && ushort.TryParse(link.To.Id, out ushort stage) && stage != 0) {
                    // A stage link only moves forward unless the graph allows out-of-order stages,
                    // and never re-sets a done stage. For example, CurrentStage 30 and a link to
                    // stage 20 are skipped unless out-of-order stages are allowed.
                    if ((plan.LinkGraph.AllowOutOfOrderStages || stage > CurrentStage) && !stagesDone.Contains(stage)) {
                        Logging.Write(LogLevel.Debug, "StoryTeller: {0} form 0x{1:X8} ({2}) matched authored {3} link — setting stage {4}", QuestIndex, sourceFormId, kind, isForm ? "form" : "form-type", stage);
                        SetStage(stage, true);
                        advanced = true;
                    }
                }
            }
            // Conditioned objective targets are recomputed once after all links, and only if an
            // actor value actually changed.
            if (actorValueChanged && Active) {
                RefreshConditionedObjectiveTargets();
            }
            return advanced;
        }

        private bool ApplyActorValueLink(StoryTellerLinkNode to, uint sourceFormId, string kind) {
            // The target id is a hex AVIF, and an unparsable or zero id applies nothing.
            if (!TryParseHexForm(to.Id, out uint avif)) {
                return false;
            }
            // A blank value means 1. A false result here (no owner, or the value already equal)
            // also skips re-evaluating the aggregates.
            if (!SetOwnerActorValue(avif, ParseLinkValue(to.Value))) {
                return false;
            }
            Logging.Write(LogLevel.Debug, "StoryTeller: {0} form 0x{1:X8} ({2}) matched authored ActorValue link — setting AVIF 0x{3:X8} on {4}", QuestIndex, sourceFormId, kind, avif, OwningPlayer);
            // Aggregates are re-checked after every real change, so one link can cascade into an
            // aggregate's actor value.
            EvaluateActorValueAggregates();
            return true;
        }

        /// <summary>An aggregate sets its actor value once every required actor value holds the required value.</summary>
        private void EvaluateActorValueAggregates() {
            foreach (StoryTellerAggregate aggregate in plan.LinkGraph.Aggregates) {
                if (aggregate?.Set == null || !string.Equals(aggregate.Type, "ActorValue", StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                // A blank or unparsable RequireValue defaults to 1.
                float requireValue = ParseLinkValue(aggregate.RequireValue);
                if (aggregate.Requires == null || aggregate.Requires.Count == 0) {
                    continue;
                }
                // Every required id must parse and hold exactly the required value, as a float
                // comparison; one unparsable id blocks the aggregate.
                if (!aggregate.Requires.All(hex => TryParseHexForm(hex, out uint required) && GetOwnerActorValue(required) == requireValue)) {
                    continue;
                }
                // SetOwnerActorValue returns false when the target already holds the value, so the
                // log below only appears on a real change.
                if (!TryParseHexForm(aggregate.Set.Id, out uint target) || !SetOwnerActorValue(target, ParseLinkValue(aggregate.Set.Value))) {
                    continue;
                }
                Logging.Write(LogLevel.Debug, "StoryTeller: {0} aggregate satisfied ({1} requirement(s)) — setting AVIF 0x{2:X8} on {3}", QuestIndex, aggregate.Requires.Count, target, OwningPlayer);
            }
        }

        private static float ParseLinkValue(string text) {
            if (string.IsNullOrWhiteSpace(text)) {
                return 1f;
            }
            // Parsing uses the invariant culture, so "0.5" reads the same on any server locale,
            // and anything unparsable falls back to 1.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 1f;
        }

        /// <summary>
        /// Strips every "0x" or "0X" and parses the rest as hex, so "0x1A" gives 26. A zero result
        /// counts as failure.
        /// </summary>
        private static bool TryParseHexForm(string text, out uint formId) =>
            uint.TryParse((text ?? string.Empty).Replace("0x", string.Empty).Replace("0X", string.Empty), NumberStyles.HexNumber, null, out formId) && formId != 0;

        /// <summary>Fill the player, camp-object and companion aliases of a companion camp quest.</summary>
        public void FillCompanionCampAliases(uint companionEntityId, uint campObjectEntityId, uint playerEntityId) {
            // With no definition or no reference aliases, nothing is filled.
            if (def?.RefAliases == null) {
                return;
            }
            foreach (RefAlias refAlias in def.RefAliases) {
                // Player names are checked first, then "CampObject", and every other alias gets
                // the companion. A zero id leaves that alias unfilled.
                if (IsPlayerAlias(refAlias.Name)) {
                    if (playerEntityId != 0) {
                        SetAliasInternal(refAlias.Id, playerEntityId, playerEntityId, 0);
                    }
                }
                else if (string.Equals(refAlias.Name, "CampObject", StringComparison.OrdinalIgnoreCase)) {
                    if (campObjectEntityId != 0) {
                        SetAliasInternal(refAlias.Id, campObjectEntityId, campObjectEntityId, 0);
                    }
                }
                else if (companionEntityId != 0) {
                    SetAliasInternal(refAlias.Id, companionEntityId, companionEntityId, 0);
                }
            }

            static bool IsPlayerAlias(string name) =>
                string.Equals(name, "Player", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "PlayerRef", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "currentPlayer", StringComparison.OrdinalIgnoreCase);
        }

        private ushort ApplyCheckpointResume(AccountSession owner, ushort requestedStage) {
            // Without a checkpoint AVIF, checkpoint stages or an active actor, the requested stage
            // stands.
            if (plan.CheckpointAvif == 0 || plan.CheckpointStages.Count == 0 || owner?.ActiveActor is not { } player) {
                return requestedStage;
            }
            // Float and short values are used as-is, and a bool reads as 1 or 0. Any other type or
            // a missing value reads as 0.
            float checkpointValue = player.GetActorValue(plan.CheckpointAvif) switch {
                FloatActorValue av => av.Value,
                ShortActorValue av => av.Value,
                BoolActorValue av => av.Value ? 1f : 0f,
                _ => 0f
            };
            // Picks the stage of the highest Stat not above the value. With entries Stat 1 to
            // stage 20 and Stat 3 to stage 40, a value of 2 gives stage 20. If no entry qualifies,
            // the result is 0.
            ushort checkpointStage = plan.CheckpointStages
                .Where(c => c.Stat <= checkpointValue)
                .OrderByDescending(c => c.Stat)
                .Select(c => c.Stage)
                .FirstOrDefault();
            // A checkpoint can only move the resume point forward, never below the requested
            // stage.
            if (checkpointStage <= requestedStage) {
                return requestedStage;
            }
            Logging.Write(LogLevel.Debug, "StoryTeller: {0} checkpoint AVIF 0x{1:X8}={2} resumes at stage {3} (requested {4})", QuestIndex, plan.CheckpointAvif, checkpointValue, checkpointStage, requestedStage);
            return checkpointStage;
        }

        /// <summary>Raise the owner's checkpoint stat to the floor authored for this stage.</summary>
        private void RecordCheckpoint(ushort stage) {
            if (plan.CheckpointAvif == 0 || plan.CheckpointStages.Count == 0) {
                return;
            }
            // The floor is the highest Stat authored for this stage, or 0 when the stage has no
            // entry.
            int floor = plan.CheckpointStages.Where(c => c.Stage == stage).Select(c => c.Stat).DefaultIfEmpty(0).Max();
            if (floor <= 0) {
                return;
            }
            // The stat is only raised: a current value of 3 with a floor of 2 stays 3.
            if (GetOwnerActorValue(plan.CheckpointAvif) < floor) {
                SetOwnerActorValue(plan.CheckpointAvif, floor);
            }
        }

        private void ApplyDailyReputationRewards(ushort stage) {
            // Externally driven quests and quests with no owner actor grant no daily reputation.
            if (OwnerActor is not { } owner || externallyDriven) {
                return;
            }
            // One timestamp is captured, so every reward and the recorded claim use the same day.
            DateTime now = DateTime.UtcNow;
            bool claimedNow = false;
            // ForDay is given the done-stage check and the owner's claim map, which it uses to
            // decide which rewards apply.
            foreach (var reward in DailyReputationRewards.ForDay(QuestFormID, stage, stagesDone.Contains, owner.DailyReputationClaims, now)) {
                GLOB? amountGlobal = world.DataService.Get<GLOB>(reward.AmountGlobal);
                // A reward whose amount global cannot be found is skipped and does not count as
                // claimed.
                if (amountGlobal is null) {
                    continue;
                }
                float next = DailyReputationRewards.Apply(GetOwnerActorValue(reward.ActorValue), amountGlobal.Fltv);
                // The new value is also passed truncated to short as the last argument.
                owner.SetActorValue(reward.ActorValue, next, false, 0f, 0f, 0f, (short)next);
                claimedNow = true;
            }
            // A claim is recorded when any reward was applied, and always for one specific quest
            // and stage pair. It is stored under ClaimKey with the day ResetDay returns.
            if (claimedNow || (QuestFormID == 5547802 && stage == 9998)) {
                owner.DailyReputationClaims[DailyReputationRewards.ClaimKey(QuestFormID, stage)] = DailyReputationRewards.ResetDay(now);
            }
        }

        /// <summary>
        /// A missing owner, a missing value or an unhandled type reads as 0.
        /// </summary>
        private float GetOwnerActorValue(uint avif) => OwnerActor?.GetActorValue(avif) switch {
            FloatActorValue av => av.Value,
            ShortActorValue av => av.Value,
            BoolActorValue av => av.Value ? 1f : 0f,
            _ => 0f
        };

        private bool SetOwnerActorValue(uint avif, float value) {
            // Returns true only for a real write; no owner, or an unchanged value, returns false.
            if (OwnerActor is not { } owner || GetOwnerActorValue(avif) == value) {
                return false;
            }
            owner.SetActorValue(avif, value);
            return true;
        }

        private bool TryAdvanceStageForWatchedForm(uint refId, TesObject? live, string kind) {
            // Event kinds with no entry in AliasScriptEventNames cannot advance anything.
            if (!AliasScriptEventNames.TryGetValue(kind, out string[]? activatorEvents)) {
                return false;
            }
            uint baseFormId = live?.ReferenceFormID ?? 0;
            // When the live object gives no base form, the base is read from the ESM reference
            // record.
            if (baseFormId == 0 && world.ESM?.GetRawForm(refId) is TESObjectREFR raw) {
                baseFormId = raw.BaseObjectFormId;
            }

            bool advanced = false;
            foreach (uint aliasId in plan.AliasIdsWithScripts) {
                foreach (var script in plan.AliasScriptsFor(aliasId)) {
                    // Only forward stage-setting scripts without an objective qualify; scripts
                    // that complete an objective are handled by TryCompleteObjectiveCountRules.
                    if (script.WatchedForms.Count == 0 || script.StageToSet == 0 || script.StageToSet <= CurrentStage || script.ObjectiveToComplete > 0) {
                        continue;
                    }
                    if (!script.WatchedForms.Contains(refId) && (baseFormId == 0 || !script.WatchedForms.Contains(baseFormId))) {
                        continue;
                    }
                    // The script's name must fit the event kind through the kind's event names.
                    if (!ScriptNameMatchesKind(kind, activatorEvents, script.Name)) {
                        continue;
                    }
                    // A required amount above one is summed across every watched form in the owner's inventory.
                    if (script.RequiredAmount > 1 &&
                        script.WatchedForms.Sum(form => (int)(OwnerActor?.Inventory?.GetItem(form)?.Count ?? 0)) < script.RequiredAmount) {
                        continue;
                    }
                    if (script.TurnOffStage != 0 && (CurrentStage >= script.TurnOffStage || stagesDone.Contains(script.TurnOffStage))) {
                        continue;
                    }
                    if (script.PreReqStage != 0 && CurrentStage < script.PreReqStage && !stagesDone.Contains(script.PreReqStage)) {
                        continue;
                    }
                    Logging.Write(LogLevel.Debug, "StoryTeller: {0} watched form 0x{1:X8} ({2}) matched alias script {3} — setting authored stage {4}", QuestIndex, refId, kind, script.Name, script.StageToSet);
                    SetStage(script.StageToSet, true);
                    advanced = true;
                }
            }
            return advanced;
        }

        private bool AliasBaseFormMatches(Alias? alias, uint baseFormId) {
            // Empty alias slots (0 or uint.MaxValue) never match.
            if (alias is null || alias.EntityId is 0 or uint.MaxValue) {
                return false;
            }
            // The live entity's base form is tried first, and the ESM reference record only when
            // that fails.
            if (ResolveEntity(alias.EntityId) is { } live && live.ReferenceFormID == baseFormId) {
                return true;
            }
            return world.ESM?.GetRawForm(alias.EntityId) is TESObjectREFR rawRef && rawRef.BaseObjectFormId == baseFormId;
        }

        public bool NotifyBoundsLeft(uint targetEntityId, Actor actor) {
            // Only the owner, and only a target that resolves to a quest trigger volume, can
            // trigger a leave event.
            if (!Active || actor == null || actor.EntityId != OwningPlayer || ResolveEntity(targetEntityId) is not { } probe || !probe.IsQuestTriggerVolume()) {
                return false;
            }
            bool advanced = false;
            // Distinct ensures each alias fires once, even if several of its handles match.
            foreach (var targetAlias in aliases.Values
                .Where(a => AliasMatchesTarget(a, targetEntityId, probe))
                .Select(a => a.AliasId)
                .Distinct()
                .ToList()) {
                // Leaving is handled only through authored "boundsleave" alias scripts, with no
                // objective or quest-brain routing as on entry.
                if (AliasHasScriptForKind(targetAlias, "boundsleave") && TryAdvanceStageForAliasScript(targetAlias, "boundsleave", actor.EntityId)) {
                    advanced = true;
                }
            }
            return advanced;
        }

        /// <summary>
        /// A bounds entry is routed to an alias only when an active objective targets it, it has an
        /// authored bounds script, or the quest brain watches its bounds event.
        /// </summary>
        public bool NotifyBoundsEntered(uint targetEntityId, Actor actor) {
            if (!Active || actor == null || actor.EntityId != OwningPlayer || ResolveEntity(targetEntityId) is not { } probe || !probe.IsQuestTriggerVolume()) {
                return false;
            }
            var targetAliases = aliases.Values
                .Where(a => AliasMatchesTarget(a, targetEntityId, probe))
                .Select(a => a.AliasId)
                .Distinct()
                .ToList();
            if (targetAliases.Count == 0) {
                return false; // completely unrelated bounds volume
            }
            bool advanced = false;
            foreach (uint targetAlias in targetAliases) {
                // An alias is skipped only when it has no active objective, no bounds script, and
                // no quest-brain watch for "bounds".
                if (ActiveObjectivesTargeting(targetAlias).Count <= 0 &&
                    !AliasHasScriptForKind(targetAlias, "bounds") &&
                    questScript?.WatchesStoryAliasEvent(targetAlias, "bounds") != true) {
                    continue;
                }
                // The result turns true once any alias is routed, whatever the handler then does.
                OnAliasObjectEvent(targetAlias, "bounds", actor.EntityId, targetEntityId);
                advanced = true;
            }
            return advanced;
        }

        public bool NotifyScriptedObjectEvent(uint targetEntityId, Actor actor, string kind) {
            // Calls from other actors and blank event kinds are rejected.
            if (!Active || actor == null || actor.EntityId != OwningPlayer || string.IsNullOrWhiteSpace(kind)) {
                return false;
            }
            // The target may not resolve. AliasMatchesTarget then matches only on the raw target
            // id.
            TesObject? target = ResolveEntity(targetEntityId);
            var aliasIds = aliases.Values
                .Where(a => AliasMatchesTarget(a, targetEntityId, target))
                .Select(a => a.AliasId)
                .Distinct()
                .Where(aliasId => questScript?.WatchesStoryAliasEvent(aliasId, kind) == true)
                .ToList();
            foreach (uint aliasId in aliasIds) {
                OnAliasObjectEvent(aliasId, kind, actor.EntityId, targetEntityId);
            }
            return aliasIds.Count > 0;
        }

        private static bool AliasMatchesTarget(Alias alias, uint targetEntityId, TesObject? target) {
            if (alias is null) {
                return false;
            }
            // A direct match on the alias's entity or form id is tried before the resolved
            // target's own handles.
            if (alias.EntityId == targetEntityId || alias.FormID == targetEntityId) {
                return true;
            }
            if (target is null) {
                return false;
            }
            // The target's entity id, original form id and reference form id are each tried as
            // alias handles.
            return MatchesAliasHandle(alias, target.EntityId)
                || MatchesAliasHandle(alias, target.originalFormID)
                || MatchesAliasHandle(alias, target.ReferenceFormID);
        }

        // Alias slots hold either base record form IDs or runtime refs; match whichever the target reported.
        private static bool MatchesAliasHandle(Alias alias, uint handle) => handle != 0 && handle != uint.MaxValue && (alias.EntityId == handle || alias.FormID == handle);

        /// <summary>
        /// Called from ClientPackets.TerminalSelectMenuItem. Returns true when this story owns
        /// the selection (consumed); false lets the caller log a miss and ignore the packet.
        /// </summary>
        public bool NotifyTerminalSelection(StoryTellerTerminalSelection? selection) {
            if (!Active || selection is null) {
                return false;
            }
            // An instance id of 0 is not tied to an instance and is accepted by every story.
            if (selection.QuestInstanceId != 0 && selection.QuestInstanceId != InstanceID) {
                return false;
            }
            // Quest brain first; the authored menu rules and alias events are the fallback when it declines.
            bool handled = questScript?.HandleStoryTerminalSelection(selection) == true;
            if (!Active) {
                return handled; // brain retired
            }
            if (handled) {
                return true;
            }
            // Authored menu rules run first. Alias terminal events then fire for each alias whose
            // filled entity is the terminal reference.
            bool advanced = TryAdvanceStageForTerminalMenu(selection);
            var sourceAliasIds = aliases.Values
                .Where(a => a.EntityId == selection.TerminalRefId)
                .Select(a => a.AliasId)
                .Distinct()
                .ToList();
            // With no terminal alias, the result is just whether a menu rule set a stage.
            if (sourceAliasIds.Count == 0) {
                return advanced;
            }
            foreach (uint aliasId in sourceAliasIds) {
                OnAliasObjectEvent(aliasId, "terminal", selection.ActorEntityId, selection.TerminalRefId, selection);
            }
            // Once a terminal alias exists, the selection counts as consumed even if no stage
            // changed.
            return true;
        }

        /// <summary>
        /// Same as TryAdvanceStageForWatchedForm but for terminal menu picks, matching the menu item
        /// id the player picked.
        /// </summary>
        private bool TryAdvanceStageForTerminalMenu(StoryTellerTerminalSelection selection) {
            bool advanced = false;
            foreach (uint aliasId in plan.AliasIdsWithScripts) {
                foreach (var script in plan.AliasScriptsFor(aliasId)) {
                    // A negative MenuItemTarget marks a script with no menu rule, and only forward
                    // stages are considered.
                    if (script.MenuItemTarget < 0 || script.StageToSet == 0 || script.StageToSet <= CurrentStage) {
                        continue;
                    }
                    if (script.MenuItemTarget != selection.MenuItemId) {
                        continue;
                    }
                    // With watched forms, the terminal's base or reference must be watched.
                    // Otherwise the terminal must be the alias's filled entity or form, or its
                    // forced reference.
                    if (script.WatchedForms.Count > 0) {
                        if (!script.WatchedForms.Contains(selection.TerminalBaseId) &&
                            !script.WatchedForms.Contains(selection.TerminalRefId)) {
                            continue;
                        }
                    }
                    else if (!(aliases.TryGetValue(aliasId, out var al) &&
                               (al.EntityId == selection.TerminalRefId || al.FormID == selection.TerminalRefId ||
                                al.EntityId == selection.TerminalBaseId || al.FormID == selection.TerminalBaseId)) &&
                             plan.ForcedRefFor(aliasId) != selection.TerminalRefId &&
                             plan.ForcedRefFor(aliasId) != selection.TerminalBaseId) {
                        continue;
                    }
                    if (script.TurnOffStage != 0 && (CurrentStage >= script.TurnOffStage || stagesDone.Contains(script.TurnOffStage))) {
                        continue;
                    }
                    // A prerequisite is enforced only when the plan defines that stage; a
                    // prerequisite absent from the plan is ignored.
                    if (script.PreReqStage != 0 && plan.HasStage(script.PreReqStage) && CurrentStage < script.PreReqStage && !stagesDone.Contains(script.PreReqStage)) {
                        continue;
                    }
                    Logging.Write(LogLevel.Debug, "StoryTeller: {0} terminal 0x{1:X8} menu item {2} matched MenuData rule ({3}) — setting authored stage {4}", QuestIndex, selection.TerminalRefId, selection.MenuItemId, script.Name, script.StageToSet);
                    // The keyword event goes to the story manager before the stage is set, and
                    // only when there is an owner actor.
                    if (script.KeywordToSend != 0 && OwnerActor is { } actor) {
                        world.StoryManager?.InvokeScriptEvent(new StoryManagerEventData { actor = actor, keywordID = script.KeywordToSend });
                    }
                    SetStage(script.StageToSet, true);
                    advanced = true;
                }
            }
            return advanced;
        }

        /// <summary>
        /// The alias script's TrackDeath property; true when no script on the alias authors it.
        /// </summary>
        private bool AliasTracksDeath(uint aliasId) =>
            plan.AliasScriptWhere(aliasId, s => s.BoolProperties.ContainsKey("TrackDeath"))?.TracksDeath != false;

    }
}
