/*
 * Every entry point of this script does nothing but write a Stub-level log line, and each one logs
 * at most once per process. The first call sets a static flag, and every later call returns
 * without acting. Init logs a fixed text. The three Run overloads name the script from the first
 * entry in ESMData.Scripts and add the account or entity that made the call.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class W05_MQS_201P_MotherlodeWaveScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// The flags are static, so all instances of this class share them. Once any instance has
    /// logged an overload, no instance logs it again, and the code never clears a flag.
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
            // The username and Id are read from session.AccountInfo, so this first call needs a
            // non-null session.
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
    /// The class holds no per-instance state, so there is nothing to release.
    /// </summary>
    public override void Dispose()
    {
    }
}
