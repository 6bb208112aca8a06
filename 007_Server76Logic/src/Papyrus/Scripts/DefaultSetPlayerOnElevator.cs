/*
 * Mirrors whether a session-bound actor is inside an elevator trigger into the actor value named
 * by IsPlayerInElevator: entering writes 1 and leaving writes 0, both through SetElevatorState.
 */
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Sets a VMAD actor value while a session player is inside an elevator trigger.
/// </summary>
public sealed class DefaultSetPlayerOnElevator : ScriptBase
{
    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public DefaultSetPlayerOnElevator(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService) {}

    public override void OnTriggerEnter(Actor actor, TesObject tesObject) => SetElevatorState(actor, true);

    public override void OnTriggerLeave(Actor actor, TesObject tesObject) => SetElevatorState(actor, false);

    private void SetElevatorState(Actor actor, bool inside)
    {
        // The comparison with true drops both null actors and actors not bound to a session.
        if (actor?.IsSessionBound != true) return;
        uint actorValueId = GetObjectProperty("IsPlayerInElevator");
        // A property of 0 means no actor value is configured, so nothing is written.
        if (actorValueId != 0)
        {
            int value = inside ? 1 : 0;
            // The flag argument follows inside, so leaving writes 0 with the flag false.
            actor.SetActorValue(actorValueId, value, inside, 0f, 0f, 0f, (short)value);
        }
    }

    /// <summary>
    /// The activation entry points do nothing; only the enter and leave callbacks act.
    /// </summary>
    public override void Run(AccountSession session, TesObject tesObject) {}
    public override void Run(TesObject tesObject) {}
    public override void Run(Actor actor, TesObject tesObject) {}
    public override void Dispose() {}
}
