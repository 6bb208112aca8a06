/*
 * Answers every script entry point with at most one debug log line and nothing more. Init and each
 * of the three Run overloads check their own static flag, set it and write a message, so only the
 * first call of each kind in the process is logged. Dispose holds nothing to release.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class EN07_FissureQuestScript : ScriptBase
{
    /// <summary>
    /// The flags are static and so shared by every instance of this class. Once one instance has
    /// logged an entry point, that entry point stays silent on all others.
    /// </summary>
    static bool _stubLoggedInit;
    static bool _stubLoggedRun;
    static bool _stubLoggedRun2;
    static bool _stubLoggedRun3;
    public EN07_FissureQuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) {}
    
    public override void Init()
    {
        if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Debug, "Init called but method is not yet present."); }
        return;
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        // The flag is set before the message is built, so this line runs at most once even if
        // building the message fails. The message reads the first script name and the session's
        // account info.
        if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id}) but method is not yet present."); }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for object {tesObject.EntityId.ToHex()} but method is yet present."); }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for actor {actor.EntityId.ToHex()} but method is yet present."); }
    }

    public override void Dispose()
    {
        
    }
}
