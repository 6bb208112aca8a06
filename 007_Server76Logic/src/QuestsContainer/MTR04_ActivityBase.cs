/*
 * Runs three booth-style activity quests, choosing behaviour by the quest's editor ID (MTR04_Chow,
 * MTR04_Lucky, MTR04_Dross) and by matching substrings in stage text rather than fixed stage
 * numbers. The stage hooks send the welcome flow to the stage that fits the player's first-time
 * and uniform state, switch the displayed objectives and queue attendant scenes whose callbacks
 * may set further stages. Alias activations and projectile impacts go through
 * HandleStoryAliasEvent. Uniform changes and grenade throws have their own handlers. These count
 * progress in actionCount and activatedAliases and advance stages once a bound required count is
 * reached. Completion waits on a Success or Failure attendant scene, and finishing clears the
 * hotdog ability and removes leftover grenades.
 */
namespace Server76.Logic.QuestsContainer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Server76.Common;
    using Server76.Common.Common;
    using Server76.Logic.Common;
    using Server76.Logic.ESM.Signatures;
    using Server76.Logic.Quest.Base;
    using Server76.Logic.StoryTeller;

    /// <summary>
    /// Its state lives on the instance, so each running quest keeps its own counts, pending scenes
    /// and grant flag.
    /// </summary>
    public abstract class MTR04_ActivityBase : StoryTellerQuestBase
    {
        /// <summary>
        /// Aliases already counted. A repeat activation or hit on the same cart or tire adds
        /// nothing, and for Lucky its Count is the cart progress.
        /// </summary>
        private readonly HashSet<uint> activatedAliases = new();
        /// <summary>
        /// Stages whose completion scene is already queued, so a second request for the same stage
        /// does not queue another scene.
        /// </summary>
        private readonly HashSet<ushort> pendingCompletionScenes = new();
        /// <summary>
        /// Shared counter: hotdogs eaten in Chow and grenades thrown in Dross. Nothing here resets
        /// it.
        /// </summary>
        private int actionCount;
        /// <summary>
        /// Keeps the grenade top-up to once per instance, even if a throwing stage is entered
        /// again.
        /// </summary>
        private bool activityItemsGranted;
        private string EditorId => Story.Definition.EditorId;

        /// <summary>
        /// The request is replaced only when moving from a booth or welcome stage to a welcome or
        /// rules stage. For example, going from "Reached booth" to "Daily" for a first-time player
        /// without the uniform yields the "1st Time" stage. A zero expected stage keeps the
        /// request.
        /// </summary>
        internal override ushort NormalizeStoryStage(ushort requested)
        {
            string current = Story.StageText(Story.CurrentStage);
            string target  = Story.StageText(requested);
            if (!ContainsAny(current, "Reached booth", "1st Time", "Daily") ||
                !ContainsAny(target, "1st Time", "Daily", "Got rules"))
                return requested;

            ushort expected = ExpectedWelcomeStage();
            return expected == 0 ? requested : expected;
        }

        /// <summary>
        /// Leaving a welcome stage for "Got rules" completes objectives first. When no active
        /// objective targets uint.MaxValue, the helper falls back to every displayed objective.
        /// </summary>
        internal override void BeforeStoryStage(ushort stage)
        {
            if (Story.StageText(stage).Contains("Got rules", StringComparison.OrdinalIgnoreCase) &&
                ContainsAny(Story.StageText(Story.CurrentStage), "Reached booth", "1st Time", "Daily"))
                CompleteObjectiveWithoutStage(uint.MaxValue);
        }

        internal override void OnStoryStage(ushort stage)
        {
            // Without an owner actor no objective, ability, item or scene change is made.
            if (Story.OwnerActor is null)
                return;

            string text = Story.StageText(stage);
            ApplyObjectiveStage(stage, text);

            if (text.Contains("Reached booth", StringComparison.OrdinalIgnoreCase))
            {
                ushort welcome = ExpectedWelcomeStage();
                // The welcome scene's callback sets the welcome stage. If the scene cannot be
                // queued, the stage is set at once, unless it is zero or already current.
                if (!QueueAttendantScene("Welcome", welcome) && welcome != 0 && welcome != Story.CurrentStage)
                    Story.SetStage(welcome);
            }

            if (text.Contains("Started Eating", StringComparison.OrdinalIgnoreCase))
            {
                // The prefixed form name is tried first, then the short one, and 0 means neither
                // is bound. A value of 1 enables eating, and OnStoryFinishing sets it back to 0.
                uint ability = Story.BoundForm("MTR04_CanEatHotdog");
                if (ability == 0)
                    ability = Story.BoundForm("CanEatHotdog");
                if (ability != 0)
                    Story.OwnerActor.SetActorValue(ability, 1, false);
                QueueAttendantScene("Start");
            }
            else if (ContainsAny(text, "Started Course", "Start Tossing", "Started Tossing", "Start Throwing", "Started Throwing"))
            {
                QueueAttendantScene("Start");
            }

            // Entering a Dross throwing stage supplies grenades and fills every tire alias, so
            // that impacts can be matched to tire positions.
            if (EditorId == "MTR04_Dross" && IsThrowingStageText(text))
            {
                GrantDrossItems();
                foreach (RefAlias tire in TireAliases())
                    Story.TryFillAliasFromPlan(tire.Id);
            }

            // Dross prefers a bound SuccessStage number and falls back to the stage that mentions
            // "Success". The ushort cast keeps only the low 16 bits.
            if (EditorId == "MTR04_Dross" && text.Contains("reward", StringComparison.OrdinalIgnoreCase))
                QueueAttendantScene("Success", (ushort)Story.BoundInt("SuccessStage", Story.StageMentioning("Success")));
            else if (EditorId == "MTR04_Lucky" && text.Contains("Returned to bot", StringComparison.OrdinalIgnoreCase))
                QueueAttendantScene("Success", Story.StageMentioning("Success"));
        }

        internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        {
            // Only events by the owning player count. Returning false tells the caller the event
            // was not handled here.
            if (actorEntityId != Story.OwningPlayer)
                return false;
            string name = Story.Plan.AliasName(aliasId);

            if (EditorId == "MTR04_Chow" && kind == "activated" && name.Contains("Hotdog", StringComparison.OrdinalIgnoreCase) &&
                Story.HasStage(Story.StageMentioning("Started Eating")))
            {
                // Required is at least 1. With required 3, the third hotdog completes the
                // objective and sets the Success stage. Later activations keep counting and set
                // that stage again.
                int required = Math.Max(1, Story.BoundInt("RequiredHotdogsEatenCount", 1));
                actionCount++;
                UpdateProgress(aliasId, actionCount, required);
                if (actionCount >= required)
                {
                    CompleteObjectiveWithoutStage(aliasId);
                    SetStageMentioning("Success");
                }
                return true;
            }

            if (EditorId == "MTR04_Lucky" && kind == "activated" && name.Contains("Cart", StringComparison.OrdinalIgnoreCase) &&
                Story.HasStage(Story.StageMentioning("Started Course")))
            {
                // A duplicate cart is reported as handled but is not counted again.
                if (!activatedAliases.Add(aliasId))
                    return true;
                // A cart's OnActivate alias script may name its own stage to set.
                QuestAliasScript? script = Story.Plan.AliasScriptsFor(aliasId).FirstOrDefault(script => script.Name?.Contains("OnActivate", StringComparison.OrdinalIgnoreCase) == true);
                ushort stage = script?.StageToSet ?? 0;
                if (stage != 0)
                    Story.SetStage(stage);
                // Required is the number of aliases whose name contains "Cart". If it is zero,
                // progress is still emitted but the course never completes.
                int required = Story.Definition.RefAliases.Count(alias => alias.Name?.Contains("Cart", StringComparison.OrdinalIgnoreCase) == true);
                UpdateProgress(aliasId, activatedAliases.Count, required);
                if (required > 0 && activatedAliases.Count >= required)
                {
                    CompleteObjectiveWithoutStage(aliasId);
                    SetStageMentioning("Finished carts");
                }
                return true;
            }

            if (EditorId == "MTR04_Dross" && (kind == "impact" || kind == "activated") &&
                name.Contains("Tire", StringComparison.OrdinalIgnoreCase) && IsThrowing())
            {
                if (activatedAliases.Add(aliasId))
                {
                    // Each tire sets its stage once. Names with neither Left nor Right count as
                    // the center tire.
                    ushort stage = name.Contains("Left", StringComparison.OrdinalIgnoreCase)
                        ? Story.StageMentioning("left tire")
                        : name.Contains("Right", StringComparison.OrdinalIgnoreCase)
                            ? Story.StageMentioning("right tire")
                            : Story.StageMentioning("center tire");
                    if (stage != 0)
                        Story.SetStage(stage);
                }
                return true;
            }
            return false;
        }

        internal override bool HandleStoryItemEquipped(Logic.World.Classes.Actor actor, uint itemFormId)
            => HandleUniformChange(itemFormId, "1st Time");

        internal override bool HandleStoryItemUnequipped(Logic.World.Classes.Actor actor, uint itemFormId)
            => HandleUniformChange(itemFormId, "Daily");

        internal override bool HandleStoryThrownItem(Logic.World.Classes.Actor actor, uint itemFormId)
        {
            // Only the bound DrossGrenade, thrown during a throwing stage, counts.
            if (EditorId != "MTR04_Dross" || itemFormId != Story.BoundForm("DrossGrenade") || !IsThrowing())
                return false;
            int required = Math.Max(1, Story.BoundInt("NumberOfChancesToThrow", 1));
            actionCount++;
            UpdateProgress(Story.AliasNamed("LeftTire"), actionCount, required);
            // Equality rather than >= creates the timer only on the last allowed throw. Further
            // throws raise progress past required without a second timer.
            if (actionCount == required)
            {
                // The delay is at least 0.1 seconds, even when the bound value is smaller or
                // missing.
                float wait = Math.Max(0.1f, Story.BoundFloat("SecondsToWaitOnLastThrow", 0.1f));
                Story.World.TimerService.CreateTimer(wait, _ =>
                {
                    // The timer can fire after the quest has ended, so an inactive quest skips
                    // completion.
                    if (!Story.Active)
                        return;
                    CompleteObjectiveWithoutStage(Story.AliasNamed("LeftTire"));
                    ushort reward = (ushort)Story.BoundInt("rewardStage", Story.StageMentioning("reward"));
                    if (reward != 0)
                        Story.SetStage(reward);
                });
            }
            return true;
        }

        internal override bool HandleStoryProjectileImpact(Logic.World.Classes.Actor actor, uint itemFormId, System.Numerics.Vector3 position, uint locationId)
        {
            if (EditorId != "MTR04_Dross" || itemFormId != Story.BoundForm("DrossGrenade") || !IsThrowing())
                return false;
            // Keeps the nearest tire whose hit radius contains the impact point. uint.MaxValue
            // means no tire was hit.
            uint impacted = uint.MaxValue;
            float bestDistance = float.MaxValue;
            foreach (RefAlias alias in TireAliases())
            {
                Story.TryFillAliasFromPlan(alias.Id);
                uint entityId = Story.GetAliasEntityId(alias.Id);
                System.Numerics.Vector3? tirePosition = entityId == 0 ? null : Story.ResolvePosition(entityId);
                if (tirePosition is null)
                    continue;
                // The default radius is 128. Bounds of [300, -200] give max(300, 200) * 0.5 = 150,
                // which widens it to 150.
                float radius = 128;
                REFR? tire = Story.World.DataService.Get<REFR>(entityId);
                // A tire's own bounds widen the hit radius when they exceed the default.
                if (tire?.Bounds is { Length: >= 2 })
                    radius = Math.Max(radius, Math.Max(Math.Abs(tire.Bounds[0]), Math.Abs(tire.Bounds[1])) * .5f);
                float distance = System.Numerics.Vector3.Distance(position, tirePosition.Value);
                if (distance <= radius && distance < bestDistance)
                {
                    bestDistance = distance;
                    impacted = alias.Id;
                }
            }
            // Forwarded as an impact by the throwing actor, so the owning-player check still
            // applies.
            return impacted != uint.MaxValue && HandleStoryAliasEvent(impacted, "impact", actor.EntityId, 0);
        }

        internal override bool TryDeferStoryCompletion(ushort stage)
        {
            // Without a session this returns false and nothing is deferred. If a scene for this
            // stage is already pending, it returns true without queuing another.
            if (Story.OwnerActor?.Session is null || !pendingCompletionScenes.Add(stage))
                return Story.OwnerActor?.Session is not null;
            // Stage text containing "Fail" plays the Failure scene. All other text plays the
            // Success scene.
            string term = Story.StageText(stage).Contains("Fail", StringComparison.OrdinalIgnoreCase) ? "Failure" : "Success";
            bool queued = Story.TryQueueSimpleScene(term, AttendantAlias(), onCompleted: () =>
            {
                pendingCompletionScenes.Remove(stage);
                if (Story.Active)
                    Story.CompleteQuest();
            });
            // A scene that fails to queue clears the pending entry so a later call can try again,
            // and false lets the caller complete at once.
            if (!queued)
                pendingCompletionScenes.Remove(stage);
            return queued;
        }

        /// <summary>
        /// Runs whether or not the quest failed: it disables the ability and removes every
        /// remaining grenade.
        /// </summary>
        internal override void OnStoryFinishing(bool failed)
        {
            if (Story.OwnerActor is null)
                return;
            uint ability = Story.BoundForm("MTR04_CanEatHotdog");
            if (ability == 0)
                ability = Story.BoundForm("CanEatHotdog");
            if (ability != 0)
                Story.OwnerActor.SetActorValue(ability, 0, false);
            uint grenade = Story.BoundForm("DrossGrenade");
            uint count = Story.OwnerActor.Inventory.GetItem(grenade)?.Count ?? 0;
            if (count > 0)
                Story.World.Inventories.RemoveSome(Story.OwnerActor.EntityId, grenade, count);
        }

        internal override IEnumerable<uint> AdditionalStoryTargetAliases(short objective)
        {
            if (EditorId != "MTR04_Dross")
                return Enumerable.Empty<uint>();
            // For Dross, an objective that targets any tire alias also targets every tire alias.
            // Negative alias values are skipped before the name lookup.
            return Story.Plan.TargetAliasesFor((ushort)objective).Any(alias => alias >= 0 && Story.Plan.AliasName((uint)alias).Contains("Tire", StringComparison.OrdinalIgnoreCase))
                ? TireAliases().Select(alias => alias.Id)
                : Enumerable.Empty<uint>();
        }

        private ushort ExpectedWelcomeStage()
        {
            uint bookId = Story.BoundForm("EmployeeQuest");
            uint index = bookId == 0 ? 0 : Story.World.DataService.GetQUSTIndex(bookId);
            // It is a first visit when the employee quest's index is known and not among the
            // actor's completed quests. An index of 0 counts as unknown, which makes firstTime
            // false.
            bool firstTime = index != 0 && Story.OwnerActor?.completedQuestIndexes?.Contains(index) != true;
            uint uniform = Story.BoundForm("Uniform");
            bool wearsUniform = uniform != 0 && Story.OwnerActor?.Inventory?.IsItemEquipped(uniform) == true;
            // A first visit without the uniform gets "1st Time" and a return visit with the
            // uniform gets "Daily". The other two combinations go straight to "Got rules".
            if (firstTime && !wearsUniform)
                return Story.StageMentioning("1st Time", "Uniform");
            if (!firstTime && wearsUniform)
                return Story.StageMentioning("Daily", "Uniform");
            return Story.StageMentioning("Got rules");
        }

        private void ApplyObjectiveStage(ushort stage, string text)
        {
            // Objective 0 means no objective was chosen, so the displayed objectives are left
            // unchanged.
            short objective = 0;
            if (text.Contains("Got rules", StringComparison.OrdinalIgnoreCase))
            {
                // Each activity has one alias whose targeting objective is shown for the rules
                // stage.
                string aliasTerm = EditorId switch { "MTR04_Chow" => "PaperTowel", "MTR04_Dross" => "DrossActivator", "MTR04_Lucky" => "CoalBucket", _ => string.Empty };
                // With no match the id is uint.MaxValue. Cast to int it becomes -1, which the
                // Alias >= 0 check excludes, so the objective stays 0.
                uint aliasId = Story.Definition.RefAliases.FirstOrDefault(alias => alias.Name?.Contains(aliasTerm, StringComparison.OrdinalIgnoreCase) == true)?.Id ?? uint.MaxValue;
                objective = (short)(Story.Definition.Objectives.FirstOrDefault(value => value.Targets.Any(target => target.Alias >= 0 && target.Alias == (int)aliasId))?.Index ?? 0);
            }
            else if (ContainsAny(text, "Started Eating", "Start Tossing", "Started Tossing", "Start Throwing", "Started Throwing", "Started Course"))
            {
                // The gameplay stage displays the first objective that sets a stage.
                objective = (short)(Story.Definition.Objectives.FirstOrDefault(value => value.StageToSet is > 0)?.Index ?? 0);
            }
            else if (text.Contains("Finished carts", StringComparison.OrdinalIgnoreCase))
            {
                // Picks the objective with the lowest index above the stage number, comparing
                // objective indexes with stage numbers directly.
                objective = (short)(Story.Definition.Objectives.Where(value => value.Index > stage).OrderBy(value => value.Index).FirstOrDefault()?.Index ?? 0);
            }
            else if (text.Contains("Returned to bot", StringComparison.OrdinalIgnoreCase))
            {
                // Completes the displayed objectives and shows no new one.
                CompleteObjectiveWithoutStage(uint.MaxValue);
                return;
            }
            if (objective == 0)
                return;
            // The list is copied before the loop because completing objectives changes the active
            // set. Afterwards only the chosen objective stays displayed.
            foreach (short old in Story.ActiveDisplayedObjectives().Where(value => value != objective).ToList())
                Story.SetObjective(old, QuestObjectiveState.Completed, QuestObjectiveInstanceEvent.Completed);
            Story.DisplayObjective(objective);
        }

        private bool HandleUniformChange(uint itemFormId, string stageText)
        {
            // Equipping the uniform during the "1st Time" stage, or unequipping it during the
            // "Daily" stage, completes the shown objectives and moves to "Got rules". Any other
            // item or stage is not handled.
            if (itemFormId != Story.BoundForm("Uniform") || !Story.StageText(Story.CurrentStage).Contains(stageText, StringComparison.OrdinalIgnoreCase))
                return false;
            var active = Story.ActiveDisplayedObjectives();
            if (active.Count > 0)
                Story.CompleteObjectives(active);
            SetStageMentioning("Got rules");
            return true;
        }

        private void CompleteObjectiveWithoutStage(uint aliasId)
        {
            // Objectives targeting the alias are completed. If there are none, every displayed
            // objective is completed instead.
            List<short> objectives = Story.ActiveObjectivesTargeting(aliasId).ToList();
            if (objectives.Count == 0)
                objectives = Story.ActiveDisplayedObjectives().ToList();
            foreach (short objective in objectives)
                Story.SetObjective(objective, QuestObjectiveState.Completed, QuestObjectiveInstanceEvent.Completed);
        }

        private void UpdateProgress(uint aliasId, int current, int required)
        {
            short objective = Story.ActiveObjectivesTargeting(aliasId).FirstOrDefault();
            // If no objective targets the alias, progress goes to the first displayed objective,
            // or to 0 when none is shown.
            if (objective == 0)
                objective = Story.ActiveDisplayedObjectives().FirstOrDefault();
            Story.EmitObjectiveProgress(objective, current, required);
        }

        private void GrantDrossItems()
        {
            // Missing grenade binding returns before the flag is set, so a later throwing stage
            // tries again.
            if (activityItemsGranted || Story.OwnerActor is null)
                return;
            uint grenade = Story.BoundForm("DrossGrenade");
            int required = Math.Max(1, Story.BoundInt("NumberOfChancesToThrow", 1));
            if (grenade == 0)
                return;
            uint current = Story.OwnerActor.Inventory.GetItem(grenade)?.Count ?? 0;
            // Tops up to the required count rather than adding it. With required 3, holding 1 adds
            // 2 and holding 5 adds none. The log then reports 0.
            if (current < required)
                Story.World.Inventories.AddItem(Story.OwnerActor.EntityId, grenade, required - (int)current);
            activityItemsGranted = true;
            Logging.Write(LogLevel.Information, "MTR04_Dross: supplied player 0x{0:X8} with {1} dross grenade(s), item 0x{2:X8}.",
                Story.OwnerActor.EntityId, Math.Max(0, required - (int)current), grenade);
        }

        private bool IsThrowing()
            => IsThrowingStageText(Story.StageText(Story.CurrentStage));

        private static bool IsThrowingStageText(string text)
            => ContainsAny(text, "Start Tossing", "Started Tossing", "Start Throwing", "Started Throwing");

        private IEnumerable<RefAlias> TireAliases()
            => Story.Definition.RefAliases.Where(alias => alias.Name?.Contains("Tire", StringComparison.OrdinalIgnoreCase) == true);

        /// <summary>
        /// Uses the alias named Attendant, else the first alias with a nonzero unique actor, else
        /// uint.MaxValue.
        /// </summary>
        private uint AttendantAlias()
            => Story.Definition.RefAliases.FirstOrDefault(alias => alias.Name?.Contains("Attendant", StringComparison.OrdinalIgnoreCase) == true)?.Id
            ?? Story.Definition.RefAliases.FirstOrDefault(alias => alias.UniqueActor is not null and not 0)?.Id ?? uint.MaxValue;

        /// <summary>
        /// Returns whether the scene was queued. The stage is captured now, so the callback can
        /// tell whether the quest has moved on.
        /// </summary>
        private bool QueueAttendantScene(string term, ushort stage = 0)
        {
            ushort queuedAtStage = Story.CurrentStage;
            return Story.TryQueueSimpleScene(term, AttendantAlias(), onCompleted: () =>
            {
                // A superseded stage suppresses the stale callback rather than
                // applying it after the player has already moved on.
                if (stage != 0 && Story.Active && Story.CurrentStage == queuedAtStage)
                    Story.SetStage(stage);
            });
        }

        private void SetStageMentioning(string term)
        {
            // A term no stage mentions yields 0, and then no stage is set.
            ushort stage = Story.StageMentioning(term);
            if (stage != 0)
                Story.SetStage(stage);
        }

        /// <summary>
        /// Matching ignores case, so "daily" in stage text matches "Daily".
        /// </summary>
        private static bool ContainsAny(string text, params string[] terms)
            => terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));
    }
}
