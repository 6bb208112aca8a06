/*
 * Runs a staged burial quest. On start it fills aliases, sets the grave holder's synced state to
 * 0, and spawns a shovel at a marker if the player has none. ApplyStoryStageObjectives maps stages
 * to objective changes, and OnStoryStage performs each stage's world effects. Entering the dirt
 * trigger with a shovel at stage 400 sets stage 500. Stage 500 hides the grave and trigger, starts
 * an encounter, and arms a timer that later sets stage 1000. Stage 1000 sets actor values, grants
 * rewards once and completes the quest, and OnStoryFinishing cancels the timer and removes the
 * spawned shovel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class TWZ13 : StoryTellerQuestBase
    {
        private const short TalkToCuratorObjective = 100;
        private const short CollectRemainsObjective = 200;
        private const short UseGraveObjective = 300;
        private const short BuryRemainsObjective = 400;

        /// <summary>
        /// Id of the pending timer that sets stage 1000, or 0 when none is pending. Both the timer
        /// callback and OnStoryFinishing reset it.
        /// </summary>
        private uint completionTimer;
        /// <summary>
        /// Entity id of the shovel this quest spawned, or 0. EnsureShovelAvailable reads it to
        /// avoid a second spawn, and OnStoryFinishing uses it to remove the shovel.
        /// </summary>
        private uint spawnedShovel;
        /// <summary>
        /// Once set, a repeated stage 1000 cannot pay out again.
        /// </summary>
        private bool rewardsGranted;

        /// <summary>
        /// Rewards for this quest come from GrantCompletionRewards at stage 1000.
        /// </summary>
        internal override bool GrantsOwnRewards => true;

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests.TWZ13_full_Circle;
            base.Init(eventData);
        }

        internal override void OnStoryStarted()
        {
            FillPlayerAlias();
            FillAlias("Curator");
            FillAlias("BodyMarker");
            FillAlias("GraveCollectedObjects");
            FillAlias("Grave");
            FillAlias("DirtTriggerBox");
            FillAlias("Mayor");
            FillAlias("ShovelMarker");

            // SetGraveState also enables the GraveCollectedObjects reference, so the holder is
            // visible in state 0 before the grave and trigger are enabled.
            SetGraveState(0);
            SetAliasReferenceEnabled("Grave", true);
            SetAliasReferenceEnabled("DirtTriggerBox", true);
            EnsureShovelAvailable();
        }

        /// <summary>
        /// Returns true only for the stages handled here. Stages 500 and 1000 both complete the
        /// burial objective, and Complete skips it the second time because it is already completed.
        /// </summary>
        internal override bool ApplyStoryStageObjectives(ushort stage)
        {
            switch (stage)
            {
                case 100:
                    Display(TalkToCuratorObjective);
                    return true;
                case 200:
                    Transition(TalkToCuratorObjective, CollectRemainsObjective);
                    return true;
                case 300:
                    Transition(CollectRemainsObjective, UseGraveObjective);
                    return true;
                case 400:
                    Transition(UseGraveObjective, BuryRemainsObjective);
                    return true;
                case 500:
                case 1000:
                    Complete(BuryRemainsObjective);
                    return true;
                default:
                    return false;
            }
        }

        internal override void OnStoryStage(ushort stage)
        {
            switch (stage)
            {
                case 100:
                    Story.RefreshObjectiveTargets(TalkToCuratorObjective);
                    break;
                case 200:
                    // The remains alias is filled only when collection begins, not at story start.
                    FillAlias("Remains");
                    Story.RefreshObjectiveTargets(CollectRemainsObjective);
                    break;
                case 300:
                    Story.RefreshObjectiveTargets(UseGraveObjective);
                    break;
                case 400:
                    PlaceRemainsInGrave();
                    // The trigger alias is filled again and the shovel is checked again, so the
                    // dig step at stage 400 has both even if the shovel was dropped earlier.
                    FillAlias("DirtTriggerBox");
                    EnsureShovelAvailable();
                    Story.RefreshObjectiveTargets(BuryRemainsObjective);
                    break;
                case 500:
                    FinishBurial();
                    StartEncounterAndCompletionTimer();
                    break;
                case 1000:
                    // Actor values and rewards are applied before CompleteQuest.
                    SetCompletionActorValues();
                    GrantCompletionRewards();
                    Story.CompleteQuest();
                    break;
            }
        }

        internal override bool HandleStoryAliasEvent(
            uint aliasId,
            string kind,
            uint actorEntityId,
            uint targetEntityId)
        {
            uint dirt = Story.AliasNamed("DirtTriggerBox");
            // Only bounds or activation events on the trigger alias by the owning player are
            // considered; every other event returns false. Handled events return true even when
            // they do not advance the stage.
            if (aliasId != dirt
                || (kind != "bounds" && kind != "activated")
                || actorEntityId != Story.OwningPlayer)
            {
                return false;
            }

            // TWZ13 keeps the dig trigger and its destination in authored alias
            // scripts owned by DirtTriggerBox. The packaged plan exposes the
            // matching PreReqStage (400) and StageToSet (500); do not infer the
            // advance from alias fill/removal or player proximity.
            QuestAliasScript? dirtScript = Story.Plan.AliasScriptsFor(dirt)
                .FirstOrDefault(script => script.Name?.Contains("DirtTrigger", StringComparison.OrdinalIgnoreCase) == true);
            // Defaults of 400 and 500 apply when no alias script with DirtTrigger in its name
            // exists. With stage 400 current, the stage advances to 500; any other current stage,
            // or a StageToSet of 0, leaves it unchanged.
            ushort requiredStage = dirtScript?.PreReqStage ?? 400;
            ushort advanceStage = dirtScript?.StageToSet ?? 500;
            if (Story.CurrentStage != requiredStage || advanceStage == 0)
                return true;

            uint shovel = Story.BoundForm("Shovel");
            ContainerInventoryState? inventory = Story.OwnerActor?.Inventory;
            // A shovel counts if it is equipped or if at least one is in the inventory.
            bool hasShovel = shovel != 0
                && inventory is not null
                && (inventory.IsItemEquipped(shovel) || inventory.GetItem(shovel) is { Count: > 0 });
            if (!hasShovel)
            {
                // Without a shovel the player sees a message and the stage stays unchanged.
                ShowNoShovelMessage();
                return true;
            }

            Common.Logging.Write(LogLevel.Debug,
                "TWZ13: player 0x{0:X8} entered dirt trigger alias 0x{1:X} with shovel 0x{2:X8} equipped; setting stage {3}.",
                actorEntityId, aliasId, shovel, advanceStage);
            Story.SetStage(advanceStage);
            return true;
        }

        internal override void OnStoryFinishing(bool failed)
        {
            // Deleting the timer prevents a stage change after the quest has ended.
            if (completionTimer != 0)
            {
                Story.World.TimerService.Delete(completionTimer);
                completionTimer = 0;
            }

            // The spawned shovel is removed only while it still resolves to an entity that is not
            // deleted. The id is cleared in either case.
            if (spawnedShovel != 0
                && Story.ResolveEntity(spawnedShovel) is { Deleted: false })
            {
                Story.World.ObjectManager.RemoveObject(spawnedShovel, 0, Story.BoundForm("Shovel"));
            }

            spawnedShovel = 0;
        }

        private void FillPlayerAlias()
        {
            uint player = Story.AliasNamed("Player");
            // The Player alias is filled with the owner's entity id, not from the plan.
            if (player != uint.MaxValue && Story.OwnerActor is { } owner)
                Story.FillAlias(player, owner.EntityId, 0, 0);
        }

        private void FillAlias(string name)
        {
            uint alias = Story.AliasNamed(name);
            if (alias != uint.MaxValue)
                Story.TryFillAliasFromPlan(alias);
        }

        private void EnsureShovelAvailable()
        {
            uint shovel = Story.BoundForm("Shovel");
            if (shovel == 0 || Story.OwnerActor is not { } owner)
                return;

            bool inventoryItem = owner.Inventory.GetItem(shovel) is { Count: > 0 };
            // No spawn happens when the player already holds a shovel or when an earlier spawned
            // shovel still exists. This guard stops the calls at start and at stage 400 from
            // creating two shovels.
            if (inventoryItem || spawnedShovel != 0 && Story.ResolveEntity(spawnedShovel) is { Deleted: false })
                return;

            uint marker = Story.AliasNamed("ShovelMarker");
            // The marker alias must be filled to get a spawn position; otherwise nothing is
            // placed.
            if (marker == uint.MaxValue || !Story.TryFillAliasFromPlan(marker))
                return;

            uint markerRefId = Story.GetAliasEntityId(marker);
            Vector3? at = Story.ResolvePosition(markerRefId);
            if (at is null)
                return;

            var itemType = Story.World.DataService.GetSignatureByFormID(shovel)?.Signature;
            if (itemType is null)
                return;

            // Only weapon and armor records get default mods, and hasAuthoredMods then sets both
            // the mods flag and the extra instance flag.
            var itemMods = itemType is WorldSpaceSignature.WEAP or WorldSpaceSignature.ARMO
                ? Story.World.OMODConstructor.BuildDefaultItemMods(shovel)
                : null;
            bool hasAuthoredMods = itemMods is { Count: > 0 };
            // The id is drawn from the entity pool before spawning, but it is stored in
            // spawnedShovel only if the spawn succeeds.
            uint objectId = Story.World.GetPoolId(PoolTypes.ENTITY);
            uint worldspace = Story.World.DataService.GetResourceIDByFormID(shovel);
            var spawned = Story.World.ObjectManager.CreateAndSpawnObject(
                objectId,
                worldspace,
                shovel,
                1f,
                default,
                at.Value,
                WorldStateService.Appalachia,
                1,
                0,
                0,
                false,
                false,
                0,
                hasAuthoredMods,
                0,
                0,
                false,
                0,
                0,
                false,
                false,
                500f,
                false,
                false,
                LockLevel.Unlocked,
                false,
                false,
                false,
                default,
                itemType.Value,
                null,
                null,
                QuestIndex,
                true,
                hasExtraObjectInstance: hasAuthoredMods,
                mods: itemMods);

            if (spawned is null)
                return;

            // The spawned shovel is flagged as a quest item.
            spawned.IsQuestItem = true;
            spawnedShovel = objectId;
            Common.Logging.Write(LogLevel.Debug,
                "TWZ13: placed authored shovel 0x{0:X8} as entity 0x{1:X8} at alias {2} (ref 0x{3:X8}).",
                shovel, objectId, marker, markerRefId);
        }

        private void PlaceRemainsInGrave()
        {
            uint remains = Story.AliasNamed("Remains");
            // The remains form id comes from the alias definition's CreateObject. One unit is
            // removed only if the player holds at least one.
            uint remainFormId = remains == uint.MaxValue
                ? 0
                : Story.Plan.RefAliasDef(remains)?.CreateObject ?? 0;
            if (remainFormId != 0
                && Story.OwnerActor?.Inventory?.GetItem(remainFormId) is { Count: > 0 })
            {
                Story.World.Inventories.RemoveSome(Story.OwningPlayer, remainFormId, 1);
            }

            // The grave advances to state 1 whether or not remains were taken from the inventory.
            SetGraveState(1);
        }

        private void FinishBurial()
        {
            // Disabling the trigger reference at stage 500 stops further dig events, and the grave
            // then moves to its final state 2.
            SetAliasReferenceEnabled("Grave", false);
            SetAliasReferenceEnabled("DirtTriggerBox", false);
            SetGraveState(2);
        }

        /// <summary>
        /// Shows the grave's progress through the holder's script component: 0 at start, 1 at stage
        /// 400 and 2 at stage 500. The holder is enabled but made non-activatable.
        /// </summary>
        private void SetGraveState(uint state)
        {
            SetAliasReferenceEnabled("GraveCollectedObjects", true);
            uint alias = Story.AliasNamed("GraveCollectedObjects");
            TesObject? holder = Story.ResolveEntity(Story.GetAliasEntityId(alias));
            if (holder is null)
                return;

            holder.CanActivate = false;
            holder.EnableComponent<ScriptObjectSnapshotComponent>();
            holder.UpdateComponent<ScriptObjectSnapshotComponent>(component =>
            {
                // The synced-state array is replaced with one element, and the count is kept at 1
                // to match.
                component.CurrentSyncedStates = [state];
                component.CurrentSyncedStatesCount = 1;
            });
        }

        private void SetAliasReferenceEnabled(string name, bool enabled)
        {
            uint alias = Story.AliasNamed(name);
            uint refId = alias == uint.MaxValue ? 0 : Story.GetAliasEntityId(alias);
            // Both 0 and uint.MaxValue mean no placed reference, so nothing is toggled.
            if (refId != 0 && refId != uint.MaxValue)
                Story.SetPlacedReferenceEnabled(refId, enabled);
        }

        private void StartEncounterAndCompletionTimer()
        {
            // Only the plan's first encounter wave is started, if the plan has one.
            if (Story.Plan.EncounterWaves.FirstOrDefault() is { } wave)
                Story.StartEncounterWave(wave.Id);

            // A repeated stage 500 still starts the wave but does not arm a second timer.
            if (completionTimer != 0)
                return;

            // WaitTime is read as a float first. NaN falls back to the integer binding, which
            // defaults to 3.
            float waitTime = Story.BoundFloat("WaitTime");
            if (float.IsNaN(waitTime))
                waitTime = Story.BoundInt("WaitTime", 3);

            // Math.Max keeps the delay at least 0.1 seconds, so a WaitTime of 0 or below fires
            // after 0.1 seconds.
            completionTimer = Story.World.TimerService.CreateTimer(Math.Max(0.1, waitTime), _ =>
            {
                // The timer clears its own id first, then sets stage 1000 only if the story is
                // still active and at stage 500.
                completionTimer = 0;
                if (Story.Active && Story.CurrentStage == 500)
                    Story.SetStage(1000);
            });
        }

        private void ShowNoShovelMessage()
        {
            uint message = Story.BoundForm("TWZ13_NoShovelMsg");
            // The message needs both a bound message form and a player session.
            if (message == 0 || Story.OwnerActor?.Session is not { } session)
                return;

            Story.World.QueueService.Queue(session, MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item =>
            {
                item.MessageFormID = message;
                item.QuestFormID = Story.QuestFormID;
                item.QuestInstanceID = Story.InstanceID;
            }));
        }

        private void SetCompletionActorValues()
        {
            // Each of the two actor values is set to 1 when its form is bound.
            foreach (string name in new[] { "DailyQuestDoneAV", "TWZ13status" })
            {
                uint form = Story.BoundForm(name);
                if (form != 0 && Story.OwnerActor is { } owner)
                    owner.SetActorValue(form, 1f);
            }
        }

        private void GrantCompletionRewards()
        {
            // Rewards are skipped if already granted or if the player has no session.
            if (rewardsGranted || Story.OwnerActor?.Session is null)
                return;

            // Picks the first log entry of stage 1000 that completes the quest or carries any
            // reward.
            QuestLogEntry? reward = Story.Definition.Stages
                .FirstOrDefault(stage => stage.StageIndex == 1000)?
                .LogEntries
                .FirstOrDefault(entry => entry.StageFlags.HasFlag(QuestLogEntryFlags.CompleteQuest)
                    || entry.RewardForm is > 0
                    || entry.RewardedItems.Count > 0
                    || entry.XpAmountGlobal is > 0
                    || entry.XpAmount is > 0
                    || entry.RewardCurrency is > 0);
            if (reward is null)
                return;

            // The flag is set before anything is granted, so a later failure cannot lead to a
            // second grant.
            rewardsGranted = true;
            Actor actor = Story.OwnerActor;
            // This snapshot of counts keyed by SerializeID lets the reward summary be worked out
            // afterwards.
            var before = actor.Inventory.GetAllItems().ToDictionary(item => item.SerializeID, item => item.Count);

            if (reward.RewardForm is { } leveledRewardForm
                && leveledRewardForm != 0
                && Story.World.DataService.Get<LVLI>(leveledRewardForm) is { } leveledReward)
            {
                // The leveled list is rolled at the normalized player level, which is 1 when there
                // is no player session.
                int level = Actor.NormalizePlayerLevel(actor.Session.PlayerSession?.Level ?? 1);
                Story.World.Inventories.ProcessLeveledItemList(leveledReward, actor.EntityId, level);
            }

            // Entries are skipped if they have a zero item, a zero count, or a STAT record. Counts
            // are clamped to int.MaxValue.
            foreach (var item in reward.RewardedItems.Where(item => item.Item != 0
                && item.Count > 0
                && Story.World.DataService.GetSignatureByFormID(item.Item)?.Signature != WorldSpaceSignature.STAT))
                Story.World.Inventories.AddRewardedItem(actor, item.Item, (int)Math.Min(item.Count, int.MaxValue));

            // Lists only stacks whose count grew, and a new stack counts from 0. For example, 2
            // stimpaks before and 5 after report 3 rewarded.
            var rewardItems = actor.Inventory.GetAllItems()
                .Where(item => item.Count > (before.TryGetValue(item.SerializeID, out uint count) ? count : 0))
                .Select(item => new RewardItem
                {
                    itemHandle = item.SerializeID,
                    LeveledListFormID = reward.RewardForm ?? 0,
                    itemID = item.ItemFormID,
                    numOfRewardedItems = item.Count - (before.TryGetValue(item.SerializeID, out uint count) ? count : 0),
                })
                .ToList();

            // XP is capped at 30000 and currency at 16383.
            uint xpAmount = ResolveAmount(reward.XpAmountGlobal, reward.XpAmount, 30000);
            uint moneyForm = reward.RewardCurrency ?? 0;
            uint moneyAmount = ResolveAmount(reward.CurrencyAmountGlobal, null, 16383);
            var currencies = new List<CurrencyItem>();
            if (xpAmount > 0)
                Story.World.Progression.ApplyXP(actor.Session, (int)xpAmount, XPSource.Quest);

            if (moneyForm != 0 && moneyAmount > 0)
            {
                // Form 15 is handled through ModifyCaps after making sure a currency entry exists
                // with 0. Any other form goes through AddCurrency.
                if (moneyForm == 15)
                {
                    if (!Story.World.Inventories.GetCurrencies(actor.EntityId, true).ContainsKey(moneyForm))
                        Story.World.Inventories.AddCurrency(actor.EntityId, moneyForm, 0);
                    actor.Inventory.ModifyCaps(actor.Session, (int)moneyAmount);
                }
                else
                {
                    Story.World.Inventories.AddCurrency(actor.EntityId, moneyForm, moneyAmount);
                }

                currencies.Add(new CurrencyItem
                {
                    currencyID = moneyForm,
                    currencyAmount = moneyAmount,
                });
            }

            // One summary is sent to the client with all items, currencies and XP.
            Story.SendRewardItems(rewardItems, currencies, xpAmount);
        }

        /// <summary>
        /// A global form found in the data overrides the literal, and the value is then rounded and
        /// clamped. For example, a literal of 250.6 gives 251, and a global of 40000 with a maximum
        /// of 30000 gives 30000.
        /// </summary>
        private uint ResolveAmount(uint? globalForm, float? literal, int maximum)
        {
            float value = literal ?? 0f;
            if (globalForm is { } form && form != 0)
                value = Story.World.DataService.Get<GLOB>(form)?.Fltv ?? value;
            return (uint)Math.Clamp(MathF.Round(value), 0f, maximum);
        }

        private void Display(short objective) =>
            Story.SetObjective(objective, QuestObjectiveState.Displayed,
                QuestObjectiveInstanceEvent.ObjectiveDisplayed);

        private void Complete(short objective)
        {
            // Nothing happens if the objective is not defined or is already completed.
            if (!Story.DefinesObjective(objective)
                || Story.ObjectiveState(objective).HasFlag(QuestObjectiveState.Completed))
                return;

            Story.SetObjective(objective, QuestObjectiveState.Displayed | QuestObjectiveState.Completed,
                QuestObjectiveInstanceEvent.ObjectiveCompleted);
        }

        /// <summary>
        /// The completion and the newly displayed objective are sent together in one SetObjectives
        /// call.
        /// </summary>
        private void Transition(short completed, short displayed) =>
            Story.SetObjectives([
                (completed, QuestObjectiveState.Displayed | QuestObjectiveState.Completed, QuestObjectiveInstanceEvent.ObjectiveCompleted),
                (displayed, QuestObjectiveState.Displayed, QuestObjectiveInstanceEvent.ObjectiveDisplayed),
            ]);
    }
}
