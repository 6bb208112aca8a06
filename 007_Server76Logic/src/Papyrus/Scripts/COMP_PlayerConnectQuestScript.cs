/*
 * Maps its script record to a class that only reports use. Init and each Run overload log a
 * Stubbed-level line the first time any instance calls them, with one static flag per entry point.
 * Dispose frees nothing.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class COMP_PlayerConnectQuestScript : ScriptBase
{
    /// <summary>
    /// Being static, these guards count calls across all instances, not per object. A message
    /// logged once by any instance is never logged again.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public COMP_PlayerConnectQuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData,worldStateService) { }

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Stubbed, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // Assumes ESMData.Scripts has an entry and the session has AccountInfo. If either is
            // missing, only this first call is affected, because the flag is already set.
            Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            // TypeHelpers.ToHex formats the object's entity id for the log line.
            Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
        }
    }

    public override void Dispose()
    {
    }
}
