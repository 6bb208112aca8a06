/*
 * Drives the main Overseer quest for its owning player. When the story starts, it binds the owner
 * to the currentPlayer alias and fills the other ref aliases. It then copies the vault holotape
 * progress already on the actor into stages 10 and 15, and may jump straight to stage 1000 if
 * stage 125 is held. Stage notifications refresh the objective targets, and stage 9000 pays the XP
 * and currency from the final log entry once per instance. Holotape pickups are matched against
 * object properties on the player script to fill the matching QuestObject alias.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer
{
    public sealed class MQ_Overseer : StoryTellerQuestBase
    {
        /// <summary>
        /// This is set only after a qualifying log entry is found, and it stops a repeated stage
        /// 9000 from paying the rewards twice.
        /// </summary>
        private bool rewardsGranted;

        /// <summary>
        /// Marks this quest as one that pays its own completion rewards, which
        /// GrantCompletionRewards does at stage 9000.
        /// </summary>
        internal override bool GrantsOwnRewards => true;

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIDRemapper.FormIndexLists.Quests.MQ_Overseer;
            base.Init(eventData);
        }

        internal override void OnStoryStarted()
        {
            // Throughout this class, uint.MaxValue is treated as the value for an alias that was
            // not found.
            var owner = Story.AliasNamed("currentPlayer");
            if (owner != uint.MaxValue && Story.OwnerActor != null)
                Story.FillAlias(owner, Story.OwnerActor.EntityId);
            foreach (var alias in Story.Definition.RefAliases)
                Story.TryFillAliasFromPlan(alias.Id);
            SetActorValue("MQ_OverseerStarted", 1);
            // Saved holotape progress is copied into stages before the targets are refreshed.
            // TryPointAtOverseer runs last, so an owner who already holds stage 125 moves on to
            // 1000 right away.
            RecordVaultHolotape();
            Story.RefreshObjectiveTargets(10);
            TryPointAtOverseer();
        }

        /// <summary>
        /// These are the form IDs of the vault holotape and of the two actor values that
        /// RecordVaultHolotape reads and writes as its picked-up and played flags.
        /// </summary>
        private const uint VaultHolotape = 0x004E49F6;
        private const uint VaultHolotapePickedUpAv = 0x004E62C6;
        private const uint VaultHolotapePlayedAv = 0x004E70A2;
        /// <summary>
        /// Once this stage is held, TryPointAtOverseer may move the quest to stage 1000.
        /// </summary>
        private const ushort LastTapePlayedStage = 125;

        /// <summary>
        /// A played tape implies a carried one. For example, a tape found in ReadBooks but no
        /// longer in the inventory sets both flags and both stages 10 and 15. A tape only in the
        /// inventory sets the picked-up flag and stage 10.
        /// </summary>
        private void RecordVaultHolotape()
        {
            var owner = Story.OwnerActor;
            if (owner == null)
                return;
            var played = owner.ReadBooks.Contains(VaultHolotape) ||
                ActorValueSet(owner, VaultHolotapePlayedAv);
            var carried = played || ActorValueSet(owner, VaultHolotapePickedUpAv) ||
                (owner.Inventory?.GetItem(VaultHolotape)?.Count ?? 0) > 0;
            if (carried)
            {
                owner.SetActorValue(VaultHolotapePickedUpAv, 1, true, 0, 0, 0, 1);
                // The HasStage guards keep a restart of the story from setting these stages again.
                if (!Story.HasStage(10)) Story.SetStage(10);
            }
            if (played)
            {
                owner.SetActorValue(VaultHolotapePlayedAv, 1, true, 0, 0, 0, 1);
                if (!Story.HasStage(15)) Story.SetStage(15);
            }
        }

        /// <summary>
        /// A value counts as set when a float or short value is at least 1, or a bool value is
        /// true. A null result or any other type falls to the discard arm and returns false.
        /// </summary>
        private static bool ActorValueSet(Actor actor, uint av)
            => actor.GetActorValue(av) switch
            {
                FloatActorValue f => f.Value >= 1,
                ShortActorValue s => s.Value >= 1,
                BoolActorValue b => b.Value,
                _ => false
            };

        /// <summary>
        /// Below 1000, objective 10 is shown unless stage 1000 is already held. For example, stage
        /// 15 arriving after 1000 returns true without showing objective 10 again. Stage 1000
        /// completes 10 and shows 1000, and 9000 completes 1000. Any other stage of 1000 or above
        /// returns false.
        /// </summary>
        internal override bool ApplyStoryStageObjectives(ushort stage)
        {
            if (stage < 1000)
            {
                if (Story.HasStage(1000)) return true;
                Story.SetObjective(10, QuestObjectiveState.Displayed, QuestObjectiveInstanceEvent.Displayed);
                return true;
            }
            if (stage == 1000)
            {
                Story.SetObjectives([
                    (10, QuestObjectiveState.Completed, QuestObjectiveInstanceEvent.Completed),
                    (1000, QuestObjectiveState.Displayed, QuestObjectiveInstanceEvent.Displayed)]);
                return true;
            }
            if (stage == 9000)
            {
                Story.SetObjective(1000, QuestObjectiveState.Completed, QuestObjectiveInstanceEvent.Completed);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves to 1000 only while the story is active, holds stage 125, and has reached neither
        /// 1000 nor 9000.
        /// </summary>
        private void TryPointAtOverseer()
        {
            if (Story.Active && Story.HasStage(LastTapePlayedStage) &&
                !Story.HasStage(1000) && !Story.HasStage(9000))
                Story.SetStage(1000);
        }

        internal override void OnStoryStage(ushort stage)
        {
            // This is the same check that runs at start, so stage 125 reached either before or
            // during the quest leads to stage 1000.
            if (stage == LastTapePlayedStage) TryPointAtOverseer();
            if (stage < 1000)
                Story.RefreshObjectiveTargets(10);
            else if (stage == 1000)
                Story.RefreshObjectiveTargets(1000);
            if (stage == 9000)
                GrantCompletionRewards();
        }

        internal override bool HandleStoryItemPickedUp(World.Classes.Actor actor, uint itemRefId, uint itemBaseFormId)
        {
            // A zero base form from the caller is replaced by the resolved reference's base form.
            // If nothing resolves, the pickup is left unhandled.
            var baseForm = itemBaseFormId != 0 ? itemBaseFormId : Story.ResolveEntity(itemRefId)?.ReferenceFormID ?? 0u;
            if (baseForm == 0)
                return false;
            // A property matches only if it is an Object property whose form ID equals the
            // picked-up base form and whose name runs from MQ_Overseer_ to Holotape, compared
            // case-insensitively.
            var script = Story.Definition.Virtualmachineadapter?.Scripts?.FirstOrDefault(script =>
                script.Scriptname?.Contains("MQ_OverseerPlayerScript", StringComparison.OrdinalIgnoreCase) == true);
            var property = script?.Properties?.FirstOrDefault(property => property.Propertytype == VMADType.Object &&
                property.Data?.ObjectData?.FormID == baseForm &&
                property.Propertyname?.StartsWith("MQ_Overseer_", StringComparison.OrdinalIgnoreCase) == true &&
                property.Propertyname.EndsWith("Holotape", StringComparison.OrdinalIgnoreCase));
            if (property == null)
                return false;
            // The cache name is the text between the prefix and the next underscore. For example,
            // MQ_Overseer_Camp_Holotape gives Camp and looks up the alias QuestObjectCamp.
            var cacheName = property.Propertyname["MQ_Overseer_".Length..].Split('_')[0];
            var questObject = Story.AliasNamed($"QuestObject{cacheName}");
            var item = actor.Inventory.GetItem(baseForm);
            if (questObject != uint.MaxValue && item != null)
                Story.FillAlias(questObject, item.SerializeID, baseForm);
            // Returns true only when both the alias and the inventory item were found, which are
            // the same conditions that filled the alias.
            return questObject != uint.MaxValue && item != null;
        }

        /// <summary>
        /// The binding name is resolved through BoundForm, and a zero form or a missing owner
        /// writes nothing. For a value of 1, the flag argument is true and the short argument is 1.
        /// </summary>
        private void SetActorValue(string binding, float value)
        {
            var av = Story.BoundForm(binding);
            if (av != 0 && Story.OwnerActor != null)
                Story.OwnerActor.SetActorValue(av, value, value != 0, 0, 0, 0, (short)value);
        }

        /// <summary>
        /// Needs an owner with a session and a stage 9000 log entry flagged CompleteQuest. When
        /// either is missing, nothing is paid and rewardsGranted stays false, so a later call can
        /// try again.
        /// </summary>
        private void GrantCompletionRewards()
        {
            if (rewardsGranted || Story.OwnerActor?.Session == null)
                return;
            var final = Story.Definition.Stages.FirstOrDefault(stage => stage.StageIndex == 9000);
            var entry = final?.LogEntries.FirstOrDefault(entry => entry.StageFlags.HasFlag(QuestLogEntryFlags.CompleteQuest));
            if (entry == null)
                return;
            rewardsGranted = true;
            // XP is capped at 30000 and currency at 16383 by ResolveAmount. Currency has no
            // literal fallback, so without a usable global it comes out as 0.
            var xp = ResolveAmount(entry.XpAmountGlobal, entry.XpAmount, 30000);
            var caps = ResolveAmount(entry.CurrencyAmountGlobal, null, 16383);
            var currency = entry.RewardCurrency ?? 0u;
            var currencies = new List<CurrencyItem>();
            if (xp > 0)
                Story.World.Progression.ApplyXP(Story.OwnerActor.Session, (int)xp, XPSource.Quest);
            if (currency != 0 && caps > 0)
            {
                // Currency 15 goes through ModifyCaps, after a zero entry is added when the
                // player's currency map lacks it. Other currencies are added directly with
                // AddCurrency.
                if (currency == 15)
                {
                    if (!Story.World.Inventories.GetCurrencies(Story.OwningPlayer).ContainsKey(currency))
                        Story.World.Inventories.AddCurrency(Story.OwningPlayer, currency, 0);
                    Story.OwnerActor.Inventory.ModifyCaps(Story.OwnerActor.Session, (int)caps);
                }
                else
                    Story.World.Inventories.AddCurrency(Story.OwningPlayer, currency, caps);
                currencies.Add(new CurrencyItem { currencyID = currency, currencyAmount = caps });
            }
            // The reward message carries no items and either an empty currency list or the one
            // paid currency, along with the XP.
            Story.SendRewardItems([], currencies, xp);
            Logging.Write(LogLevel.Debug, "MQ_Overseer: completed for player 0x{0:X8}; awarded {1} XP and {2} of currency 0x{3:X8}",
                Story.OwningPlayer, xp, caps, currency);
        }

        /// <summary>
        /// Starts from the literal or 0. A nonzero global that resolves to a GLOB overrides it, and
        /// the result is rounded then clamped. For example, 250.6 gives 251, 40000 XP gives 30000,
        /// and a negative value gives 0. MathF.Round rounds halves to even, so 2.5 gives 2.
        /// </summary>
        private uint ResolveAmount(uint? globalForm, float? literal, int wireMaximum)
        {
            var value = literal ?? 0;
            if (globalForm is { } global && global != 0 &&
                Story.World.DataService.Get<GLOB>(global) is { } glob)
                value = glob.Fltv;
            return (uint)Math.Clamp(MathF.Round(value), 0, wireMaximum);
        }
    }
}
