using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Helpers;

public partial class NPC_DataHelper
{
    /// <summary>
    /// Puts an NPC's object mods on the actor: the mods, resolved to client indices by
    /// OMODConstructor.FinalizeNpcModList, go into one ObjectInstance entry of the actor's
    /// ExtraDataCore (replacing an earlier one), and the items the mods grant go into its
    /// inventory. No mods (null or empty, or none that resolve) leave the ExtraDataCore as it is.
    /// </summary>
    public void CreateExtraDataCore(Actor actor, List<oMod> mods, NPCDefinition definition = null)
    {
        if (actor == null || mods == null || mods.Count == 0) return;

        var (itemMods, grantedItems) = worldState.OMODConstructor.FinalizeNpcModList(mods);
        if (itemMods.Count > 0)
        {
            // The wire count is one byte, so at most 255 mods are kept.
            if (itemMods.Count > byte.MaxValue) itemMods = itemMods.Take(byte.MaxValue).ToList();
            var instance = new ExtraDataObjectInstance
            {
                ExtraDataType = ExtraData.ObjectInstance,
                ModCount = (byte)itemMods.Count,
                ModList = itemMods,
            };
            actor.UpdateComponent<ExtraDataCoreSnapshotComponent>(item => item.AddExtraDatas([instance]));
        }

        // One of each granted item, as part of the spawn loadout.
        foreach (uint formId in grantedItems)
            worldState.Inventories.AddItem(actor, formId, 1, -2, true, ItemTransferReason.ActorSpawnLoadout, defaultItem: true);
    }
}
