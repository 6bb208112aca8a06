/*
 * Shared helpers for story-driven quests that pay out their own rewards. When the story starts,
 * the owning actor is bound into a player alias. Derived quests then use these helpers to resolve
 * bound forms, place items with the owner or an alias holder, advance stages, and start related
 * quests or mini quests. Completion goes through FinishAt, which grants the first rewarding log
 * entry of the stage and then completes the quest. The rewardsGranted field is the one piece of
 * state kept here, and it limits that payout to one per instance.
 */
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Quest;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Server76.Logic.QuestsContainer
{
    public abstract class P01BQuestBase : StoryTellerQuestBase
    {
        /// <summary>
        /// Set before any reward is handed out, so a second FinishAt, even on another stage, grants
        /// nothing more; nothing in this class clears it.
        /// </summary>
        private bool rewardsGranted;

        /// <summary>
        /// Overridden to true; rewards for these quests are paid by GrantStageRewards during
        /// FinishAt.
        /// </summary>
        internal override bool GrantsOwnRewards => true;

        internal override void OnStoryStarted() => FillPlayerAlias();

        protected void FillPlayerAlias()
        {
            if (Story.OwnerActor == null)
                return;
            // Matches the alias name case-insensitively against "Player" or "currentPlayer"; the
            // first match in definition order wins.
            var playerAlias = Story.Definition.RefAliases.FirstOrDefault(value =>
                string.Equals(value.Name, "Player", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value.Name, "currentPlayer", StringComparison.OrdinalIgnoreCase));
            // Fills only an alias that still holds entity 0, so an alias bound earlier keeps its
            // entity.
            if (playerAlias != null && Story.GetAliasEntityId(playerAlias.Id) == 0)
                Story.FillAlias(playerAlias.Id, Story.OwnerActor.EntityId, 0, 0);
        }

        /// <summary>
        /// Returns the first binding that resolves to a nonzero form, so callers list fallbacks in
        /// priority order; e.g. if "a" resolves to 0 and "b" to 0x1234, Form("a", "b") gives
        /// 0x1234; no bindings or none resolved gives 0.
        /// </summary>
        protected uint Form(params string[] bindings)
        {
            foreach (var binding in bindings)
            {
                var form = Story.BoundForm(binding);
                if (form != 0)
                    return form;
            }

            return 0;
        }

        /// <summary>
        /// Form 0 counts as not held; a missing owner or a missing stack reads as count 0.
        /// </summary>
        protected bool HasItem(uint form) => form != 0
            && (Story.OwnerActor?.Inventory.GetItem(form)?.Count ?? 0) > 0;

        protected void GiveOwnerItem(uint form, string itemAlias = null)
        {
            if (form == 0 || Story.OwnerActor == null)
                return;
            // Adds one copy only when the owner holds none, so repeated calls do not stack
            // duplicates.
            if (!HasItem(form))
                Story.World.Inventories.AddItem(
                    Story.OwnerActor.EntityId, form, 1,
                    -2,
                    true, ItemTransferReason.PlayerItemSpawning,
                    false, false, null, false, true, false, false, false, false);
            // The item alias gets the stack's SerializeID; it is skipped when the alias name is
            // unknown (uint.MaxValue) or the stack is absent, for example after a failed add.
            if (!string.IsNullOrEmpty(itemAlias))
            {
                var aliasId = Story.AliasNamed(itemAlias);
                var item = Story.OwnerActor.Inventory.GetItem(form);
                if (aliasId != uint.MaxValue && item != null)
                    Story.FillAlias(aliasId, item.SerializeID, form, 0);
            }
        }

        protected void PutItemInAlias(string holderAlias, uint form, string itemAlias = null)
        {
            var id = Story.AliasNamed(holderAlias);
            if (id == uint.MaxValue || form == 0)
                return;
            // Tries to fill the holder alias from its plan first, so a not-yet-bound holder can
            // still be used; entity 0 or uint.MaxValue then means there is no holder and nothing
            // is placed.
            Story.TryFillAliasFromPlan(id);
            var entity = Story.GetAliasEntityId(id);
            if (entity == 0 || entity == uint.MaxValue)
                return;
            // Creates the holder's container before fetching its inventory, which the following
            // lookup and add depend on.
            Story.World.Inventories.CreateContainer(entity, false);
            var inventory = Story.World.Inventories.GetInventory(entity, false);
            if (inventory.GetItem(form) == null)
                Story.World.Inventories.AddItem(
                    entity, form, 1, -2,
                    true, ItemTransferReason.PlayerItemSpawning,
                    false, false, null, false, true, false, false, true, false);
            if (!string.IsNullOrEmpty(itemAlias))
            {
                var aliasId = Story.AliasNamed(itemAlias);
                var item = inventory.GetItem(form);
                if (aliasId != uint.MaxValue && item != null)
                    Story.FillAlias(aliasId, item.SerializeID, form, 0);
            }
        }

        /// <summary>
        /// Returns true only when the stage actually advanced: 0 is rejected and a reached stage is
        /// a no-op, so SetStage(20) twice returns true, then false.
        /// </summary>
        protected bool SetStage(ushort stage)
        {
            if (stage == 0 || Story.HasStage(stage))
                return false;
            Story.SetStage(stage, true);
            return true;
        }

        /// <summary>
        /// With no required stages, All is true and the stage is set at once.
        /// </summary>
        protected void SetStageWhenAll(ushort stage, params ushort[] required)
        {
            if (required.All(Story.HasStage))
                SetStage(stage);
        }

        /// <summary>
        /// Reads the last event recorded for the alias; null when none is stored.
        /// </summary>
        protected StoryTellerTerminalSelection TerminalSelection(uint aliasId)
            => Story.LastAliasEvents.TryGetValue(aliasId, out var value)
                ? value.TerminalSelection
                : null;

        /// <summary>
        /// The keyword stays 0 when no keyword binding is given, so StartQuest skips the keyword
        /// event.
        /// </summary>
        protected Server76.Logic.StoryTeller.StoryTeller StartBoundQuest(string questBinding, string keywordBinding = null)
        {
            var quest = Form(questBinding);
            var keyword = string.IsNullOrEmpty(keywordBinding) ? 0 : Form(keywordBinding);
            return StartQuest(quest, keyword);
        }

        protected Server76.Logic.StoryTeller.StoryTeller StartMiniQuest(string keywordBinding)
        {
            var keyword = Form(keywordBinding);
            return StartQuest(MiniQuestForm(keyword), keyword);
        }

        /// <summary>
        /// Takes the first script that has a MiniQuests property, flattens that array's rows into
        /// their object properties, and keeps distinct forms the StoryTeller registry resolves as
        /// quests; empty when there is no script adapter or no such array.
        /// </summary>
        protected IReadOnlyList<uint> MiniQuestForms()
        {
            var values = Story.Definition.Virtualmachineadapter?.Scripts.FirstOrDefault(script =>
                script.Properties.Any(property => string.Equals(property.Propertyname, "MiniQuests", StringComparison.OrdinalIgnoreCase)))
                ?.Properties.First(property => string.Equals(property.Propertyname, "MiniQuests", StringComparison.OrdinalIgnoreCase))
                .Data.ScriptArray;
            return values?.SelectMany(row => row.Properties)
                .Where(property => property.Propertytype == VMADType.Object)
                .Select(property => property.Data.ObjectData?.FormID ?? 0)
                .Where(form => Story.World.StoryTellers.TryResolveQuest(form, out _))
                .Distinct()
                .ToList() ?? [];
        }

        /// <summary>
        /// Keeps only the rows that hold the keyword as an object property, then returns the first
        /// form among those rows that resolves as a quest; 0 when none does.
        /// </summary>
        protected uint MiniQuestForm(uint keyword)
        {
            var values = Story.Definition.Virtualmachineadapter?.Scripts.FirstOrDefault(script =>
                script.Properties.Any(property => string.Equals(property.Propertyname, "MiniQuests", StringComparison.OrdinalIgnoreCase)))
                ?.Properties.First(property => string.Equals(property.Propertyname, "MiniQuests", StringComparison.OrdinalIgnoreCase))
                .Data.ScriptArray;
            if (values == null)
                return 0;
            return values
                .Where(row => row.Properties.Any(property =>
                    property.Propertytype == VMADType.Object
                    && property.Data.ObjectData?.FormID == keyword))
                .SelectMany(row => row.Properties)
                .Where(property => property.Propertytype == VMADType.Object)
                .Select(property => property.Data.ObjectData?.FormID ?? 0)
                .FirstOrDefault(form => Story.World.StoryTellers.TryResolveQuest(form, out _));
        }

        /// <summary>
        /// Returns null without a form, an owner session or a resolvable quest, and returns the
        /// owner's existing story when it is already active rather than starting a second one.
        /// </summary>
        private Server76.Logic.StoryTeller.StoryTeller StartQuest(uint questForm, uint keyword)
        {
            if (questForm == 0 || Story.OwnerActor?.Session == null
                || !Story.World.StoryTellers.TryResolveQuest(questForm, out var quest))
                return null;
            var existing = Story.World.StoryTellers.Get(Story.OwningPlayer, quest);
            if (existing?.Active == true)
                return existing;
            if (keyword != 0)
            {
                // Fires the keyword event first so whatever listens for it can start the quest by
                // its own route.
                Story.World.StoryManager.InvokeScriptEvent(new StoryManagerEventData
                {
                    actor = Story.OwnerActor,
                    keywordID = keyword,
                }, keyword);
                // Checked again because the keyword event may have started the quest; only when it
                // did not is the quest started directly below.
                existing = Story.World.StoryTellers.Get(Story.OwningPlayer, quest);
                if (existing?.Active == true)
                    return existing;
            }
            // Prefers the raw ESM record and falls back to the data service when the ESM has no
            // such record.
            var definition = Story.World.ESM?.GetRawTyped<QUST>(questForm, "QUST")
                ?? Story.World.DataService.Get<QUST>(questForm);
            // Start stage is the first stage flagged StartStage, else the lowest stage index, else
            // 10 when no definition was found; e.g. stages 0, 10 and 20 with 10 flagged give 10,
            // and with none flagged give 0.
            var start = definition?.Stages
                .FirstOrDefault(value => value.Flags.HasFlag(Server76.Common.Common.StageIndexFlags.StartStage))
                ?.StageIndex
                ?? definition?.Stages.Min(value => value.StageIndex)
                ?? 10;
            return Story.World.StoryTellers.StartQuest(
                Story.OwnerActor.Session,
                quest,
                start,
                new StoryManagerEventData
                {
                    actor = Story.OwnerActor,
                    keywordID = keyword,
                });
        }

        /// <summary>
        /// Fires the keyword for the owner without starting any quest; an unresolved binding or a
        /// missing owner does nothing.
        /// </summary>
        protected void FireKeyword(string keywordBinding)
        {
            var keyword = Form(keywordBinding);
            if (keyword == 0 || Story.OwnerActor == null)
                return;
            Story.World.StoryManager.InvokeScriptEvent(new StoryManagerEventData
            {
                actor = Story.OwnerActor,
                keywordID = keyword,
            }, keyword);
        }

        /// <summary>
        /// Finishes only stages from 8999 up whose text mentions "complete", "reward" or
        /// "completion"; e.g. 9000 "Quest complete" finishes and returns true, while 9000 "Failed"
        /// or stage 500 return false.
        /// </summary>
        protected bool FinishIfCompletionStage(ushort stage)
        {
            if (stage < 8999)
                return false;
            var text = Story.StageText(stage);
            if (!text.Contains("complete", StringComparison.OrdinalIgnoreCase)
                && !text.Contains("reward", StringComparison.OrdinalIgnoreCase)
                && !text.Contains("completion", StringComparison.OrdinalIgnoreCase))
                return false;
            FinishAt(stage);
            return true;
        }

        protected void FinishAt(ushort stage)
        {
            // Rewards are tried first, and completion follows only while the story is active, so
            // an inactive story can still be paid if it was not paid before.
            GrantStageRewards(stage);
            if (Story.Active)
                Story.CompleteQuest();
        }

        private void GrantStageRewards(ushort stage)
        {
            // Without a session nothing is paid and the flag stays false, so a later call can
            // still grant.
            if (rewardsGranted || Story.OwnerActor?.Session == null)
                return;
            // Uses the first log entry of the stage that has any reward field; a stage with no
            // such entry grants nothing and leaves the flag unset.
            var entry = Story.Definition.Stages
                .FirstOrDefault(value => value.StageIndex == stage)
                ?.LogEntries
                .FirstOrDefault(value =>
                    value.RewardForm is > 0
                    || value.RewardedItems.Count > 0
                    || value.XpAmountGlobal is > 0 || value.XpAmount is > 0
                    || (value.RewardCurrency ?? 0) != 0);
            if (entry == null)
                return;
            rewardsGranted = true;
            if (entry.RewardForm is uint leveled and not 0
                && Story.World.DataService.Get<LVLI>(leveled) is { } pool)
            {
                // The leveled list is rolled at the owner's normalized level, starting from 1 when
                // there is no player session.
                var level = Actor.NormalizePlayerLevel(Story.OwnerActor.Session.PlayerSession?.Level ?? 1);
                Story.World.Inventories.ProcessLeveledItemList(
                    pool, Story.OwnerActor.EntityId, level, false);
            }
            // Entries with item 0 or count 0 are skipped, and counts are capped at int.MaxValue to
            // fit the int parameter.
            foreach (var item in entry.RewardedItems.Where(value => value.Item != 0 && value.Count != 0))
                Story.World.Inventories.AddRewardedItem(
                    Story.OwnerActor, item.Item, (int)Math.Min(item.Count, int.MaxValue));
            // XP comes from the global when one resolves, else from the literal, rounded and
            // clamped to 0..30000.
            var xp = ResolveAmount(entry.XpAmountGlobal, entry.XpAmount, 30000);
            if (xp > 0)
                Story.World.Progression.ApplyXP(
                    Story.OwnerActor.Session, (int)xp, Server76.Logic.World.Managers.XPSource.Quest);
            var rewards = new List<CurrencyItem>();
            var currency = entry.RewardCurrency ?? 0;
            // The currency amount has no literal, so without a resolvable global it is 0 and no
            // currency is granted; otherwise it is capped at 16383.
            var amount = ResolveAmount(entry.CurrencyAmountGlobal, null, 16_383);
            if (currency != 0 && amount > 0)
            {
                // Currency 15 is paid through ModifyCaps after making sure the owner has an entry
                // for it, starting at 0; other currencies are added directly.
                if (currency == 15)
                {
                    if (!Story.World.Inventories.GetCurrencies(Story.OwnerActor.EntityId, true)
                            .ContainsKey(currency))
                        Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, currency, 0);
                    Story.OwnerActor.Inventory.ModifyCaps(Story.OwnerActor.Session, (int)amount);
                }
                else
                {
                    Story.World.Inventories.AddCurrency(Story.OwnerActor.EntityId, currency, amount);
                }
                rewards.Add(new CurrencyItem { currencyID = currency, currencyAmount = amount });
            }
            // The item list is passed empty; only the currency row and the XP go into the summary.
            Story.SendRewardItems([], rewards, xp);
        }

        /// <summary>
        /// E.g. literal 12.6 with no global gives 13; a global whose Fltv is 40000 gives 30000
        /// under a 30000 cap; a negative result gives 0; a global that is not found keeps the
        /// literal.
        /// </summary>
        private uint ResolveAmount(uint? global, float? literal, int maximum)
        {
            var value = literal ?? 0f;
            if (global is uint id and not 0)
                value = Story.World.DataService.Get<GLOB>(id)?.Fltv ?? value;
            return (uint)Math.Clamp(MathF.Round(value), 0, maximum);
        }
    }
}
