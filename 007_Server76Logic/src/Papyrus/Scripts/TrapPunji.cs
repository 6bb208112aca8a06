/*
 * Runs a punji trap two ways with a shared use count. A player-session call fires it at once
 * through TrapDamageHelper.TriggerNow. Polling, with PollsOnUpdate true, calls
 * TrapDamageHelper.Tick from Run(TesObject). The actor overload and Init only log a warning.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Recipe-driven port of the CommonLib script <c>TrapPunji</c>.
/// </summary>
public class TrapPunji : ScriptBase
{
    public override bool PollsOnUpdate => true;

    //6 Uses
    private const int PunjiUses = 6;

    public override void Init()
    {
        Common.Logging.Write(Common.LogLevel.Warning, $"Init called but method is not yet present.");
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        // Passes PunjiUses, the same value the polled tick uses, so changing the constant changes
        // both paths. The session itself is not passed on.
        TrapDamageHelper.TriggerNow(this.worldStateService, this.ESMData, tesObject, PunjiUses, true, false);
    }

    public override void Run(TesObject tesObject)
    {
        // Same shape as the firecracker's tick, with 1 replaced by PunjiUses.
        TrapDamageHelper.Tick(this.worldStateService, this.ESMData, tesObject, 2000, PunjiUses, true, 0, 0, false, 0);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Common.Logging.Write(Common.LogLevel.Warning, $"Attempted to call {this.ESMData.Scripts[0].Scriptname} for actor {actor.EntityId.ToHex()} but method is yet present.");
    }

    public override void Dispose()
    {

    }

    public TrapPunji(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
