/*
 * Opens a vendor menu when a vending machine object is activated by a session or an actor. The
 * activation flag is consumed first, so one activation opens the menu at most once. The vendor
 * faction comes from the script properties and decides the container. Init only writes a Debug
 * line, doing so on every call.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class EconomyVendingMachineScript : ScriptBase
    {
        public override void Init()
        {
            Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            OpenVendor(session, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            // A null actor or an actor without a session passes a null session, which OpenVendor
            // ignores.
            OpenVendor(actor?.Session, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            //we should never need to see this executed
        }

        private void OpenVendor(AccountSession session, TesObject tesObject)
        {
            // Nothing opens unless the object exists, is marked activated, has ESM data, and the
            // session has an active actor.
            if (tesObject == null || !tesObject.IsActivated || ESMData == null || session?.ActiveActor == null)
                return;

            // The flag is cleared before the lookups, so the activation is used up even if a later
            // step returns early.
            tesObject.IsActivated = false;

            uint factionId = GetObjectProperty("VendingMachineFaction");
            // A missing VendingMachineFaction property returns 0, and no menu is opened.
            if (factionId == 0) return;

            uint vendorContainerFormId = worldStateService.Inventories.CreateVendorContainerByFactionId(factionId);
            if (vendorContainerFormId == 0)
                vendorContainerFormId = tesObject.EntityId;

            // SellOnly defaults to false when the property is absent.
            worldStateService.Inventories.OpenVendorMenu(session, tesObject.EntityId, vendorContainerFormId, factionId, GetBooleanProperty("SellOnly", false));
        }
        public override void Dispose() { }
        public EconomyVendingMachineScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
