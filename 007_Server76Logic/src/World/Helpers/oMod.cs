/*
 * Pairs an oModId with its ItemMods data and a list of forced inventory item IDs that starts
 * empty.
 */
using Server76.Logic.Data.Snapshots.Messages.ExtraData;

namespace Server76.Logic.World.Helpers;

public class oMod
{
    public uint oModId { get; set; }
    public ExtraDataObjectInstance.ItemMods oModData { get; set; }
    public List<uint> forcedInventoryItems { get; set; } = new();
}
