/*
 * Every entry point of this script only records a Stub-level log line, and each overload does so
 * once per process. Its own static flag is set on the first call, and later calls skip the log.
 * The Run overloads report the script name from the first entry of ESMData.Scripts together with
 * the calling account or the hex entity ID.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class W05_MQS_204P_QuestScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// These flags are static, so they are shared across every instance and are never cleared once
    /// set.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Common.Logging.Write(Common.LogLevel.Stub, $"Init called but method is not yet present.");
        }
    }

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // This reads session.AccountInfo, so the session must not be null when the first call
            // arrives.
            Common.Logging.Write(Common.LogLevel.Stub, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Common.Logging.Write(Common.LogLevel.Stub, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), Server76.Common.TypeHelpers.ToHex(tesObject.EntityId));
        }
    }

    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Common.Logging.Write(Common.LogLevel.Stub, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), Server76.Common.TypeHelpers.ToHex(actor.EntityId));
        }
    }

    /// <summary>
    /// No per-instance state exists, so disposal has no work to do.
    /// </summary>
    public override void Dispose()
    {
    }
}
