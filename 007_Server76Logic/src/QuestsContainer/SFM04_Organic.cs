/*
 * Moves this quest through its stages for the owning player. When the story starts it fills four
 * aliases. While the quest is between stages 400 and 449, the owner using either console trades
 * held items for stages 410 to 440. Stage handlers then step forward once a group is done: 340 to
 * 370 lead to 400, 410 to 430 lead to 435, and 435 with 440 leads to 450. Crafting the bound rad
 * shield form after stage 700 sets 1000. The helpers skip names with no alias and stages already
 * set.
 */
using System;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.EventQuestsContainer;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    public sealed class SFM04_Organic : StoryTellerQuestBase
    {
        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests.SFM04_Organic;

            base.Init(eventData);
        }

        internal override void OnStoryStarted()
        {
            Fill("SFM04Player", "EllaBackpack", "EllaTerminal", "BoneMealContainer");
        }

        internal override bool WatchesStoryAliasEvent(uint aliasId, string kind)
        {
            // Only activations of the two consoles are watched; any other kind or alias returns
            // false.
            return kind == "activated"
                   && (aliasId == Story.AliasNamed("ChemicalConsole")
                       || aliasId == Story.AliasNamed("CatalystConsole"));
        }

        internal override bool HandleStoryAliasEvent(uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        {
            // Activations by anyone but the owning player return false, so the event is not
            // claimed.
            if (kind != "activated" || actorEntityId != Story.OwningPlayer)
                return false;

            // The window is 400 to 449 inclusive. Each Deposit runs on its own, so one use can
            // take up to three items. For example, holding nitrogen and potassium sets 410 and 430
            // and leaves 420 for a later use. True is returned even when nothing was deposited.
            if (aliasId == Story.AliasNamed("ChemicalConsole")
                && Story.CurrentStage is >= 400 and < 450)
            {
                Deposit("SFM04_Organic_Nitrogen", 410);
                Deposit("SFM04_Organic_Phosphorous", 420);
                Deposit("SFM04_Organic_Potassium", 430);
                return true;
            }

            if (aliasId == Story.AliasNamed("CatalystConsole")
                && Story.CurrentStage is >= 400 and < 450)
            {
                Deposit("SFM04_Organic_BoneMeal", 440);
                return true;
            }

            return false;
        }

        internal override bool HandleStoryItemCrafted(Actor actor, uint itemFormId)
        {
            // BoundForm returning 0 means no form is bound; the radShield == 0 check stops an
            // itemFormId of 0 from matching.
            var radShield = Story.BoundForm("SFM04_Organic_RadShield");
            // Stage 1000 can come only from a crafted rad shield after stage 700, and only once.
            if (actor?.EntityId != Story.OwningPlayer
                || !Story.HasStage(700)
                || radShield == 0
                || itemFormId != radShield
                || Story.HasStage(1000))
            {
                return false;
            }

            Story.SetStage(1000, true);
            return true;
        }

        internal override void OnStoryStage(ushort stage)
        {
            // Stage 50 is set at stage 10 only when neither 50 nor 100 is already present.
            if (stage == 10 && !Story.HasStage(50) && !Story.HasStage(100))
                Story.SetStage(50, true);

            if (stage == 330)
                Story.StartEncounterWave("Spawn Single Deathclaw", 0, null, null, null);

            // A group finishes when the stage just entered is one of its members and every member
            // is set. For example, entering 370 after 340, 350 and 360 sets 400.
            if (stage is 340 or 350 or 360 or 370
                && Story.HasStage(340) && Story.HasStage(350)
                && Story.HasStage(360) && Story.HasStage(370))
            {
                Set(400);
            }
            else if (stage is 410 or 420 or 430
                     && Story.HasStage(410) && Story.HasStage(420) && Story.HasStage(430))
            {
                Set(435);
            }
            else if (stage is 435 or 440
                     && Story.HasStage(435) && Story.HasStage(440))
            {
                Set(450);
            }
            else if (stage == 600)
                Fill("BloomMarker", "StranglerBloom", "StranglerBloomMarker");
        }

        /// <summary>
        /// Returns false if the stage is already set, there is no owner actor, or the owner holds
        /// none of the bound item. Otherwise it removes one item and sets the stage.
        /// </summary>
        private bool Deposit(string binding, ushort stage)
        {
            if (Story.HasStage(stage) || Story.OwnerActor == null)
                return false;

            var form = Story.BoundForm(binding);
            // A form of 0, or an item missing from the inventory, both count as zero held.
            var held = form != 0
                ? Story.OwnerActor.Inventory.GetItem(form)?.Count ?? 0
                : 0U;
            if (held == 0)
                return false;

            Story.World.Inventories.RemoveSome(Story.OwningPlayer, form, 1, false);
            Story.SetStage(stage, true);
            return true;
        }

        private void Fill(params string[] names)
        {
            foreach (var name in names)
            {
                var aliasId = Story.AliasNamed(name);
                // uint.MaxValue means no alias has that name, so it is skipped.
                if (aliasId != uint.MaxValue)
                    Story.TryFillAliasFromPlan(aliasId);
            }
        }

        private void Set(ushort stage)
        {
            // The stage is set only when it is absent.
            if (!Story.HasStage(stage))
                Story.SetStage(stage, true);
        }
    }
}
