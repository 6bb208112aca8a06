/*
 * Tracks whether a session-bound actor is inside this trigger's footprint. Entering sets the actor
 * value named by the MTN_MQ_PlayerOn3rdFloorValue property to 1, and leaving sets it to 0. Nothing
 * happens for actors not bound to a session or when the property is unset.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class MTN_MQ_3rdFloorTriggerScript : ScriptBase
{
    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public override void OnTriggerEnter(Actor actor, TesObject trigger)
        => SetInside(actor, inside: true);

    public override void OnTriggerLeave(Actor actor, TesObject trigger)
        => SetInside(actor, inside: false);

    private void SetInside(Actor actor, bool inside)
    {
        uint value = GetObjectProperty("MTN_MQ_PlayerOn3rdFloorValue");
        if (actor == null || !actor.IsSessionBound || value == 0)
            return;

        // The boolean and the final short argument follow the same inside flag as the value.
        actor.SetActorValue(value, inside ? 1f : 0f, inside, 0f, 0f, 0f, (short)(inside ? 1 : 0));
    }

    public override void Dispose()
    {
    }

    public MTN_MQ_3rdFloorTriggerScript(VMAD esmData, WorldStateService? worldStateService)
        : base(esmData, worldStateService)
    {
    }
}
