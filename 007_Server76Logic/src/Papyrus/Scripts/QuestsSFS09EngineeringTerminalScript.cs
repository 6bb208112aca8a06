/*
 * Gives the player the quest's shutdown code item when they pick the matching terminal menu entry.
 * Handle returns true only when the player is set, the menu item equals ShutdownCodeMenuItemID and
 * ShutdownCode is nonzero. A player who already holds the code gets no second copy but still gets
 * true.
 */
using Server76.Logic.Data.Snapshots;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Structs = Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Papyrus.Scripts;

public class QuestsSFS09EngineeringTerminalScript : ScriptBase
{
    /// <summary>
    /// Falls back to 5 when the property is not set.
    /// </summary>
    public int ShutdownCodeMenuItemID => GetIntProperty("ShutdownCodeMenuItemID", 5);
    public uint ShutdownCode => GetObjectProperty("ShutdownCode");

    public bool Handle(Actor player, int menuItem)
    {
        // False tells the caller this terminal did not handle the selection.
        if (player == null || menuItem != ShutdownCodeMenuItemID || ShutdownCode == 0) return false;
        // Granting only at zero quantity keeps repeated selections from stacking copies.
        if (worldStateService.Inventories.GetQuantity(player.EntityId, ShutdownCode) == 0)
            worldStateService.Inventories.AddItem(
                player.EntityId,
                ShutdownCode,
                1,
                -2,
                true,
                Structs.ItemTransferReason.Papyrus,
                false,
                false,
                null,
                false,
                true);
        return true;
    }

    public override void Init()
    {
    }

    public override void Run(AccountSession session, TesObject tesObject) { }

    public override void Run(TesObject tesObject) { }

    public override void Run(Actor actor, TesObject tesObject) { }

    public override void Dispose() { }

    public QuestsSFS09EngineeringTerminalScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
