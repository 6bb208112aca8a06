/*
 * When an actor enters the furniture's sphere contact volume, makes the actors tied to that
 * furniture leave it and then disables further triggering. OnTriggerEnter scans the actors in the
 * furniture's cell and finds each one whose ACHR record names this furniture as an activate
 * parent. It marks that actor's core snapshot as exiting and no longer interacting. The entering
 * actor itself is not used. Init and two of the Run overloads only log.
 */
using System.Linq;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultAmbushFurnitureScript : ScriptBase
{
    public DefaultAmbushFurnitureScript(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override TrapVolume ContactVolume => TrapVolume.Sphere(1000f);

    public override void Init()
    {
        Common.Logging.Write(Common.LogLevel.Internal, "Init called but method is not yet present.");
    }

    public override void OnTriggerEnter(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        // After the first trigger CanActivate is false, so later entries return here.
        if (!tesObject.CanActivate)
        {
            return;
        }

        // Every actor in the furniture's cell whose ACHR lists this furniture among its activate parents exits it.
        var actors = worldStateService.ActorManager.GetActors();
        // ToList builds the list of the cell's actors before the loop, so the updates run over a
        // fixed list.
        foreach (var furnitureActor in actors.Where(a => a.CurrentCell == tesObject.CurrentCell).ToList())
        {
            var furnitureActorReference = worldStateService.DataService.Get<ESM.Signatures.ACHR>(furnitureActor.EntityId);
            if (furnitureActorReference == null)
            {
                continue;
            }

            foreach (var parent in furnitureActorReference.Activateparentrefs)
            {
                if (tesObject.EntityId != parent.Reference)
                {
                    continue;
                }

                // If several parent entries match, the same two assignments repeat and leave the
                // same result.
                furnitureActor.UpdateComponent<Data.Snapshots.Components.ActorCoreSnapshotComponent>(item =>
                {
                    item.ExitingFurniture = true;
                    item.InteractingWithFurniture = false;
                });
            }
        }

        tesObject.CanActivate = false;
    }

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
    {
        Common.Logging.Write(Common.LogLevel.Internal, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname, session.AccountInfo.Username, session.AccountInfo.Id);
    }

    public override void Run(World.Classes.TesObject tesObject)
    {
    }

    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        Common.Logging.Write(Common.LogLevel.Internal, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname, Server76.Common.TypeHelpers.ToHex(actor.EntityId));
    }

    public override void Dispose()
    {
    }
}
