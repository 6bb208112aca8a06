/*
 * Grants items from a terminal menu entry. OnMenuItemRun walks every script entry named
 * AddItemOnMenuItemRun and reads its MenuData array. For each row whose iMenuItemTarget equals the
 * selected menu id, it adds ItemToAdd to the active actor, writes the row's blocking actor value
 * and notifies the story tellers. RowProperty, RowInt and RowForm read typed fields from a row by
 * case-insensitive name and fall back when a field is missing or of another type. Several rows can
 * match one menu id, and each of them grants its own item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Fallout 76 entity script implementation for AddItemOnMenuItemRun.
    /// Original script: rest_scripts/scripts/systemscripts/additemonmenuitemrun.psc
    ///
    /// Terminal follow-on: "An item added on a specific Menu Entry selection."
    /// Properties (MenuData): iMenuItemTarget (Int), ItemToAdd (Item form), iItemAmount (Int).
    /// When the selected menu item matches, the server adds the item to the actor
    /// inventory and records the pickup for the story tellers.
    /// </summary>
    public class AddItemOnMenuItemRun : ScriptBase
    {
        public override void OnMenuItemRun(AccountSession session, TesObject terminalRef, UInt32 menuItemId, UInt32 terminalBaseId)
        {
            // Without a session or an active actor, nothing is granted.
            Actor actor = session?.ActiveActor;
            if (actor == null)
            {
                return;
            }

            // A null ESMData gives an empty list, so the loop does not run.
            foreach (var script in ESMData?.Scripts ?? new List<VMAD.ScriptStruct>())
            {
                if (!String.Equals(script.Scriptname, "AddItemOnMenuItemRun", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only the first property named MenuData is used, matched without regard to case.
                VMAD.VmadPropertyStruct menuData = script.Properties?.FirstOrDefault((VMAD.VmadPropertyStruct property) =>
                    String.Equals(property.Propertyname, "MenuData", StringComparison.OrdinalIgnoreCase));
                List<VMAD.ScriptpropertiesStruct> rows = menuData?.Data?.ScriptArray ?? new List<VMAD.ScriptpropertiesStruct>();
                foreach (VMAD.ScriptpropertiesStruct row in rows)
                {
                    // A row without an Int iMenuItemTarget reads as -1. Because the menu id is
                    // cast to Int32, only a menu id of UInt32.MaxValue can match that fallback.
                    if (RowInt(row, "iMenuItemTarget", -1) != (Int32)menuItemId)
                    {
                        continue;
                    }

                    UInt32 itemFormId = RowForm(row, "ItemToAdd");
                    // A missing iItemAmount, or any amount below 1, becomes 1; for example, 0 or
                    // -5 both yield 1.
                    Int32 amount = Math.Max(1, RowInt(row, "iItemAmount", 1));
                    if (itemFormId == 0)
                    {
                        continue;
                    }

                    // Skip rows whose blocking actor value shows the item was already claimed.
                    UInt32 blockingAv = RowForm(row, "BlockingActorValue");
                    Int32 blockingValue = RowInt(row, "iBlockingValue", 0);
                    // Both a blocking form and a positive iBlockingValue are required. For
                    // example, with iBlockingValue 1 and a current value of 1 the row is skipped.
                    // If the actor has no display value for that form, the row is not skipped.
                    if (blockingAv != 0 && blockingValue > 0 &&
                        actor.TryGetDisplayValue(blockingAv, out Single currentValue) && currentValue >= blockingValue)
                    {
                        Logging.Write(LogLevel.INFORMATION, "AddItemOnMenuItemRun: TERM {0} item {1} already claimed by actor {2} (AV {3}={4})",
                            TypeHelpers.ToHex(terminalBaseId), TypeHelpers.ToHex(itemFormId), TypeHelpers.ToHex(actor.EntityId), TypeHelpers.ToHex(blockingAv), currentValue);
                        continue;
                    }

                    // The item goes to the active actor's inventory with
                    // ObjectInteractionActivations as the transfer reason.
                    worldStateService.Inventories.AddItem(actor, itemFormId, amount, -2, false, ItemTransferReason.ObjectInteractionActivations);
                    if (blockingAv != 0 && blockingValue > 0)
                    {
                        // Writing the blocking value after the grant is what lets the check above
                        // skip this row on a later run. The Int16 argument is clamped, so 40000 is
                        // passed as 32767.
                        actor.SetActorValue(blockingAv, blockingValue, blockingValue != 0, 0f, 0f, 0f, (Int16)Math.Clamp(blockingValue, Int16.MinValue, Int16.MaxValue));
                    }

                    // Record the pickup so the story tellers can react to it.
                    worldStateService.StoryTellers?.NotifyItemPickedUp(actor, 0, itemFormId);

                    // This is logged once for each row that actually granted an item.
                    Logging.Write(LogLevel.INFORMATION, "AddItemOnMenuItemRun: TERM {0} menu {1} granted {2}x {3} to actor {4}",
                        TypeHelpers.ToHex(terminalBaseId), menuItemId, amount, TypeHelpers.ToHex(itemFormId), TypeHelpers.ToHex(actor.EntityId));
                }
            }
        }

        private static VMAD.VmadPropertyStruct RowProperty(VMAD.ScriptpropertiesStruct row, String name)
        {
            // Returns null for a null row, a row without properties, or a row with no property of
            // that name.
            return row?.Properties?.FirstOrDefault((VMAD.VmadPropertyStruct property) =>
                String.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase));
        }

        private static Int32 RowInt(VMAD.ScriptpropertiesStruct row, String name, Int32 fallback)
        {
            VMAD.VmadPropertyStruct property = RowProperty(row, name);
            // Returns the fallback unless the property exists with type Int. An Int property with
            // null data also yields the fallback.
            return property?.Propertytype == VMADType.Int ? property.Data?.Int32Data ?? fallback : fallback;
        }

        private static UInt32 RowForm(VMAD.ScriptpropertiesStruct row, String name)
        {
            VMAD.VmadPropertyStruct property = RowProperty(row, name);
            // Returns 0 unless the property has type Object and carries object data; every caller
            // treats 0 as no form.
            return property?.Propertytype == VMADType.Object ? property.Data?.ObjectData?.FormID ?? 0 : 0;
        }

        public override void Dispose()
        {
        }

        public AddItemOnMenuItemRun(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
