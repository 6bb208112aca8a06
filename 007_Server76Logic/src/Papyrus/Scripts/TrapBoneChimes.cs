/*
 * Wires a chimes trap to shared trap helpers: activation through a session or an actor disarms it
 * via TrapDisarmHelper, and the object-only Run passes the trap with 3000 and 150f to
 * TrapDamageHelper.AlertNoise.
 */
using Server76.Logic.World.Classes;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>Fallout76 Trap_Bone_Chimes. Activation disarms the trap; each update raises alert noise around it.</summary>
public class TrapBoneChimes : ScriptBase
{
    public override bool PollsOnUpdate => true;

    /// <summary>
    /// Logs on every call; there is no once-only flag here.
    /// </summary>
    public override void Init() => Logging.Write(LogLevel.Warn, "Init called but method is not yet present.");

    public override void Run(AccountSession session, TesObject tesObject) => TrapDisarmHelper.Disarm(worldStateService, this, session?.ActiveActor, tesObject);

    public override void Run(TesObject tesObject) => TrapDamageHelper.AlertNoise(worldStateService, tesObject, 3000, 150f);

    public override void Run(Actor actor, TesObject tesObject) => TrapDisarmHelper.Disarm(worldStateService, this, actor, tesObject);

    public override void Dispose() { }

    public TrapBoneChimes(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
