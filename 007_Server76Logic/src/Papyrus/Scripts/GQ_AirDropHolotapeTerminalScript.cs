/*
 * When a terminal menu item runs, sends a story-manager script event for the session's active
 * actor. This happens only for menu item 1, and only if the actor holds at least one of the
 * holotape named by the GQ_DropGovt01Holotape property. The GQ_DropGovt01Keyword property serves
 * as both the event keyword and the key it is invoked with.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class GQ_AirDropHolotapeTerminalScript : ScriptBase
    {
        public override void OnMenuItemRun(AccountSession session, TesObject terminalRef, uint menuItemId, uint terminalBaseId)
        {
            Actor? actor = session?.ActiveActor;
            uint holotapeFormId = GetObjectProperty("GQ_DropGovt01Holotape");
            uint eventKeywordId = GetObjectProperty("GQ_DropGovt01Keyword");
            // A zero form id from either property stops here. So does an item that is absent or
            // has a Count of 0.
            if (actor is null || menuItemId != 1 || holotapeFormId == 0 || eventKeywordId == 0 || actor.Inventory.GetItem(holotapeFormId) is not { Count: > 0 })
                return;

            // terminalRef may be null here, in which case the event carries 0 as objectRefID1.
            worldStateService.StoryManager.InvokeScriptEvent(
                new StoryManagerEventData { actor = actor, keywordID = eventKeywordId, objectRefID1 = terminalRef?.EntityId ?? 0 },
                eventKeywordId);
        }

        public override void Dispose()
        {
        }

        public GQ_AirDropHolotapeTerminalScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
