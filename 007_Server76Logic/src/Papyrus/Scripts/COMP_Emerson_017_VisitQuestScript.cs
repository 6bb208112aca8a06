/*
 * Acts as the script object for its record without other behaviour. Init and the three Run
 * overloads each write one Stubbed-level log line, and Dispose does nothing. Each overload has its
 * own static flag, so each message appears at most once per process, no matter how many instances
 * exist.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class COMP_Emerson_017_VisitQuestScript : ScriptBase
{
    /// <summary>
    /// These four flags are static and are shared by every COMP_Emerson_017_VisitQuestScript
    /// instance. Once one is set it stays set for the life of the process.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public COMP_Emerson_017_VisitQuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData,worldStateService) { }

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
            // On the first call this reads ESMData.Scripts[0] and session.AccountInfo. The flag is
            // already true by then, so a throw here is never repeated.
            Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            // The entity id is rendered through TypeHelpers.ToHex for the message.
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
