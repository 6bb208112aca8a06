/*
 * Drives a pitcher plant trap from polling. PollsOnUpdate is true, and Run(TesObject) runs
 * TrapDamageHelper.Tick on the trap object. Player-session and actor calls only write a warning
 * every time, as does Init. There is no contact volume override and no disarm path.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Recipe-driven port of the CommonLib script <c>TrapFloraPitcherPlantScript</c>.
/// </summary>
public class TrapFloraPitcherPlantScript : ScriptBase
{
    public override bool PollsOnUpdate => true;

    public override void Init()
    {
        Common.Logging.Write(Common.LogLevel.Warning, $"Init called but method is not yet present.");
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        // Uses session.AccountInfo and ESMData.Scripts[0] to build the message, so both must be
        // set.
        Common.Logging.Write(Common.LogLevel.Warning, $"Attempted to call {this.ESMData.Scripts[0].Scriptname} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id.ToString()}) but method is not yet present.");
    }

    public override void Run(TesObject tesObject)
    {
        // The actor plays no part. The arguments are identical to the thistle's and sawblades'
        // polled ticks, so the three act alike unless they are edited apart.
        TrapDamageHelper.Tick(this.worldStateService, this.ESMData, tesObject, 2000, int.MaxValue, false, 0, 0, false, 0);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Common.Logging.Write(Common.LogLevel.Warning, $"Attempted to call {this.ESMData.Scripts[0].Scriptname} for actor {actor.EntityId.ToHex()} but method is yet present.");
    }

    public override void Dispose()
    {

    }

    public TrapFloraPitcherPlantScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
