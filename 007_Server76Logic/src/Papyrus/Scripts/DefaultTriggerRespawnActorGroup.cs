/*
 * Asks the cell manager to respawn the actor group tied to this trigger whenever a session-bound
 * actor enters its footprint. The Run overloads do nothing, so activating the trigger has no
 * effect.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultTriggerRespawnActorGroup : ScriptBase
{
    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public DefaultTriggerRespawnActorGroup(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        // A null actor, or one not bound to a session, leaves the group untouched.
        if (actor?.IsSessionBound != true)
            return;
        worldStateService.CellManager.RespawnActorGroup(tesObject);
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
    }

    public override void Run(TesObject tesObject)
    {
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
    }
}
