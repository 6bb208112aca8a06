/*
 * Fits mask mods to spawned actors that carry a mask item. The mask-to-mod table comes from the
 * MaskArray script property in the ESM data. It is rebuilt on each call to MaskMods. PutOnMask
 * swaps the plain head armor mod for the mask's mod and records which mod each entity got.
 * RemoveMaskMod uses that record to restore the base mod list. Init, Run and Dispose do nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class FaschnachtMaskControl(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService)
    : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// Keyed by entity id. It lets RemoveMaskMod act only on robots that PutOnMask changed.
    /// </summary>
    private readonly Dictionary<uint, uint> modToRemove = [];

    private const uint PlainHeadArmor = 0x000E02FBu;

    public override void Init()
    {
        return;
    }

    public override void Run(NetworkHandling.AccountSession session, TesObject tesObject)
    {
        return;
    }

    public override void Run(TesObject tesObject)
    {
        return;
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        return;
    }

    public override void Dispose()
    {
    }

    /// <summary>
    /// Skips non-actors and actors with no inventory.
    /// </summary>
    public override void OnObjectSpawn(TesObject tesObject)
    {
        if (tesObject is not Actor actor || actor.Inventory == null)
            return;

        // The method group binds MaskMods() once, so the table is built once for the whole search.
        // FirstOrDefault yields 0 when no item matches.
        var mask = actor.Inventory.GetAllItems(true)
            .Select(item => item.ItemFormID)
            .FirstOrDefault(MaskMods().ContainsKey);
        if (mask != 0)
            PutOnMask(actor, mask);
    }

    private Dictionary<uint, uint> MaskMods()
    {
        var mods = new Dictionary<uint, uint>();
        // Only the first MaskArray property across all attached scripts is used. A missing one
        // gives an empty table.
        var maskArray = ESMData?.Scripts?
            .SelectMany(script => script.Properties ?? [])
            .FirstOrDefault(p => string.Equals(p.Propertyname, "MaskArray", System.StringComparison.OrdinalIgnoreCase));
        foreach (var entry in maskArray?.Data?.ScriptArray ?? [])
        {
            uint mask = 0;
            uint maskMod = 0;
            foreach (var prop in entry.Properties ?? [])
            {
                if (string.Equals(prop.Propertyname, "mask", System.StringComparison.OrdinalIgnoreCase))
                    mask = prop.Data?.ObjectData?.FormID ?? 0;
                else if (string.Equals(prop.Propertyname, "maskMod", System.StringComparison.OrdinalIgnoreCase))
                    maskMod = prop.Data?.ObjectData?.FormID ?? 0;
            }

            // An entry missing either form ID is skipped. A later entry with the same mask
            // replaces an earlier one. For example, mask=A with maskMod=B stores mods[A]=B.
            if (mask != 0 && maskMod != 0)
                mods[mask] = maskMod;
        }

        return mods;
    }

    public bool PutOnMask(Actor robot, uint maskItem)
    {
        if (robot == null || !MaskMods().TryGetValue(maskItem, out var maskMod))
            return false;

        // Starts from the reference's base NPC mods, so earlier mask swaps are not carried
        // forward.
        var list = worldStateService.OMODConstructor.BuildNpcMods(robot.ReferenceFormID);

        list.RemoveAll(m => m.oModId == PlainHeadArmor);

        list.Add(new() { oModId = maskMod, oModData = new() });
        worldStateService.NPCDataHelper.CreateExtraDataCore(robot, list);
        modToRemove[robot.EntityId] = maskMod;
        return true;
    }

    /// <summary>
    /// Robots with no recorded mask are left alone. Otherwise the entry is removed and the extra
    /// data is rebuilt from the unmodified BuildNpcMods list.
    /// </summary>
    public void RemoveMaskMod(Actor robot)
    {
        if (robot == null || !modToRemove.Remove(robot.EntityId))
            return;
        worldStateService.NPCDataHelper.CreateExtraDataCore(robot,
            worldStateService.OMODConstructor.BuildNpcMods(robot.ReferenceFormID));
    }
}
