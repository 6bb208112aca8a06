using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.EventQuestsContainer;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Nuke_CodesSolutionPrinterScript.psc.
///
/// When a session-bound actor activates the printer, asks the active Nuke Codes
/// quest to print the solution for the silo group named by the SiloGroupID property.
/// </summary>
public class Nuke_CodesSolutionPrinterScript : ScriptBase
{
    public Nuke_CodesSolutionPrinterScript(VMAD esmData, WorldStateService worldStateService) : base(esmData,
        worldStateService) { }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        Print(session?.ActiveActor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        Print(tesObject?.InteractingActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Print(actor, tesObject);
    }

    private void Print(Actor actor, TesObject printer)
    {
        // Only session-bound actors can print; a null actor or an actor without a session is
        // ignored.
        if (actor?.IsSessionBound != true)
        {
            return;
        }

        Nuke_Codes nukeCodesQuest = Nuke_Codes.Active(worldStateService);
        // A call without a printer passes entity id 0. With no active Nuke Codes quest, nothing is
        // printed.
        nukeCodesQuest?.TryPrintSolution(actor, GetIntProperty("SiloGroupID"), printer?.EntityId ?? 0);
    }

    public override void Dispose()
    {
    }
}
