using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

// An activator carrying this script opens the player's vendor menu for the configured faction,
// either buy+sell or sell-only.
public class DefaultActivatorVendorFactionScript : ScriptBase
{
    public DefaultActivatorVendorFactionScript(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
    {
        OpenVendor(session, tesObject);
    }

    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        OpenVendor(actor?.Session, tesObject);
    }

    public override void Run(World.Classes.TesObject tesObject)
    {
        // No-session activation path; the vendor menu needs a player context, so nothing happens here.
    }

    private void OpenVendor(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
    {
        // Without a session holding an active actor, this returns before IsActivated is cleared,
        // so the flag stays set.
        if (tesObject == null || !tesObject.IsActivated || ESMData == null || session?.ActiveActor == null)
        {
            return;
        }

        // Cleared before the faction check, so an activator with no faction configured still
        // consumes the activation.
        tesObject.IsActivated = false;

        var factionId = GetObjectProperty("TalkingActivatorVendorFaction");
        // A faction ID of 0 means the property is unset, and no menu opens.
        if (factionId == 0)
        {
            return;
        }

        // SellOnly defaults false, which gives a buy-and-sell menu.
        var sellOnly = GetBooleanProperty("SellOnly", false);

        // Prefer a vendor container created for the faction; fall back to the activator itself if none resolves.
        var vendorContainerRef = worldStateService.Inventories.CreateVendorContainerByFactionId(factionId);
        // A result of 0 is treated as meaning no container was created for the faction.
        if (vendorContainerRef == 0)
        {
            vendorContainerRef = tesObject.EntityId;
        }

        worldStateService.Inventories.OpenVendorMenu(session, tesObject.EntityId, vendorContainerRef, factionId, sellOnly);
        Common.Logging.Write(Common.LogLevel.Debug, "DefaultActivatorVendorFactionScript: {0} opened vendor faction {1} (container {2}, sellOnly {3})",
            Server76.Common.TypeHelpers.ToHex(tesObject.EntityId), Server76.Common.TypeHelpers.ToHex(factionId), Server76.Common.TypeHelpers.ToHex(vendorContainerRef), sellOnly);
    }

    public override void Dispose()
    {
    }
}
