/*
 * Performs no action on Init or any Run overload except logging that the method was called. Each
 * entry point logs only on its first call. Each of the four entry points has its own static flag,
 * shared by every instance in the process. So the first call of each kind logs at LogLevel.Always,
 * and later calls of that kind stay silent.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class VaultOxygenTankScript : ScriptBase
{
    /// <summary>
    /// Each flag is set before its message is written, so each message appears at most once per
    /// process.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public VaultOxygenTankScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Always, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // Names the first script in the VMAD together with the account's username and ID.
            Logging.Write(LogLevel.Always, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData!.Scripts[0].Scriptname, session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            // Names the first script in the VMAD and the object's entity ID in hex.
            Logging.Write(LogLevel.Always, "Attempted to call {0} for object {1} but method is yet present.",
                ESMData!.Scripts[0].Scriptname, tesObject.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            // Names the first script in the VMAD and the actor's entity ID in hex.
            Logging.Write(LogLevel.Always, "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData!.Scripts[0].Scriptname, actor.EntityId.ToHex());
        }
    }

    public override void Dispose()
    {
    }
}
