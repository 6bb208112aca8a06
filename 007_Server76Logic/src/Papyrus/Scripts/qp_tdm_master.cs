/*
 * Binds a VMAD script record to ScriptBase through entry points that do nothing but log. Init and
 * the three Run overloads each send a single Wip-level message the first time they are called in
 * the process, then return silently on every later call. Static flags, one per entry point, carry
 * that state across all instances.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Common;
using Server76.Common;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

public class qp_tdm_master : ScriptBase
{
    /// <summary>
    /// The flags are static and set once, so no later instance of this class logs an entry point
    /// that has already logged in this process.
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
            // Uses only the first ESMData.Scripts entry for the name, so that list must not be
            // empty; the EntityId is shown in hex.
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
            Logging.Write(LogLevel.Wip,
                "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                TypeHelpers.ToHex(actor.EntityId));
        }
    }

    public override void Dispose()
    {
    }

    public qp_tdm_master(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
