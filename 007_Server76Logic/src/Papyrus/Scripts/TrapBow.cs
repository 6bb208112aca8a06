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
    /// No trigger cap (int.MaxValue). The bow cools down for 1500 ms and reaches peers within
    /// 1200 units.
    /// </summary>
    public override void Run(TesObject tesObject) => TrapDamageHelper.Tick(worldStateService, ESMData, tesObject, cooldownMs: 1500, maxTriggers: int.MaxValue, consumeOnSpent: false, rads: 0, range: 1200);

    public override void Run(Actor actor, TesObject tesObject) => TrapDisarmHelper.Disarm(worldStateService, this, actor, tesObject);

    public override void Dispose() { }

    public TrapBow(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
