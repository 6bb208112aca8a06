/*
 * Gives a session-bound actor one copy of the item named by the script's newsletter property,
 * unless the actor's inventory already holds it. After adding the item, it notifies the story
 * tellers and writes a verbose log line. Each of the three Run overloads finds an actor and passes
 * it with the activated object to Print: from the session's active actor, from the object's
 * interacting actor, or as given.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Printer script that gives the activating player the newsletter item,
/// unless that player already carries one.
/// </summary>
public class RSVP00_OnActivatePrintNewsletter(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void Run(AccountSession session, TesObject tesObject) => Print(session?.ActiveActor, tesObject);
    public override void Run(TesObject tesObject) => Print(tesObject?.InteractingActor, tesObject);
    public override void Run(Actor actor, TesObject tesObject) => Print(actor, tesObject);

    private void Print(Actor actor, TesObject printer)
    {
        // A null actor stops here as well as an actor that is not session-bound, because the
        // null-conditional gives null and null is not true.
        if (actor?.IsSessionBound != true)
            return;

        uint newsletter = GetObjectProperty("RSVP01_Book_LORE_Newsletter");
        // A form id of 0 is treated as no item to give. The inventory check keeps the player to a
        // single copy however often the printer is activated.
        if (newsletter is 0 || worldStateService.Inventories.ContainerHasItem(actor.EntityId, newsletter))
            return;

        worldStateService.Inventories.AddItem(actor, newsletter, 1, -2,
            false, ItemTransferReason.ScriptAdd, false, false, null, false, true, true, false, false, false);
        // If StoryTellers is null, the notification is skipped. A null printer is reported as
        // entity id 0.
        worldStateService.StoryTellers?.NotifyItemPickedUp(actor, printer?.EntityId ?? 0, newsletter);
        Logging.Write(LogLevel.VERBOSE, "RSVP00_OnActivatePrintNewsletter: {0} printed newsletter {1} for player {2}.",
            printer?.EntityId.ToHex() ?? "None", newsletter.ToHex(), actor.EntityId.ToHex());
    }

    public override void Dispose() { }
}
