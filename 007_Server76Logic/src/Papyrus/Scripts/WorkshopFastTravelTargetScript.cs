/*
 * Enables the linked map marker when this fast travel target is activated by a session or by an
 * actor. A session call forwards its active actor to the actor overload, which enables the
 * reference linked through WorkshopLinkMapMarker on the activated object. Run(TesObject) and Init
 * only log at Debug level, each once per process through static flags.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class WorkshopFastTravelTargetScript : AuthoredTriggerScriptBase
{
    private static bool _stubLoggedInit;
    /// <summary>
    /// Static, so the first object-only Run on any instance is the only one that logs.
    /// </summary>
    private static bool _stubLoggedRun2;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        // A null session passes a null actor, which is harmless because the actor overload never
        // reads it.
        Run(session?.ActiveActor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", new object[] { ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId) });
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        // The actor is ignored; the link is followed from the activated object, and true enables
        // its target.
        SetLinkedEnabled(tesObject, "WorkshopLinkMapMarker", true);
    }

    public override void Dispose()
    {
    }


    public WorkshopFastTravelTargetScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
