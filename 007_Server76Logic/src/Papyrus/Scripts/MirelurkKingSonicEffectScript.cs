/*
 * Lowers an actor's perception condition. Both actor-bearing Run overloads call Apply, which
 * passes MKHurtValue as the last SetActorValue argument for the PerceptionCondition value. The
 * object-only Run does nothing.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class MirelurkKingSonicEffectScript : ScriptBase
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
        uint perception = GetObjectProperty("PerceptionCondition");
        float hurt = GetFloatProperty("MKHurtValue");
        // The call is skipped for a null target, a zero value id, or an MKHurtValue of zero or
        // less.
        if (target != null && perception != 0 && hurt > 0)
            target.SetActorValue(perception, 0, false, 0, 0, hurt);
    }
    public override void Run(TesObject tesObject)
    {

    }
    public override void Dispose()
    {

    }
    public MirelurkKingSonicEffectScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
