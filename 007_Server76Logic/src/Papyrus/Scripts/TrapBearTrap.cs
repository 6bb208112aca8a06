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
            TrapDamageHelper.TriggerNow(worldStateService, ESMData, tesObject, maxTriggers: 1, consumeOnSpent: false, springVisual: true);
        }
    }

    /// <summary>
    /// On each update: a 2000 ms cooldown, one trigger, not consumed when spent, no radiation and
    /// the default reach. springVisual matches the immediate trigger above.
    /// </summary>
    public override void Run(TesObject tesObject) => TrapDamageHelper.Tick(worldStateService, ESMData, tesObject, cooldownMs: 2000, maxTriggers: 1, consumeOnSpent: false, rads: 0, range: 0, springVisual: true);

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
