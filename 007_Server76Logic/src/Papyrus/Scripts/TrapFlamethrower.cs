/*
 * Gives the flamethrower trap a contact path and a disarm path. Entering its Footprint volume runs
 * TrapDamageHelper.Tick on the trap object. Player activation, by session or by actor, goes to
 * TrapDisarmHelper.Disarm. Init only logs a warning.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Recipe-driven port of the CommonLib script <c>TrapFlamethrower</c>.
/// </summary>
public class TrapFlamethrower : ScriptBase
{
    public override void Init()
    {
        Common.Logging.Write(Common.LogLevel.Warning, $"Init called but method is not yet present.");
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        // With a null session the actor is null, and Disarm returns early without effect.
        TrapDisarmHelper.Disarm(this.worldStateService, this, session?.ActiveActor, tesObject);
    }

    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        // The actor is ignored. The arguments match the electric arc's contact tick exactly.
        TrapDamageHelper.Tick(this.worldStateService, this.ESMData, tesObject, 1000, int.MaxValue, false, 0, 0, false, 0);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        TrapDisarmHelper.Disarm(this.worldStateService, this, actor, tesObject);
    }

    public override void Dispose()
    {

    }

    public TrapFlamethrower(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
