/*
 * Combines a polled damage path with disarming for the gun trap. PollsOnUpdate is true, and
 * Run(TesObject) runs TrapDamageHelper.Tick on the trap object. Player activation, by session or
 * by actor, goes to TrapDisarmHelper.Disarm, which stops the trap and grants its reward once per
 * trap id.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Recipe-driven port of the CommonLib script <c>TrapGun</c>.
/// </summary>
public class TrapGun : ScriptBase
{

    public override bool PollsOnUpdate => true;

    public override void Init()
    {
        Common.Logging.Write(Common.LogLevel.Warning, $"Init called but method is not yet present.");
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        // A null session yields a null actor, so Disarm leaves the trap untouched.
        TrapDisarmHelper.Disarm(this.worldStateService, this, session?.ActiveActor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        // Same arguments as the electric arc's tick except the eighth, 1200f instead of 0.
        TrapDamageHelper.Tick(this.worldStateService, this.ESMData, tesObject, 1000, int.MaxValue, false, 0, 1200f, false, 0);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        TrapDisarmHelper.Disarm(this.worldStateService, this, actor, tesObject);
    }

    public override void Dispose()
    {

    }

    public TrapGun(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
