/*
 * Answers Init and three Run overloads with a one-time debug log and no other effect. Each
 * overload keeps its own static flag, so the message for that overload appears once per process,
 * no matter how many instances are created or how often they run.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class SURV_PlayerStatsManager(VMAD esmData, WorldStateService worldStateService) :
    ScriptBase(esmData, worldStateService)
{
    // This script is not yet realised, each of the below is a stub.
    private static bool _stubLoggedInit;

    public override void Init()
    {
        // The flag is shared by all instances, so repeated calls from any of them stay silent.
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
        }
    }

    private static bool _stubLoggedRun;
    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // ESMData.Scripts[0] and session.AccountInfo are read only for this first message, so
            // both must exist on that call.
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username,
                session.AccountInfo.Id.ToString());
        }
    }

    private static bool _stubLoggedRun2;
    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
        }
    }

    private static bool _stubLoggedRun3;
    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
        }
    }

    public override void Dispose()
    {
    }
}
