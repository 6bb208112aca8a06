/*
 * Registers a placed workshop object with the Collectrons service, passing along the actor who
 * placed it and the base id read from the script's CreatedActorBase property. The three Run
 * overloads do nothing, so activation has no effect for this script.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class WorkshopCreatedActorScript : ScriptBase
{
    public override void OnWorkshopObjectPlaced(Actor placer, TesObject tesObject)
    {
        // A placement with no object is ignored, so the service never receives a null object.
        if (tesObject == null)
        {
            return;
        }

        // The property is looked up by name in the script's VMAD properties.
        uint createdActorBase = GetObjectProperty("CreatedActorBase");
        worldStateService.Collectrons.OnStationPlaced(tesObject, placer, createdActorBase);
    }

    /// <summary>
    /// Intentionally empty, so activation by a session, actor or object does nothing.
    /// </summary>
    public override void Run(AccountSession session, TesObject tesObject)
    {
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
    }

    public override void Run(TesObject tesObject)
    {
    }

    public override void Dispose()
    {
    }


    public WorkshopCreatedActorScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
