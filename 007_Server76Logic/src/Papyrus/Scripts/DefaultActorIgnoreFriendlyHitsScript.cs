/*
 * Only logging happens here. Init and each Run overload write an internal-level message naming the
 * first VMAD script, then set a static flag that makes later calls of that same member return
 * before logging. Because the flags are static, all instances of this class share them. The
 * session overload adds the account name and ID, and the other overloads add the object's or
 * actor's entity ID in hex.
 */
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultActorIgnoreFriendlyHitsScript : ScriptBase
{
    /// <summary>
    /// One flag per entry point: Init, the session Run, the object Run and the actor Run each check
    /// their own.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;
    public DefaultActorIgnoreFriendlyHitsScript(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void Init()
    {
        if (_stubLoggedInit) return;
        _stubLoggedInit = true;

        Common.Logging.Write(Common.LogLevel.Internal, "Init called but method is not yet present.");
    }

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
    {
        if (_stubLoggedRun) return;
        _stubLoggedRun = true;

        Common.Logging.Write(Common.LogLevel.Internal, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname, session.AccountInfo.Username, session.AccountInfo.Id);
    }

    public override void Run(World.Classes.TesObject tesObject)
    {
        if (_stubLoggedRun2) return;
        _stubLoggedRun2 = true;

        Common.Logging.Write(Common.LogLevel.Internal, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname, Server76.Common.TypeHelpers.ToHex(tesObject.EntityId));
    }

    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        if (_stubLoggedRun3) return;
        _stubLoggedRun3 = true;

        Common.Logging.Write(Common.LogLevel.Internal, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname, Server76.Common.TypeHelpers.ToHex(actor.EntityId));
    }

    public override void Dispose()
    {
    }
}
