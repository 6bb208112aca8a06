/*
 * Stands in for a Papyrus script with no behaviour yet. Init and the per-session, per-object and
 * per-actor Run overloads each log one ERROR on their first call and stay silent afterwards.
 * Dispose is empty.
 */
using System.Numerics;
using System.Security.AccessControl;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Stub for Papyrus script: ENz04_BotScript.psc.
/// </summary>
public class ENz04_BotScript : ScriptBase
{
    /// <summary>
    /// Shared by all instances because they are static. Each flag is set before its message is
    /// written and is never cleared.
    /// </summary>
    private static bool _stubLoggedInit, _stubLoggedRun, _stubLoggedRun2, _stubLoggedRun3;
    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.ERROR, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // Reads the script name from ESMData.Scripts[0], so the VMAD record needs at least one
            // script entry for this to work.
            Logging.Write(LogLevel.ERROR, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.ERROR, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.ERROR, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
        }
    }


    public override void Dispose()
    { }

    public ENz04_BotScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    { }
}
