/*
 * Makes an explosive oil trap combust: Run(TesObject) calls TrapDamageHelper.Combust with the trap
 * object. PollsOnUpdate returns true next to that override. Init, the player-session call and the
 * actor call only write a warning, each time they run.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Recipe-driven port of the CommonLib script <c>TrapExplOil</c>.
/// </summary>
public class TrapExplOil : ScriptBase
{
    public override bool PollsOnUpdate => true;

    public override void Init()
    {
        Common.Logging.Write(Common.LogLevel.Warning, $"Init called but method is not yet present.");
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        // Builds the warning from session.AccountInfo and ESMData.Scripts[0], so neither may be
        // null here.
        Common.Logging.Write(Common.LogLevel.Warning, $"Attempted to call {this.ESMData.Scripts[0].Scriptname} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id.ToString()}) but method is not yet present.");
    }

    public override void Run(TesObject tesObject)
    {
        // Same call and arguments as the gas trap. Changing 500, 256f or 1 here leaves that trap
        // unchanged.
        TrapDamageHelper.Combust(this.worldStateService, this.ESMData, tesObject, 500, 256f, 1);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Common.Logging.Write(Common.LogLevel.Warning, $"Attempted to call {this.ESMData.Scripts[0].Scriptname} for actor {actor.EntityId.ToHex()} but method is yet present.");
    }

    public override void Dispose()
    {

    }

    public TrapExplOil(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
