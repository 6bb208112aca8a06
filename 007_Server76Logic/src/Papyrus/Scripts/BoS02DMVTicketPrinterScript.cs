/*
 * Gives the interacting player one copy of the item named by the BookToPrint property each time
 * the printer runs, then logs the grant. The three Run overloads differ only in where the actor
 * comes from: the session's active actor, the object's interacting actor, or the actor passed in.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

public class BoS02DMVTicketPrinterScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void Run(AccountSession session, TesObject tesObject)
    {
        PrintTicket(session?.ActiveActor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        PrintTicket(tesObject?.InteractingActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        PrintTicket(actor, tesObject);
    }

    private void PrintTicket(Actor actor, TesObject printer)
    {
        // Only actors bound to a session receive the item. A null actor also stops here.
        if (actor?.IsSessionBound != true)
            return;

        uint ticket = GetObjectProperty("BookToPrint");
        if (ticket == 0)
            return;

        // Each run adds one more copy, because nothing in this method checks whether the actor
        // already holds the ticket.
        worldStateService.Inventories.AddItem(
            actor,
            ticket,
            1,
            -2,
            supressFanfare: false,
            transferReason: ItemTransferReason.CannotKeepOutOfRange);
        // The printer may be null; in that case the log shows None for it.
        Logging.Write(LogLevel.Information,
            "BoS02DMVTicketPrinterScript: {0} printed ticket {1} for player {2}.",
            printer?.EntityId.ToHex() ?? "None", ticket.ToHex(), actor.EntityId.ToHex());
    }

    public override void Dispose()
    {
    }
}
