using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// DLC01DLC01_BabylonTerminal — Babylon (DLC01) kiosks.
    /// Each terminal ref gets three options from a weighted roll of the "Rewards" property
    /// (<c>choice</c> and Weight per entry), kept per ref and reported through the
    /// ChoicesRemainingActorValue and OptionActorValues actor values. Running a menu item
    /// grants the matching leveled item, or applies the potion for option 4.
    /// </summary>
    public class p76_DLC01DLC01_BabylonTerminal(
        ESM.SubSignatures.VMAD esmData,
        Services.ServiceClasses.WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
        /// <summary>
        /// Per-terminal roll and picks left. Remaining starts at 1, so each terminal grants one
        /// reward.
        /// </summary>
        private sealed class LootState
        {
            public int[] Options;
            public int Remaining = 1;
        }

        /// <summary>
        /// Keyed by terminal EntityId. An entry stays until Dispose, so a terminal keeps its roll
        /// until then.
        /// </summary>
        private readonly Dictionary<uint, LootState> terminals = new();

        // Terminal property by name.
        private PropertyDataStruct Property(string name) => ESMData.Scripts
            .SelectMany(s => s.Properties)
            .FirstOrDefault(p => p.Propertyname == name)?.Data;

        /// <summary>Weighted roll of three ESM "Rewards" option choices.</summary>
        public int[] RollOptions()
        {
            // An entry missing choice or Weight reads as 0. Entries with a non-positive choice or
            // weight are dropped.
            var rewards = (Property("Rewards")?.ScriptArray
                ?? Array.Empty<ScriptpropertiesStruct>().ToList())
                .Select(r => (
                    Value: r.Properties.FirstOrDefault(p => p.Propertyname.Equals("choice", StringComparison.OrdinalIgnoreCase))?.Data.Int32Data ?? 0,
                    Weight: r.Properties.FirstOrDefault(p => p.Propertyname.Equals("Weight", StringComparison.OrdinalIgnoreCase))?.Data.Int32Data ?? 0))
                .Where(r => r.Value > 0 && r.Weight > 0)
                .ToArray();
            int total = rewards.Sum(r => r.Weight);

            // Three independent draws with replacement, so one value can fill several slots. With
            // weights 1 and 3, each slot gets them at 25% and 75%.
            return Enumerable.Range(0, 3).Select(_ =>
            {
                // With no usable entries, every slot is 0.
                if (total == 0)
                    return 0;

                // The pick falls in 0..total-1. Subtracting each weight in turn finds the entry
                // whose range holds it.
                int pick = System.Random.Shared.Next(total);
                foreach (var reward in rewards)
                {
                    if (pick < reward.Weight)
                        return reward.Value;
                    pick -= reward.Weight;
                }
                return 0;
            }).ToArray();
        }

        private LootState State(TesObject terminal)
        {
            // Rolled on first access, so actor-value queries and menu runs see the same options.
            if (!terminals.TryGetValue(terminal.EntityId, out var state))
                terminals[terminal.EntityId] = state = new LootState { Options = RollOptions() };
            return state;
        }

        public override float? TerminalActorValue(TesObject terminalRef, uint actorValue)
        {
            if (terminalRef == null)
                return null;

            if (actorValue == GetObjectProperty("ChoicesRemainingActorValue"))
                return State(terminalRef).Remaining;

            // Option slot by its index in OptionActorValues.
            int slot = Property("OptionActorValues")?.ObjectDataArray
                ?.FindIndex(v => v.FormID == actorValue) ?? -1;
            // Only the first three OptionActorValues entries map to slots. Any other actor value
            // gives null.
            return slot >= 0 && slot < 3 ? State(terminalRef).Options[slot] : null;
        }

        public override void OnMenuItemRun(AccountSession session, TesObject terminalRef, uint menuItemId, uint terminalBaseId)
        {
            if (session?.ActiveActor == null || terminalRef == null)
                return;

            var state = State(terminalRef);
            // The menu item id must equal one of the rolled choice values.
            if (state.Remaining <= 0 || !state.Options.Contains((int)menuItemId))
                return;

            // Spent before granting, so the choice is used up even if nothing is granted.
            state.Remaining--;

            var actor = session.ActiveActor;
            string prop = menuItemId switch { 1 => "GunLeveledItem", 2 => "AidLeveledItem", 3 => "NukeCodeLeveledItem", 4 => "RevealEnemiesOnMapPotion", 5 => "PerkLeveledItem", _ => null };
            uint targetItemId = prop == null ? 0 : GetObjectProperty(prop);

            // The potion's magic effects are applied to the actor directly instead of adding an
            // item.
            if (menuItemId == 4 && targetItemId != 0)
            {
                worldStateService.PerkHandler.ApplyMagicEffectsFromALCH(actor, targetItemId, 0);
                return;
            }

            // A leveled list is resolved into items. Any other nonzero form is added as a single
            // item.
            if (worldStateService.DataService.Get<ESM.Signatures.LVLI>(targetItemId) is { } list)
                worldStateService.Inventories.ProcessLeveledItemList(list, actor.EntityId);
            else if (targetItemId != 0)
                worldStateService.Inventories.AddItem(actor, targetItemId);
        }

        public override void Dispose()
        {
            terminals.Clear();
        }

        /// <summary>
        /// Picks an option for an actor with a session: option 2 below 65% health,
        /// otherwise option 3 when carrying a ranged weapon, else option 1. If that
        /// option was not rolled for the terminal, falls back to the first rolled one.
        /// Returns true once the terminal has no choices left.
        /// </summary>
        public bool TryBotReward(Actor actor, TesObject terminal)
        {
            var state = State(terminal);
            if (state.Remaining <= 0 || actor?.Session == null)
                return false;

            int bot = actor.GetHealthPercentage() < 65f ? 2
                : actor.Inventory.GetWeapons().Any(w => w.Item2?.IsRangedWeapon() == true) ? 3
                : 1;
            // Falls back to the first nonzero rolled option. A result of 0 means nothing usable
            // was rolled.
            int option = state.Options.Contains(bot) ? bot : state.Options.FirstOrDefault(c => c > 0);
            if (option == 0)
                return false;

            OnMenuItemRun(actor.Session, terminal, (uint)option, terminal.ReferenceFormID);
            // True only when this pick used the last choice.
            return state.Remaining == 0;
        }
    }
}
