/*
 * Wraps a VMAD script record as a ScriptBase whose entry points just log. Init and each of the
 * three Run overloads emit a single Wip-level line the first time any instance calls them, then
 * return at once on later calls. Static flags, one per entry point, carry this once-only state
 * across all instances.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Common;
using Server76.Common;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

public class QP_TDM_OneLife_Child : ScriptBase
{
    /// <summary>
    /// The flags are static, so a second instance built later in the same process will not log an
    /// entry point that has already logged.
    /// </summary>
    private static bool _stubLoggedInit, _stubLoggedRun, _stubLoggedRun2, _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Wip, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Wip,
                "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                session.AccountInfo.Username,
                session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Wip,
                "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                TypeHelpers.ToHex(tesObject.EntityId));
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            // The actor overload logs the actor's EntityId in hex; tesObject is not read, and
            // ESMData.Scripts must have at least one entry.
            Logging.Write(LogLevel.Wip,
                "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                TypeHelpers.ToHex(actor.EntityId));
        }
    }

    public override void Dispose()
    {
    }

    public QP_TDM_OneLife_Child(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
