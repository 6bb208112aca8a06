/*
 * Every entry point writes one internal-level log line and does nothing else. Init and each of the
 * three Run overloads has its own static flag that is set before logging, so later calls of that
 * member return early on every instance of this class. The log line names the first VMAD script
 * entry. Depending on the overload, it adds the session's account name and ID or an entity ID in
 * hex.
 */
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultActorAlphaOnActivate : ScriptBase
{
    /// <summary>
    /// Static, so the flag is shared by every instance rather than kept per attached object.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;
    public DefaultActorAlphaOnActivate(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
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
