/*
 * Answers each script entry point for this quest without changing game state. Init and each of the
 * three Run overloads only log a debug message, and only on their first call. Because the flags
 * are static and shared by all instances, each message is written at most once per process.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class MTN_MQ_QuestScript : ScriptBase
{
    /// <summary>
    /// One flag per entry point, set just before its message is logged.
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
            Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession? session, TesObject? tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // The script name comes from the first script entry in the VMAD data. Without a
            // session, the user name and id arguments are null.
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session?.AccountInfo.Username!, session?.AccountInfo.Id.ToString()!);
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject? tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }

    public override void Dispose()
    {
    }

    public MTN_MQ_QuestScript(VMAD esmData, WorldStateService? worldStateService) : base(esmData, worldStateService)
    {
    }

}
