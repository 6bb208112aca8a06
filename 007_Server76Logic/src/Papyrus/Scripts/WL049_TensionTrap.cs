/*
 * Acts as a trap whose contact is tested against the object's footprint; an actor entering it
 * fires the linked targets through TrapDamageHelper. Init and the session and actor Run overloads
 * log at Debug on every call, because no flag limits them. Run(TesObject) is not overridden here,
 * so the base class handles it.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class WL049_TensionTrap : ScriptBase
{
    public override void Init()
    {
        Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", new object[] { ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString() });
    }

    /// <summary>
    /// Footprint selects the contact shape that decides when OnTriggerEnter is raised.
    /// </summary>
    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    /// <summary>
    /// The entering actor is not used; only the trap object and the world state service are passed
    /// on.
    /// </summary>
    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        // The value 3000 is passed to FireLinked as written.
        TrapDamageHelper.FireLinked(worldStateService, tesObject, 3000);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", new object[] { ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId) });
    }

    public override void Dispose()
    {
    }


    public WL049_TensionTrap(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
