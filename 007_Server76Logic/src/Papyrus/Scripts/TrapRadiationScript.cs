/*
 * Gives the radiation trap a contact path and a disarm path. Entering its Footprint volume runs
 * TrapDamageHelper.Tick on the trap object. Activation through a session or an actor goes to
 * TrapDisarmHelper.Disarm. Init only writes a warning.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Recipe-driven port of the CommonLib script <c>TrapRadiationScript</c>.
/// </summary>
public class TrapRadiationScript : ScriptBase
{
    public override void Init()
    {
        Common.Logging.Write(Common.LogLevel.Warning, $"Init called but method is not yet present.");
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        // With a null session the actor is null, and Disarm returns before touching the trap.
        TrapDisarmHelper.Disarm(this.worldStateService, this, session?.ActiveActor, tesObject);
    }

    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    { // 30 rad per hit
        // The arguments equal the pitcher plant's except the seventh, 30. Here it runs on contact
        // instead of from Run(TesObject).
        TrapDamageHelper.Tick(this.worldStateService, this.ESMData, tesObject, 2000, int.MaxValue, false, 30, 0, false, 0);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        // A repeat call for the same trap grants nothing, because Disarm records each trap id
        // once.
        TrapDisarmHelper.Disarm(this.worldStateService, this, actor, tesObject);
    }

    public override void Dispose()
    {

    }

    public TrapRadiationScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
