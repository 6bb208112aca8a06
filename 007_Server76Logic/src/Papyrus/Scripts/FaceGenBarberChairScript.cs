/*
 * Placeholder script: Init and the three Run overloads write a verbose "not yet present" line the
 * first time each is called, and otherwise do nothing.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class FaceGenBarberChairScript(ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService)
    : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// Being static, each flag is shared across all instances of this class, so the log line is
    /// written once per overload for the whole process.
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
            Logging.Write(LogLevel.Verbose, $"Init called but method is not yet present.");
        }
    }

    /// <summary>
    /// Builds its message from the first entry of ESMData.Scripts plus the session's username and
    /// account id.
    /// </summary>
    public override void Run(NetworkHandling.AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Verbose,
                $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id.ToString()}) but method is not yet present.");
        }
    }

    /// <summary>
    /// Later calls to this overload, and to the actor one below, return without logging because
    /// their flag stays set.
    /// </summary>
    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Verbose,
                $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for object {tesObject.EntityId.ToHex()} but method is yet present.");
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Verbose,
                $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for actor {actor.EntityId.ToHex()} but method is yet present.");
        }
    }

    public override void Dispose()
    {
    }
}
