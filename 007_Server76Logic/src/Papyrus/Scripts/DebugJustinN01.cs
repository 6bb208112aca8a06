/*
 * Init and each Run overload log one DevDebug message on their first call in the process and
 * otherwise do nothing. Dispose and the constructor add nothing to ScriptBase.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class DebugJustinN01 : ScriptBase
{
    /// <summary>
    /// These static flags, one per entry point, are shared across all instances of the class. Once
    /// set by any instance, they stay set until the process ends.
    /// </summary>
    static bool _stubLoggedInit, _stubLoggedRun, _stubLoggedRun2, _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.DevDebug, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // This uses the first entry of ESMData.Scripts as the script name and the session's
            // account for the username and id. It is reached only on the first call.
            Logging.Write(LogLevel.DevDebug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.DevDebug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.DevDebug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }

    public override void Dispose()
    {
    }

    public DebugJustinN01(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
