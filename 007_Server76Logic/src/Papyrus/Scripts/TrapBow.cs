using Server76.Logic.World.Classes;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>Fallout76 Trap_Bow. Activation disarms the bow trap; each update ticks its trigger damage.</summary>
public class TrapBow : ScriptBase
{
    public override bool PollsOnUpdate => true;

    public override void Init() => Logging.Write(LogLevel.Warn, "Init called but method is not yet present.");

    public override void Run(AccountSession session, TesObject tesObject) => TrapDisarmHelper.Disarm(worldStateService, this, session?.ActiveActor, tesObject);

    /// <summary>
    /// damageMultiplier is int.MaxValue, the largest value the parameter allows. The bow rearms
    /// after 1500 ms and passes a 1200 ms radioactive duration.
    /// </summary>
    public override void Run(TesObject tesObject) => TrapDamageHelper.Tick(worldStateService, ESMData, tesObject, rearmMs: 1500, damageMultiplier: int.MaxValue, alertNoise: false, singleUseTimeMs: 0, radioactiveDurationMs: 1200);

    public override void Run(Actor actor, TesObject tesObject) => TrapDisarmHelper.Disarm(worldStateService, this, actor, tesObject);

    public override void Dispose() { }

    public TrapBow(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
