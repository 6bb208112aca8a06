/*
 * Sets off a grenade bouquet on contact. ContactVolume selects Footprint, and OnTriggerEnter runs
 * TrapDamageHelper.Tick on the trap object. Player-session and actor calls, and Init, only log a
 * warning on every call. The class has neither a polled path nor a disarm path.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Recipe-driven port of the CommonLib script <c>TrapGrenadeBouquet</c>.
/// </summary>
public class TrapGrenadeBouquet : ScriptBase
{
    public override void Init()
    {
        Common.Logging.Write(Common.LogLevel.Warning, $"Init called but method is not yet present.");
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        // The message depends on session.AccountInfo and ESMData.Scripts[0], so both must be
        // present.
        Common.Logging.Write(Common.LogLevel.Warning, $"Attempted to call {this.ESMData.Scripts[0].Scriptname} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id.ToString()}) but method is not yet present.");
    }

    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        // Matches the firecracker's contact tick argument for argument, except the last: 1.5f here
        // instead of 0. The actor is not passed.
        TrapDamageHelper.Tick(this.worldStateService, this.ESMData, tesObject, 2000, 1, true, 0, 0, false, 1.5f);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Common.Logging.Write(Common.LogLevel.Warning, $"Attempted to call {this.ESMData.Scripts[0].Scriptname} for actor {actor.EntityId.ToHex()} but method is yet present.");
    }

    public override void Dispose()
    {

    }

    public TrapGrenadeBouquet(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
