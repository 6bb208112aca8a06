/*
 * Raises the actor value named by W05_Wayward_PlayerCompletedQuestline to 1. This happens when a
 * session-bound actor enters the trigger's footprint after completing the quest held in the
 * W05_MQ_004P_Crane property. The Run overloads are empty, so trigger entry is the only path that
 * does anything.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class W05_Wayward_SetAVOnQuestlineComplete(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public override void OnTriggerEnter(Actor? actor, TesObject tesObject)
    {
        // Because the test is against true, a null actor is rejected here as well.
        if (actor?.IsSessionBound != true)
        {
            return;
        }

        var craneQuestForm = GetObjectProperty("W05_MQ_004P_Crane");
        var abilityForm = GetObjectProperty("W05_Wayward_PlayerCompletedQuestline");
        // If either property resolves to 0, the handler stops.
        if (craneQuestForm == 0 || abilityForm == 0 || !actor.completedQuestIndexes.Contains(worldStateService.DataService.GetQUSTIndex(craneQuestForm)))
        {
            return;
        }

        // A value of 1 or more is left alone, so entering again does not rewrite it.
        if (!actor.TryGetDisplayValue(abilityForm, out var current) || current < 1)
        {
            actor.SetActorValue(abilityForm, 1, true);
        }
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

    public override void Dispose()
    {}
}
