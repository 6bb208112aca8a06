/*
 * Damages an actor's mobility. Both actor-bearing Run overloads pass the actor to Apply, which
 * updates the left and right mobility condition values. A null target or a property that resolves
 * to 0 is skipped. The object-only Run does nothing.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class MirelurkHunterSpitScript : ScriptBase
{
    public override void Run(AccountSession session, TesObject tesObject)
    {
        Apply(session?.ActiveActor);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Apply(actor);
    }

    private void Apply(Actor target)
    {
        if (target == null) return;
        Damage(target, GetObjectProperty("LeftMobilityCondition"));
        Damage(target, GetObjectProperty("RightMobilityCondition"));
    }

    private static void Damage(Actor target, uint actorValue)
    {
        // Both conditions get the same fixed argument list ending in 10, so a zero property id
        // only skips that one side.
        if (actorValue != 0) target.SetActorValue(actorValue, 0, false, 0, 0, 10);
    }
    public override void Run(TesObject tesObject)
    {

    }
    public override void Dispose()
    {

    }
    public MirelurkHunterSpitScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
