/*
 * Wraps this script's VMAD entry without acting on the world. Init and each of the three Run
 * overloads log a single message the first time they run in the process and do nothing after that.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class W05_MQ_004P_CacheLightMarkerScript : ScriptBase
{
    /// <summary>
    /// The flags are static, so the once-only logging is per class and per process, not per object,
    /// and nothing resets them.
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
            Logging.Write(LogLevel.Unknown, $"Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // This message expects at least one entry in ESMData.Scripts and a session with
            // AccountInfo.
            Logging.Write(LogLevel.Unknown, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id.ToString()}) but method is not yet present.");
        }
            
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Unknown, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for object {tesObject.EntityId.ToHex()} but method is yet present.");
        }
            
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            // Only the actor's EntityId is read, shown in hex, and this overload does not use the
            // tesObject argument.
            Logging.Write(LogLevel.Unknown, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for actor {actor.EntityId.ToHex()} but method is yet present.");
        }
    }

    public override void Dispose()
    {
        
    }

    public W05_MQ_004P_CacheLightMarkerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
