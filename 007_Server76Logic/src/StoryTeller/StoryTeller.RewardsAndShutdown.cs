/*
 * Pays quest rewards and winds down an actor quest instance, and also bridges scene, variable and
 * stage-fragment calls into Papyrus. Stage rewards are paid as stages are set. Finish pays the
 * completion reward, may wait out the reward popup, then runs FinishRest, which reports the final
 * flags, records the journal, saves and calls Shutdown to clear spawned actors, placed objects and
 * quest items. The rewardedStages set is shared by stage and completion payouts, so each stage
 * index pays at most once. completionRewarded and finishDeferred keep completion from paying or
 * finishing twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Papyrus.Source;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.StoryTeller;

// An actor quest instance: runs the quest's Papyrus against this instance and pays its rewards.
public sealed partial class StoryTeller
{
    /// <summary>
    /// Null questScript counts as not paying shared rewards but also as not granting its own, so a
    /// script-less private instance with a live owner session qualifies.
    /// </summary>
    private bool GenericRewardsApply =>
        !ServerOwned
        && (!SharedInstance || (questScript?.PaysSharedRewards ?? false) || PaysSharedStageRewards)
        && OwnerActor?.Session is not null
        && questScript?.GrantsOwnRewards != true;

    /// <summary>
    /// Any one positive reward field qualifies, but currency needs both an id and an amount global:
    /// an entry with RewardCurrency 5 and no CurrencyAmountGlobal is not a reward.
    /// </summary>
    private static bool HasReward(QuestLogEntry entry) =>
        entry.HasLegendaryReward
        || entry.RewardForm is > 0
        || entry.RewardedItems.Count > 0
        || entry.XpAmountGlobal is > 0
        || entry.XpAmount is > 0f
        || (entry.RewardCurrency is > 0 && entry.CurrencyAmountGlobal is > 0);

    private void GrantStageRewards(ushort stage)
    {
        if (!GenericRewardsApply) return;
        // CompleteQuest entries are skipped here and left for GrantAuthoredCompletionRewards; only
        // the first qualifying entry of the stage is paid.
        var entry = def?.Stages?.FirstOrDefault(s => s.StageIndex == stage)?
            .LogEntries?.FirstOrDefault(e => HasReward(e) && !e.StageFlags.HasFlag(QuestLogEntryFlags.CompleteQuest));
        // Add returns false for an already paid stage, so re-setting a stage pays nothing. Because
        // the stage is recorded here, a CompleteQuest entry on the same stage is not paid later at
        // completion.
        if (entry is not null && rewardedStages.Add(stage)) GrantReward(entry, stage);
    }

    // Pays the authored completion-log reward once as the quest finishes.
    private void GrantAuthoredCompletionRewards()
    {
        if (completionRewarded || !GenericRewardsApply)
        {
            Logging.Write(LogLevel.Debug, "StoryTeller: {0} completion reward skipped (already paid {1}, serverOwned {2}, shared {3}, paysShared {4}, session {5}, ownRewards {6})",
                QuestIndex, completionRewarded, ServerOwned, SharedInstance, questScript?.PaysSharedRewards, OwnerActor?.Session is not null, questScript?.GrantsOwnRewards);
            return;
        }
        // Set before the candidate search, so even a completion with no payable entry is not
        // retried by later calls.
        completionRewarded = true;

        // Ordering example: CurrentStage 100 and done stages 10 and 50, with completing entries on
        // 50 and 100. Stage 100 sorts first. If 100 had none, 50 would lead as the highest done
        // index.
        var candidates = (def?.Stages ?? Enumerable.Empty<QuestStage>()).Where(s => s.StageIndex == CurrentStage || stagesDone.Contains(s.StageIndex))
            .SelectMany(s => (s.LogEntries ?? []).Select(e => (s.StageIndex, e)))
            .Where(x => HasReward(x.e) && x.e.StageFlags.HasFlag(QuestLogEntryFlags.CompleteQuest))
            // The quest's terminal log stage wins if it carries a body; otherwise the most
            // recently completed reward-bearing stage supplies the explicitly completing entry.
            .OrderByDescending(x => x.StageIndex == CurrentStage).ThenByDescending(x => x.StageIndex)
            .ToList();
        // Only the leading candidate is tried; if its stage is already in rewardedStages, no other
        // candidate is paid and the skip is logged.
        if (candidates.Count > 0 && rewardedStages.Add(candidates[0].StageIndex))
        {
            GrantReward(candidates[0].e, candidates[0].StageIndex);
            return;
        }
        Logging.Write(LogLevel.Debug, "StoryTeller: {0} completes at stage {1} with no authored reward to pay ({2} candidate stage(s))", QuestIndex, CurrentStage, candidates.Count);
    }

    // Grants one individually resolved quest reward without changing durable quest progress.
    internal bool GrantSupplementalReward(QuestLogEntry reward)
    {
        // Leaves rewardedStages and completionRewarded untouched, so the same reward can be
        // granted any number of times; CurrentStage is used only for the gate and the log.
        if (!Active || !GenericRewardsApply || OwnerActor?.Inventory is null || reward is null || !HasReward(reward)) return false;
        GrantReward(reward, CurrentStage);
        return true;
    }

    private void GrantReward(QuestLogEntry reward, ushort stage)
    {
        var owner = OwnerActor;
        if (owner?.Session is null) return;
        // A null RewardGate means every reward passes; the gate sees the owner and the stage being
        // paid.
        if (RewardGate is not null && !RewardGate(owner, stage))
        {
            Logging.Write(LogLevel.Debug, "StoryTeller: {0} stage {1} reward withheld from 0x{2:X8} by the event's reward gate", QuestIndex, stage, owner.EntityId);
            return;
        }
        // Snapshot of stack counts by SerializeID lets the popup list only what this reward added.
        // Example: a stack going from 3 to 8 reports 5, and a new stack absent from the snapshot
        // reports its full count.
        var before = owner.Inventory.GetAllItems().ToDictionary(item => item.SerializeID, item => item.Count);
        // The leveled list is rolled at the normalized owner level, using level 1 when the session
        // has no player session.
        if (reward.RewardForm is { } listForm and > 0 && world.DataService.Get<LVLI>(listForm) is { } rewardList)
            world.Inventories.ProcessLeveledItemList(rewardList, owner.EntityId, Actor.NormalizePlayerLevel(owner.Session.PlayerSession?.Level ?? 1));
        // Entries with a zero item or zero count are skipped, and counts above int.MaxValue are
        // clamped to it.
        foreach (var item in reward.RewardedItems.Where(value => value.Item != 0 && value.Count != 0))
            world.Inventories.AddRewardedItem(owner, item.Item, (int)Math.Min(item.Count, int.MaxValue));
        world.Inventories.GrantLegendaryRewards(owner, reward);
        var items = owner.Inventory.GetAllItems().Where(item => item.Count > (before.TryGetValue(item.SerializeID, out var old) ? old : 0))
            .Select(item => new RewardItem { itemHandle = item.SerializeID, LeveledListFormID = reward.RewardForm ?? 0,
                itemID = item.ItemFormID, numOfRewardedItems = item.Count - (before.TryGetValue(item.SerializeID, out var old) ? old : 0) }).ToList();
        // XP is capped at 30000 and currency at 16383. Currency has no literal fallback, so an
        // unresolvable amount global yields 0 and nothing is paid.
        uint xp = ResolveRewardAmount(reward.XpAmountGlobal, reward.XpAmount, 30000);
        uint currency = reward.RewardCurrency ?? 0, amount = ResolveRewardAmount(reward.CurrencyAmountGlobal, null, 16383);
        var displayed = new List<CurrencyItem>();
        if (xp > 0) world.Progression.ApplyXP(owner.Session, (int)xp, XPSource.Quest);
        if (currency != 0 && amount > 0)
        {
            // Currency id 15 is paid through ModifyCaps, after first making sure the currency
            // table has an entry for it, seeded with 0.
            if (currency == 15)
            {
                if (!world.Inventories.GetCurrencies(owner.EntityId, true).ContainsKey(currency)) world.Inventories.AddCurrency(owner.EntityId, currency, 0);
                owner.Inventory.ModifyCaps(owner.Session, (int)amount);
            }
            else world.Inventories.AddCurrency(owner.EntityId, currency, amount);
            displayed.Add(new CurrencyItem { currencyID = currency, currencyAmount = amount });
        }
        // Sent even when nothing was added, with empty lists and zero XP.
        SendRewardItems(items, displayed, xp);
        Logging.Write(LogLevel.Debug, "StoryTeller: {0} stage {1} reward for 0x{2:X8}: {3} XP, {4} item stack(s), {5} of currency 0x{6:X8}", QuestIndex, stage, owner.EntityId, xp, items.Count, amount, currency);
    }

    /// <summary>
    /// A resolvable global with a form id above zero overrides the literal. The value is rounded
    /// with MathF's default to-even rule, then clamped. Examples: 12.6 gives 13, 2.5 gives 2, a
    /// global of -4 gives 0, and 45000 capped at 30000 gives 30000.
    /// </summary>
    private uint ResolveRewardAmount(uint? globalForm, float? literal, int maximum)
    {
        float value = literal ?? 0f;
        if (globalForm is { } formId and > 0 && world.DataService.Get<GLOB>(formId) is { } global)
            value = global.Fltv;
        return (uint)Math.Clamp(MathF.Round(value), 0f, maximum);
    }

    private void Finish(bool failed)
    {
        // A second Finish while the popup delay runs is ignored, so completion hooks and rewards
        // run once.
        if (!Active || finishDeferred) return;
        Complete = !failed;
        Failed = failed;
        // Runs before the completion reward is paid, with Complete and Failed already set.
        questScript?.OnStoryFinishing(failed);
        // A failed quest earns nothing — punishment and consequence, if any, are the
        // authored scripts' business, not this core's.
        if (!failed) GrantAuthoredCompletionRewards();

        // Keep the completion journal open until the client has dismissed the reward popup.
        if (rewardPopupPending)
        {
            finishDeferred = true;
            const double rewardPopupSeconds = 2.0;
            // The callback rechecks Active because the instance may have been shut down during the
            // two-second wait.
            world.TimerService.CreateTimer(rewardPopupSeconds, _ =>
            {
                finishDeferred = false;
                if (Active) FinishRest(failed);
            });
            return;
        }
        FinishRest(failed);
    }

    private void FinishRest(bool failed)
    {
        // Success sets Completed and clears Failed, failure does the reverse; other flag bits are
        // kept.
        var flags = failed
            ? (Flags & ~QuestFlags.Completed) | QuestFlags.Failed
            : (Flags | QuestFlags.Completed) & ~QuestFlags.Failed;
        if (!ServerOwned)
            world.QuestManager.InvokeQuest(OwnerActor, InstanceID, QuestIndex, CurrentStage, flags, 0, 2u, 0u, 0u, false, false, NoLogStage, 0, NoObjectiveIndex, AliasList());
        // Journal "finished" set.
        if (!failed && OwnerActor is { } owner)
        {
            // The completed list is kept free of duplicates, and the quest leaves the in-progress
            // list only on success.
            var doneId = (uint)QuestIndex;
            if (!owner.completedQuestIndexes.Contains(doneId)) owner.completedQuestIndexes.Add(doneId);
            owner.inProgressQuestIndexes.Remove(doneId);
        }
        RequestOwnerSave(failed ? "quest failed" : "quest completed");
        // The script is kept alive so OnStoryFinished can still run before it is disposed. The
        // client is told by Shutdown only on failure, since success already sent its own
        // InvokeQuest above.
        Shutdown(disposeScript: false, notifyClient: failed);
        questScript?.OnStoryFinished(failed);
        questScript?.Dispose();
        // Runs after Shutdown, so listeners see the instance already inactive.
        if (!failed) world.StoryTellers?.NotifyQuestCompleted(this);
    }

    // Removes the instance cleanly: stops its script and hides it from the client.
    private void Shutdown(bool disposeScript = true, bool notifyClient = true)
    {
        // Client-facing steps apply only to instances with an owner on the client. Shared
        // instances keep their world objects here; they are cleared through
        // CleanupSharedWorldObjects.
        if (!ServerOwned)
        {
            if (notifyClient) world.QuestManager.InvokeQuest(OwnerActor, InstanceID, QuestIndex, CurrentStage, Flags, 0, 7u, 0u, 0u, false, false, NoLogStage, 0, NoObjectiveIndex, AliasList());
            ClearAllTargets();
        }
        if (!SharedInstance) CleanupCreatedWorldObjects();
        CleanupQuestItemsOnShutdown();
        UntagQuestItems();
        world.QuestRadio?.Unregister(this);
        // Cleared before releasing the instance slot, so pending timers that check Active stop
        // acting.
        Active = false;
        if (!ServerOwned && !SharedInstance) world.QuestManager.ReleaseQuestInstance(OwnerActor, InstanceID);
        if (disposeScript) questScript?.Dispose();
        Logging.Write(LogLevel.Debug, "StoryTeller: shut down {0} instance 0x{1:X8} ({2})", QuestIndex, InstanceID, Failed ? "failed" : "complete");
    }

    /// <summary>
    /// Entry point for shared instances, whose world objects Shutdown leaves in place; it does
    /// nothing for private instances.
    /// </summary>
    internal void CleanupSharedWorldObjects()
    {
        if (!SharedInstance) return;
        CleanupCreatedWorldObjects();
    }

    private void CleanupCreatedWorldObjects()
    {
        // Ids that no longer resolve are skipped. These two maps are not cleared, unlike the wave
        // and placed-object collections below.
        foreach (var id in createdAliasActors.Values.Concat(collectionExtraActors.Values.SelectMany(list => list)))
            if (world.ActorManager.TryGetActor(id, out var actor)) world.DespawnActor(actor);

        foreach (var wave in activeWaveActors.Values)
            foreach (var id in wave)
                if (world.ActorManager.TryGetActor(id, out var actor)) world.DespawnActor(actor);
        activeWaveActors.Clear();

        foreach (var id in privatePlacedAliasObjects)
            if (world.ObjectManager.TryGet(id, out var obj)) world.ObjectManager.RemoveObject(id, obj.ResourceId, obj.ReferenceFormID, true);
        privatePlacedAliasObjects.Clear();
    }

    // Best-effort sweep for alias-owned quest items when the instance shuts down. Only bases
    // owned by QUST aliases are touched, by base id so same-named items cannot collide.
    private void CleanupQuestItemsOnShutdown()
    {
        if (OwnerActor is null) return;
        // Shared by both passes, so a base form is removed at most once even when several aliases
        // or rules name it.
        var removed = new HashSet<uint>();
        // Alias scripts flagged RemoveItemsOnShutDown remove their watched forms.
        foreach (uint aliasId in plan.AliasIdsWithScripts) foreach (var script in plan.AliasScriptsFor(aliasId))
        {
            // Scripts without the property default to false and are left alone.
            if (!script.BoolValue("RemoveItemsOnShutDown", false)) continue;
            foreach (uint itemForm in script.WatchedForms) if (removed.Add(itemForm))
            {
                uint quantity = world.Inventories.GetQuantity(OwnerActor.EntityId, itemForm);
                if (quantity == 0) continue;
                world.Inventories.RemoveSome(OwnerActor.EntityId, itemForm, quantity, false);
                Logging.Write(LogLevel.Debug, "StoryTeller: {0} shutdown removed {1}x quest item 0x{2:X8} (RemoveItemsOnShutDown)", QuestIndex, quantity, itemForm);
            }
        }
        foreach (var rule in plan.ItemCleanupRules)
        {
            // A zero DoNotCleanUpOnStage means no exemption; a rule holding 200 is skipped only
            // while CurrentStage is 200.
            if (rule.DoNotCleanUpOnStage != 0 && rule.DoNotCleanUpOnStage == CurrentStage) continue;
            foreach (int aliasInt in new[] { rule.AliasId, rule.CollectionAliasId })
            {
                // Negative ids mark an unused alias slot on the rule.
                if (aliasInt < 0) continue;
                uint aliasId = (uint)aliasInt;
                uint itemForm = ResolveCleanupItemBase(aliasId);
                // Zero means the alias could not be resolved to a base form.
                if (itemForm == 0 || !removed.Add(itemForm)) continue;

                uint quantity = world.Inventories.GetQuantity(OwnerActor.EntityId, itemForm);
                if (quantity == 0) continue;
                world.Inventories.RemoveSome(OwnerActor.EntityId, itemForm, quantity, false);
                Logging.Write(LogLevel.Debug, "StoryTeller: {0} shutdown removed {1}x quest item 0x{2:X8} from cleanup alias 0x{3:X}", QuestIndex, quantity, itemForm, aliasId);
            }
        }
    }

    /// <summary>
    /// Resolution order: the alias's CreateObject base, then the live object's ReferenceFormID,
    /// then the base of its raw REFR. Zero and uint.MaxValue count as an unfilled alias.
    /// </summary>
    private uint ResolveCleanupItemBase(uint aliasId)
    {
        if (plan.RefAliasDef(aliasId)?.CreateObject is { } created && created != 0) return created;

        uint entityId = GetAliasEntityId(aliasId);
        if (entityId == 0 || entityId == uint.MaxValue) return 0;

        if (world.ObjectManager.TryGet(entityId, out var obj) && obj.ReferenceFormID != 0) return obj.ReferenceFormID;
        if (world.ESM?.GetRawForm(entityId) is TESObjectREFR raw)
            return raw.BaseObjectFormId;

        return 0;
    }

    // Schedules timeouts for displayed objectives that carry an authored time limit;
    // each objective is armed once.
    private void ArmTimedObjectives(IEnumerable<short> displayedObjectives)
    {
        // Only script-less instances arm these, and for shared instances only the shared world
        // owner, so one timer fires per objective.
        if (!Active || questScript is not null || (SharedInstance && !sharedWorldOwner)) return;
        foreach (var objective in displayedObjectives ?? Enumerable.Empty<short>())
        {
            var rule = plan.TimedObjectiveRuleFor(objective);
            if (rule is null || rule.DurationSeconds <= 0 || !armedTimedObjectives.Add(objective)) continue;
            // On expiry the objective is completed, not failed, but only if it is still displayed
            // and neither completed nor failed.
            world.TimerService.CreateTimer(rule.DurationSeconds, _ =>
            {
                if (!Active || !objectiveStates.TryGetValue(objective, out var state) || !state.HasFlag(QuestObjectiveState.Displayed)
                    || state.HasFlag(QuestObjectiveState.Completed) || state.HasFlag(QuestObjectiveState.Failed)) return;
                Logging.Write(LogLevel.Debug, "StoryTeller: {0} timed objective {1} reached its {2:0.###}s limit", QuestIndex, objective, rule.DurationSeconds);
                CompleteObjective(objective, 0);
            }, false, true, rule.DurationSeconds >= 300f);
        }
    }

    // Selects authored random sub-branches when their parent stage is reached; the chosen
    // stage then uses the ordinary Papyrus stage/fragment path.
    private void ApplyRandomStageRules(ushort triggerStage)
    {
        // Quests with their own script skip the authored rules here; the internal method can still
        // be called directly.
        if (questScript is null) ApplyAuthoredRandomStageRules(triggerStage);
    }

    internal void ApplyAuthoredRandomStageRules(ushort triggerStage)
    {
        if (!Active || SharedInstance) return;
        foreach (var rule in plan.RandomStageRules.Where(rule => rule.TriggerStage == triggerStage))
        {
            // Candidates are authored stages not yet set, without duplicates. With three
            // candidates and one remaining selection, one is drawn at random; each draw is removed
            // so no stage repeats. The loop stops if SetStage deactivates the instance.
            var candidates = rule.PossibleStages.Where(DefinesStage).Where(stage => !HasStage(stage)).Distinct().ToList();
            int count = Math.Min(rule.RemainingSelections(HasStage), candidates.Count);
            for (int i = 0; i < count && Active; i++)
            {
                int selected = Random.Shared.Next(candidates.Count);
                ushort stage = candidates[selected];
                candidates.RemoveAt(selected);
                Logging.Write(LogLevel.Debug, "StoryTeller: {0} trigger stage {1} selected authored random stage {2}", QuestIndex, triggerStage, stage);
                SetStage(stage, true);
            }
        }
    }

    // Sets the first applicable instance-load stage when the owner is inside its watched location.
    // Prior-stage and shutdown-stage gates decide which rules may apply.
    private void ApplyInstanceLoadLocationRules()
    {
        if (!Active || ServerOwned || SharedInstance || questScript is not null || OwnerActor is null) return;
        foreach (var rule in plan.InstanceLoadLocationRules)
        {
            // Zero location, prerequisite or shutdown values mean that gate is absent.
            if (rule.Location == 0 || (rule.PrerequisiteStage != 0 && !HasStage(rule.PrerequisiteStage))
                || (rule.ShutdownStage != 0 && HasStage(rule.ShutdownStage))) continue;
            if (PlayerInsideWatchedLocation(OwnerActor, new[] { rule.Location }) && !HasStage(rule.StageToSet))
            {
                Logging.Write(LogLevel.Debug, "StoryTeller: {0} loaded in location 0x{1:X8}; setting instance-load stage {2}",
                    QuestIndex, rule.Location, rule.StageToSet);
                // Only the first matching rule sets its stage per call.
                SetStage(rule.StageToSet, true);
                return;
            }
        }
    }

    public void RunSceneFragments(SCEN scene, int phaseIndex, byte flags) =>
        papyrus.RunSceneFragments(QuestIndex, OwnerActor, scene, phaseIndex, flags);

    public uint ResolveSceneAlias(uint aliasId)
    {
        // The alias is filled from the plan first so a scene can reference an alias that has not
        // been filled yet.
        TryFillAliasFromPlan(aliasId);
        return GetAliasEntityId(aliasId);
    }

    public void RunSceneCompleted(SCEN scene) => papyrus.RunMainCallback(QuestIndex, OwnerActor, "OnSceneCompleted", false, (int)scene.FormID);

    public bool TryGetPapyrusVariable(string name, out object? value)
    {
        // A value held by the quest script takes precedence over the Papyrus variable store.
        if (questScript?.TryGetStoryVariable(name, out value) == true) return true;
        return papyrus.TryGetVariable(QuestIndex, OwnerActor, name, out value);
    }

    private void RunStageFragment(ushort stage)
    {
        // Copy taken before any callback runs, so newly displayed objectives can be found
        // afterward.
        var beforeFragment = new Dictionary<short, QuestObjectiveState>(objectiveStates);
        // Container scripts skip both the OnStageSet callback and the fragment, but derived stage
        // handling still runs.
        if (!containerScript)
        {
            // Papyrus OnStageSet fires before the QF_ stage fragment.
            papyrus.RunMainCallback(QuestIndex, OwnerActor, "OnStageSet", true, (int)stage, 0);
            // Stage fragments live in the quest's own script (QF_<questname>_<stageindex>) and run
            // against the real quest reference, so GetOwningQuest resolves to this quest.
            var frag = QuestFragmentScript();
            if (frag is not null) papyrus.RunStageFragment(QuestIndex, frag, stage, OwnerActor);
        }

        // Objectives newly shown by this stage need a synthesized target once the QF_ fragment
        // has run.
        var toFill = objectiveStates
            .Where(kv => kv.Value.HasFlag(QuestObjectiveState.Displayed)
                && !kv.Value.HasFlag(QuestObjectiveState.Failed)
                && (!beforeFragment.TryGetValue(kv.Key, out var before) || !before.HasFlag(QuestObjectiveState.Displayed)))
            .Select(kv => kv.Key).ToHashSet();
        ApplyDerivedStage(stage, toFill);
    }

    /// <summary>
    /// Checks only item 00 of the stage, with the stage zero-padded to four digits: stage 5 looks
    /// for Fragment_Stage_0005_Item_00.
    /// </summary>
    internal bool HasStageFragment(ushort stage)
    {
        // Plain container scripts own no QF_ fragment.
        if (containerScript) return false;
        var script = QuestFragmentScript();
        return script is not null && PapyrusSourceRepository.Shared.TryGet(script, out var ps)
            && ps.Functions.ContainsKey($"Fragment_Stage_{stage:0000}_Item_00");
    }

    // The quest's own per-stage fragment script (VMAD on the QUST).
    private string? QuestFragmentScript() =>
        def?.Virtualmachineadapter?.Scripts?.Select(s => s.Scriptname)
            .FirstOrDefault(n => n is not null && n.Contains("QF_", StringComparison.OrdinalIgnoreCase));
}
