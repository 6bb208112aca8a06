/*
 * Answers Init and all three Run overloads with at most one Scripting-level log line each, and
 * changes no world state. The static flags are separate per entry point. Each message is written
 * once per overload for the lifetime of the process, whichever instance of this class or object
 * triggers it.
 */
using System.Runtime.CompilerServices;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Placeholder script for scripting methods that have not yet been implemented.
/// </summary>
public class PowerArmorWorkbench : ScriptBase
{
    /// <summary>
    /// Set before logging, so if writing the first message throws, every later Init call still
    /// returns without logging.
    /// </summary>
    private static bool _stubLoggedInit;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Scripting, "Init called but method is not yet present.");
        }
    }

    private static bool _stubLoggedRun;

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // The first call dereferences ESMData.Scripts[0] and session.AccountInfo; later calls
            // do not read the session or the script data.
            Logging.Write(LogLevel.Scripting,
                 "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                 ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    private static bool _stubLoggedRun2;

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            // The object's EntityId is read on this overload's first call only, just like the
            // session above.
            Logging.Write(LogLevel.Scripting,
                "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }

    private static bool _stubLoggedRun3;

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Scripting,
                "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }

    public override void Dispose()
    {
        // intentionally blank
    }

    public PowerArmorWorkbench(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
