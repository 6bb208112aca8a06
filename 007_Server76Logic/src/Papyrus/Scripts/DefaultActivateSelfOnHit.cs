/*
 * When the actor is struck, force-activates it as its own target, using the attacker's session or,
 * failing that, the target's. With doOnce, which defaults to true, only the first hit on this
 * script instance acts. The Run overloads do nothing.
 */
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultActivateSelfOnHit : ScriptBase
{
    private bool activated;

    public DefaultActivateSelfOnHit(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void OnHit(World.Classes.Actor target, World.Classes.TesObject hitHost, World.Classes.Actor attacker, uint sourceFormId, bool isMeleeHit, bool wasBlocked)
    {
        if (target == null)
        {
            return;
        }

        var doOnce = GetBooleanProperty("doOnce", true);
        if (doOnce && activated)
        {
            return;
        }

        var session = attacker?.Session ?? target.Session;
        if (session == null)
        {
            return;
        }

        // Set before the request, so with doOnce a failing ActivateRef is not retried; with doOnce
        // false the flag stays false and every hit activates.
        activated = doOnce;
        worldStateService.StateActivators.ActivateRef(session, new Data.Snapshots.Messages.RequestActivateRefMsg
        {
            forceActivation = true,
            choiceIndex = byte.MaxValue,
            targetObjectEID = target.EntityId
        }, target.EntityId);
    }

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
    {
    }

    public override void Run(World.Classes.TesObject tesObject)
    {
    }

    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
    }

    public override void Dispose()
    {
    }
}
