/*
 * Handles activation of a character-generation supply kit by giving the activating actor the items
 * from a leveled list and then disabling the kit. Both Run overloads go through Disable, which
 * clears the kit's activation flags before giving supplies. GiveSupplies finds the list through a
 * property of a quest script and processes it. It then passes the same list and quest to
 * GiveStrippedKioskLists, which hands out direct items for two specific entry references.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System.Linq;
using Server76.Logic.QuestsContainer;

namespace Server76.Logic.Papyrus.Scripts
{
    public sealed class CharGenSurvivalKitActivatorScript : ScriptBase
    {
        /// <summary>
        /// List-entry references matched in GiveStrippedKioskLists; Hatchet is the item given in
        /// place of HatchetLpi.
        /// </summary>
        private const uint HatchetLpi = 0x003577A5;
        private const uint TenMmGunLpi = 0x003577A4;
        private const uint Hatchet = 0x0010D808;

        public override void Run(AccountSession session, TesObject kit)
        {
            Disable(session?.ActiveActor, kit);
        }

        public override void Run(Actor actor, TesObject kit)
        {
            Disable(actor, kit);
        }

        private void Disable(Actor actor, TesObject kit)
        {
            // IsActivated is cleared below before supplies are given, so a repeat call on the same
            // kit returns here and gives nothing.
            if (actor?.Session == null || kit == null || !kit.IsActivated)
                return;

            kit.IsActivated = false;
            kit.CanActivate = false;
            GiveSupplies(actor);
            // A nonzero originalFormID takes priority over EntityId as the reference id passed to
            // the cell manager.
            var formId = kit.originalFormID != 0 ? kit.originalFormID : kit.EntityId;

            // Location ids from 0xFC000000 through 0xFC7FFFFF use the instanced-reference path;
            // any other id disables the world reference.
            if (kit.LocationId >= 0xFC000000 && kit.LocationId <= 0xFC7FFFFF)
                worldStateService.CellManager.TrySetInstancedReferenceEnabled(kit.LocationId, formId, false);
            else
                worldStateService.CellManager.SetWorldReferenceEnabled(formId, false);
        }

        private void GiveSupplies(Actor actor)
        {
            var quest = worldStateService.DataService.Get<QUST>(CharGenStageRouter.QuestId);
            // Any missing link in the chain from quest to script to property to form id yields 0,
            // and then no supplies are given at all.
            var listId = quest?.Virtualmachineadapter?.Scripts?.FirstOrDefault(script => script.Scriptname == "CharGenQuestScript")?.Properties?.FirstOrDefault(property => property.Propertyname == "LL_Crate_Vault76_Start")?.Data?.ObjectData?.FormID ?? 0;
            var list = listId != 0 ? worldStateService.DataService.Get<LVLI>(listId) : null;

            if (list == null)
                return;

            worldStateService.Inventories.ProcessLeveledItemList(
                list,
                actor.EntityId,
                itemLevel: 0,
                countMult: 1f,
                conditionActor: null);

            GiveStrippedKioskLists(actor, list, quest);
        }

        private void GiveStrippedKioskLists(Actor actor, LVLI list, QUST quest)
        {
            // Falls back to 0x000045A2 when the Weapon10mm property cannot be read.
            var silencedGunId = quest?.Virtualmachineadapter?.Scripts
                ?.FirstOrDefault(script => script.Scriptname == "CharGenQuestScript")
                ?.Properties?.FirstOrDefault(property => property.Propertyname == "Weapon10mm")
                ?.Data?.ObjectData?.FormID ?? 0x000045A2;

            foreach (var entry in list.Leveleditemlistentries ?? new System.Collections.Generic.List<LeveleditemlistentriesStruct>())
            {
                // The entry's own Reference wins; otherwise the base data reference is used, and 0
                // matches neither constant, so the entry is skipped.
                var reference = entry.Reference != 0 ? entry.Reference : entry.Basedata?.Reference ?? 0;
                var replacement = reference switch
                {
                    TenMmGunLpi => silencedGunId,
                    HatchetLpi => Hatchet,
                    _ => 0u,
                };

                if (replacement == 0)
                    continue;

                var replacementList = worldStateService.DataService.Get<LVLI>(reference);

                // A replacement is given only when the reference does not load as a leveled list
                // with at least one entry.
                if (replacementList?.Leveleditemlistentries?.Count > 0)
                    continue;

                worldStateService.Inventories.AddItem(
                    actor,
                    replacement,
                    entry.Basedata?.Count is ushort count && count > 0 ? count : 1,
                    quickIndex: -2,
                    supressFanfare: false,
                    ItemTransferReason.CharGenAcquire,
                    extraData: worldStateService.Inventories.BuildDefaultItemInstance(replacement));
            }
        }

        #region Disposal
        public override void Dispose()
        {
        }
        #endregion

        public CharGenSurvivalKitActivatorScript(VMAD data, Server76.Logic.Services.ServiceClasses.WorldStateService world) : base(data, world)
        {
        }
    }
}
