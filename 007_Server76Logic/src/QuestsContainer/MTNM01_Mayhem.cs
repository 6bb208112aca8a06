/*
 * Runs a storyteller quest for its owning player, advancing stages on item crafting, activations,
 * actor deaths and a tick that watches one creature. Advance sets a stage only if it is not
 * already set. Inside OnStoryStage, FollowupStage chains intermediate stages on to their next
 * milestone. Each stage change restocks two alias containers while their stage windows are open,
 * and a perk is applied between 600 and 700 and removed at 700 or when the story ends. The
 * perk-script activation paths report success only once the script has set its target stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Logic;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Papyrus;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.QuestsContainer
{
    public sealed class MTNM01_Mayhem : StoryTellerQuestBase
    {
        private const uint Syringer = 0x003E1331;
        private const uint FriendshipPerk = 0x001CB9EC;
        /// <summary>
        /// World-unit distance beyond which the creature counts as fled; HasFled compares it with a
        /// straight-line distance.
        /// </summary>
        internal const float FleeDistance = 5000f;

        public override void Init(StoryManagerEventData data)
        {
            QuestIndex = (Server76.Logic.Common.FormIDRemapper.FormIndexLists.Quests)0x00CE;
            base.Init(data);
        }

        /// <summary>
        /// Fills every ref alias from the plan, restocks both containers, then reapplies the perk
        /// if the story resumes inside the 600–700 window.
        /// </summary>
        internal override void OnStoryStarted()
        {
            foreach (RefAlias alias in Story.Definition.RefAliases)
                Story.TryFillAliasFromPlan(alias.Id);
            StockMaterials();
            StockSuperMutantReward();
            if (Story.HasStage(600) && !Story.HasStage(700))
                Story.World.PerkHandler.ApplyPerk(Story.OwnerActor, FriendshipPerk, true, false);
        }

        /// <summary>
        /// Listed aliases are never auto-filled; the code fills them elsewhere, for example from
        /// the plan, by name, or from a killed actor.
        /// </summary>
        internal override bool CanAutoFillStoryAlias(uint id) => id switch
        {
            28 or 29 or 40 or 44 or 50 or 56 or 59 or 61 or 62 or 64 or 65 => false,
            _ => true,
        };

        internal override bool ApplyStoryStageObjectives(ushort stage) =>
            Story.HasStageFragment(stage);

        // Stage 250 is entered as stage 300.
        internal override ushort NormalizeStoryStage(ushort stage) =>
            stage == 250 ? (ushort)300 : stage;

        /// <summary>
        /// Stage 150 requires 125 and stage 900 requires 800; every other stage is always allowed.
        /// </summary>
        internal override bool CanEnterStoryStage(ushort stage) => stage switch
        {
            150 => Story.HasStage(125),
            900 => Story.HasStage(800),
            _ => true,
        };

        internal override IEnumerable<uint> StoryContainerItems(short objective, uint alias) => Array.Empty<uint>();

        internal override void OnStoryStage(ushort stage)
        {
            StockMaterials();
            StockSuperMutantReward();
            // Stages 50, 150, 351, 352, 660 and 661 pass straight on to their follow-up. Pairs
            // such as 351 and 352 are alternative routes that both end at 400.
            switch (stage)
            {
                case 50:
                    Advance(FollowupStage(stage));
                    break;
                case 125:
                    // Both grants are skipped when the player already holds the syringer, so
                    // re-entering 125 does not stack the 20-count item.
                    if (!Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, Syringer))
                    {
                        Story.World.Inventories.AddItem(Story.OwningPlayer, Syringer, 1, -2, true,
                            ItemTransferReason.InitialAdd);
                        Story.World.Inventories.AddItem(Story.OwningPlayer, 0x0018506B, 20, -2, true,
                            ItemTransferReason.InitialAdd);
                    }
                    break;
                case 150:
                    Advance(FollowupStage(stage));
                    break;
                case 351:
                case 352:
                    Advance(FollowupStage(stage));
                    break;
                case 600:
                    Story.World.PerkHandler.ApplyPerk(Story.OwnerActor, FriendshipPerk, true, false);
                    break;
                case 660:
                case 661:
                    Advance(FollowupStage(stage));
                    break;
                case 700:
                    Story.World.PerkHandler.RemovePerk(Story.OwnerActor, FriendshipPerk, true, false);
                    break;
            }
        }

        /// <summary>
        /// Returns 0 for any stage not listed; OnStoryStage calls it only with listed stages, so
        /// Advance never gets 0 from here.
        /// </summary>
        internal static ushort FollowupStage(ushort stage) => stage switch
        {
            50 => 100,
            150 => 200,
            351 or 352 => 400,
            660 or 661 => 700,
            _ => 0,
        };

        /// <summary>
        /// Either of the first two forms completes the 200–300 window. Example: crafting 0x003C4E28
        /// with 200 set and 300 unset gives 300, and after 300 it gives 0.
        /// </summary>
        internal static ushort CraftStage(uint item, Func<ushort, bool> done) => item switch
        {
            0x003C4E23 or 0x003C4E28 when done(200) && !done(300) => 300,
            0x00450366 when done(400) && !done(500) => 500,
            _ => 0,
        };

        internal override bool HandleStoryItemCrafted(Actor actor, uint itemFormId)
        {
            // Only crafting by the owning player counts; a null actor returns false.
            if (actor?.EntityId != Story.OwningPlayer)
                return false;
            ushort stage = CraftStage(itemFormId, Story.HasStage);
            if (stage == 0)
                return false;
            Advance(stage);
            return true;
        }

        private void StockMaterials()
        {
            // Stocks only while 400 is set and 500 is not, and stocks nothing if the named alias
            // cannot be filled from the plan.
            if (!Story.HasStage(400) || Story.HasStage(500))
                return;
            uint container = Story.AliasNamed("BaitMaterialsContainer");
            if (!Story.TryFillAliasFromPlan(container))
                return;
            uint entity = Story.GetAliasEntityId(container);
            if (entity == 0 || entity == uint.MaxValue)
                return;
            Story.World.Inventories.CreateContainer(entity);
            foreach (var (item, count) in new[]
            {
                (0x000E56C2u, 1), (0x0004A14Fu, 1), (0x0006907Cu, 1), (0x001BF72Eu, 2),
            })
            {
                // Each item the player already holds is skipped on its own, so only the missing
                // materials are added, each with its own count.
                if (Story.World.Inventories.ContainerHasItem(Story.OwningPlayer, item))
                    continue;
                Story.World.Inventories.AddOwnerScopedContainerItem(entity, Story.OwnerActor, item, count);
            }
        }

        private void StockSuperMutantReward()
        {
            // The reward container is alias 39 and is stocked only between 700 and 800.
            if (!Story.HasStage(700) || Story.HasStage(800))
                return;
            Story.TryFillAliasFromPlan(39);
            uint entity = Story.GetAliasEntityId(39);
            if (entity == 0 || entity == uint.MaxValue)
                return;
            Story.World.Inventories.CreateContainer(entity);
            // If no weapon can be resolved, only the three-count item is added.
            uint weapon = ResolveWeapon(0x0033AB81, []);
            if (weapon != 0)
                Story.World.Inventories.AddOwnerScopedContainerItem(entity, Story.OwnerActor, weapon, 1);
            Story.World.Inventories.AddOwnerScopedContainerItem(entity, Story.OwnerActor, 0x000CABA3, 3);
        }

        // Resolves a form to a single weapon, following leveled lists to the first
        // weapon they reach.
        private uint ResolveWeapon(uint form, HashSet<uint> visited)
        {
            // The visited set stops cycles between lists: a form seen before gives 0.
            if (!visited.Add(form)) return 0;
            if (Story.World.DataService.Get<WEAP>(form) != null) return form;
            if (Story.World.DataService.Get<LVLI>(form) is not LVLI list) return 0;
            foreach (var entry in list.Leveleditemlistentries)
            {
                // Depth-first search. An entry uses its own reference, falls back to its base data
                // reference, and uses 0 when both are missing. The first weapon found anywhere
                // ends the search.
                uint nested = ResolveWeapon(entry.Reference != 0 ? entry.Reference : entry.Basedata?.Reference ?? 0, visited);
                if (nested != 0) return nested;
            }
            return 0;
        }

        internal override bool HandleStoryRefActivated(Actor player, uint reference, uint baseForm)
        {
            if (player?.EntityId != Story.OwningPlayer)
                return false;
            // Only actors count here, and they must share the player's location and lie within 512
            // units.
            if (!Story.World.ActorManager.TryGetActor(reference, out Actor target))
                return false;
            if (target.LocationId != player.LocationId
                || Vector3.DistanceSquared(player.Position, target.Position) > 512f * 512f)
                return false;
            if (reference == Story.GetAliasEntityId(Story.AliasNamed("Rose")))
            {
                if (Story.HasStage(900) && !Story.HasStage(1000))
                    return Story.TryQueueSimpleScene("Rose_EndScene",
                        Story.AliasNamed("Rose"), 1000);
                if (Story.HasStage(100) && !Story.HasStage(125))
                    return Story.TryQueueSimpleScene("Rose_IntroScene",
                        Story.AliasNamed("Rose"), 125);
            }
            // Applies to any live actor of this race during the 600–650 window, not only the
            // aliased one.
            if (Story.HasStage(600) && !Story.HasStage(650)
                && target.RaceFormId == 0x0001DB4A && !target.IsDead)
            {
                PERK perk = Story.World.DataService.Get<PERK>(FriendshipPerk);
                if (perk?.Virtualmachineadapter != null)
                    new MTNM01_DeathclawFriendPerkScript(perk.Virtualmachineadapter, Story.World).Run(player, target);
                // Report the activation as handled only once the script reached its stage.
                return Story.HasStage(650);
            }
            if (Story.HasStage(900) && !Story.HasStage(901) && target.IsDead)
            {
                // Picks the first cannibal perk that matches the activation choice and that the
                // player holds; 0 leaves the script unrun, and the result stays false unless 901
                // is already set.
                uint selected = MTNM01_CannibalPerkEntryScript.CannibalPerks.FirstOrDefault(perk =>
                    MTNM01_CannibalPerkEntryScript.IsEatChoice(perk, target.LastActivationChoice)
                    && player.ActorPerkIndexes.Contains(Story.World.DataService.GetPERKIndex(perk, Story.World.WorldType)));
                PERK cannibal = selected == 0 ? null : Story.World.DataService.Get<PERK>(selected);
                if (cannibal?.Virtualmachineadapter != null)
                    new MTNM01_CannibalPerkEntryScript(cannibal.Virtualmachineadapter, Story.World).Run(player, target);
                return Story.HasStage(901);
            }
            return false;
        }

        internal override bool HandleStoryActorDeath(Actor dead, Actor killer)
        {
            if (dead == null)
                return false;
            uint victim = dead.EntityId;
            // Branches are checked in order and the first match wins; each advances to a stage
            // that OnStoryStage chains on or that Tick checks.
            if (Story.HasStage(350) && !Story.HasStage(400)
                && victim == Story.GetAliasEntityId(Story.AliasNamed("KarmaCreature")))
            {
                Advance(351);
                return true;
            }
            if (Story.HasStage(600) && !Story.HasStage(700)
                && victim == Story.GetAliasEntityId(Story.AliasNamed("Deathclaw")))
            {
                Advance(660);
                return true;
            }
            if (killer?.EntityId == Story.OwningPlayer && Story.HasStage(800)
                && !Story.HasStage(900)
                && dead.HasKeyword("0x0006B4F2"))
            {
                // The alias is filled before Advance, so handlers for stage 900 already see the
                // corpse.
                Story.FillAlias(Story.AliasNamed("GhoulCorpse"), victim);
                Advance(900);
                return true;
            }
            return false;
        }

        // The Deathclaw has fled once it and the player are in different locations, or
        // more than FleeDistance units apart.
        public override void Tick(float deltaTime)
        {
            // Runs only between 650 and 700. Death leads to 660 and fleeing to 661, and both chain
            // to 700, which removes the perk.
            if (Story?.Active != true || !Story.HasStage(650) || Story.HasStage(700))
                return;
            var creature = Story.World.ActorManager.GetActor(Story.GetAliasEntityId(Story.AliasNamed("Deathclaw")));
            if (creature == null || Story.OwnerActor == null)
                return;
            if (creature.IsDead)
            {
                Advance(660);
                return;
            }
            if (HasFled(Story.OwnerActor.LocationId, creature.LocationId,
                    Vector3.Distance(Story.OwnerActor.Position, creature.Position)))
                Advance(661);
        }

        /// <summary>
        /// Strictly greater: in the same location, a distance of exactly 5000 has not fled, while
        /// 5000.1 has.
        /// </summary>
        internal static bool HasFled(uint playerLocation, uint targetLocation, float distance) =>
            playerLocation != targetLocation || distance > FleeDistance;

        internal override void OnStoryFinished(bool failed) =>
            Story.World.PerkHandler.RemovePerk(Story.OwnerActor, FriendshipPerk, true, false);

        private void Advance(ushort stage)
        {
            if (!Story.HasStage(stage)) Story.SetStage(stage, true);
        }
    }
}
