using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// V94_3_GearRoomIDCardCaseScript - IDCaseScript with a hardcoded
/// Vault_3_Security_ID item ID (4113253). Pressing the case adds the ID
/// to the player's inventory once, then plays ITMKeycardPickup.
/// </summary>
public class V94_3_GearRoomIDCardCaseScript : VaultRaidScriptBase
{
    /// <summary>
    /// Hardcoded Security ID.
    /// </summary>
    private const uint SecurityIDCard = 4113253;

    public V94_3_GearRoomIDCardCaseScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    protected override string ScriptName => "V94_3_GearRoomIDCardCaseScript";

    /// <summary>
    /// A null actor returns before any inventory check, message or sound.
    /// </summary>
    protected override void OnActivated(Actor? actor, TesObject? source)
    {
        if (actor == null)
            return;

        // Already own the card -> show "already have" message, don't re-add.
        if (HasItem(actor, SecurityIDCard))
        {
            ShowMessage(actor, GetObjectProperty("V94_3_GearRoomIDCardCaseMessageHasCard"));
            // Returning here also skips the pickup sound, so it plays only when a card was
            // actually added.
            return;
        }

        // Exactly one card per press that reaches this point; the HasItem check above keeps a
        // second from being added.
        worldStateService.Inventories.AddItem(
            actor, SecurityIDCard, 1, -2,
            false, ItemTransferReason.Show,
            false, false, null, false, true, false, false, false, false);

        PlaySound(source, "ITMKeycardPickup");
    }
}
