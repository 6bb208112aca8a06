/*
 * Gives every entry point a log-only body: each writes a single STFU-level message on its first
 * call and afterwards does nothing. The flags are static, so the rule spans all instances within a
 * process and yields four messages at most; no game state is touched and Dispose is empty.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class LimitedTimeDoorScript : ScriptBase
{
    /// <summary>
    /// Each override has its own flag, and it is set before logging so the message is not repeated.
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
            Logging.Write(LogLevel.STFU, "Init called but method is not yet present.");
        }
    }

    /// <summary>
    /// Reads ESMData's first script entry and the session's account username and id, so the first
    /// call needs a non-null session and a script entry.
    /// </summary>
    public override void Run(Server76.Logic.NetworkHandling.AccountSession session, Server76.Logic.World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.STFU, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                session.AccountInfo.Username,
                session.AccountInfo.Id.ToString());
        }
    }

    /// <summary>
    /// Logs the object's EntityId in hex; tesObject has to be non-null on the first call.
    /// </summary>
    public override void Run(Server76.Logic.World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.STFU, "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                tesObject.EntityId.ToHex());
        }
    }

    /// <summary>
    /// Applies the same pattern to actor calls and logs the actor's EntityId; the actor must not be
    /// null.
    /// </summary>
    public override void Run(Server76.Logic.World.Classes.Actor actor, Server76.Logic.World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.STFU, "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                actor.EntityId.ToHex());
        }
    }
    public override void Dispose() { }

    public LimitedTimeDoorScript(VMAD esmData, WorldStateService worldStateService)
    : base(esmData, worldStateService)
    {
    }
}
