/*
 * On spawn, adds Count copies (default 1) of the ItemToAdd form to the spawned object's inventory.
 * The add is skipped when that inventory already holds the item.
 */
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class Defaultadditemonload : ScriptBase
{
    public Defaultadditemonload(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void Init()
    {
    }

    public override void OnObjectSpawn(World.Classes.TesObject tesObject)
    {
        if (tesObject == null)
        {
            return;
        }

        var itemToAdd = GetObjectProperty("ItemToAdd");
        var count = GetIntProperty("Count", 1);
        if (itemToAdd == 0 || count <= 0)
        {
            return;
        }

        // Only seed the container once rather than re-adding stock every time the container loads.
        if (worldStateService.Inventories.Exists(tesObject.EntityId) && worldStateService.Inventories.GetInventory(tesObject.EntityId, false).HasItem(itemToAdd))
        {
            return;
        }

        worldStateService.Inventories.AddItem(tesObject.EntityId, itemToAdd, count, -2, true, ItemTransferReason.ADD);
        Common.Logging.Write(Common.LogLevel.Internal, "DefaultAddItemOnLoad: {0} x{1} into {2}", Server76.Common.TypeHelpers.ToHex(itemToAdd), count, Server76.Common.TypeHelpers.ToHex(tesObject.EntityId));
    }

    public override void Dispose()
    {
    }
}
