using Server76.Logic.World.Classes;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>Fallout76 Trap_BearTrap. Springs on contact; while sprung, it rearms once no peer stands on its footprint.</summary>
public class TrapBearTrap : ScriptBase
{
    public override bool PollsOnUpdate => true;

    public override void Init() => Logging.Write(LogLevel.Warn, "Init called but method is not yet present.");

    public override void Run(AccountSession session, TesObject tesObject)
    {
        // Activation while sprung rearms only once no peer is on the footprint. Activation while
        // armed springs the trap at once, without waiting for a tick.
        if (TrapDamageHelper.IsSprung(tesObject.EntityId))
        {
            if (!TrapDamageHelper.HasPeerOnFootprint(worldStateService, tesObject))
            {
                TrapDamageHelper.Rearm(worldStateService, tesObject);
            }
        }
        else
        {
            TrapDamageHelper.TriggerNow(worldStateService, ESMData, tesObject, damageMultiplier: 1, alertNoise: false, collapseOnSpring: true);
        }
    }

    /// <summary>
    /// On each update it rearms after 2000 ms, uses plain damage and no alert noise, with zero
    /// single-use and radioactive times. collapseOnSpring matches the immediate trigger above.
    /// </summary>
    public override void Run(TesObject tesObject) => TrapDamageHelper.Tick(worldStateService, ESMData, tesObject, rearmMs: 2000, damageMultiplier: 1, alertNoise: false, singleUseTimeMs: 0, radioactiveDurationMs: 0, collapseOnSpring: true);

    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    /// <summary>
    /// Footprint contact uses the same tick path as an update, so the entering actor is not passed
    /// on.
    /// </summary>
    public override void OnTriggerEnter(Actor actor, TesObject tesObject) => Run(tesObject);

    public override void Run(Actor actor, TesObject tesObject) => Logging.Write(LogLevel.Warn, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());

    public override void Dispose() { }

    public TrapBearTrap(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
