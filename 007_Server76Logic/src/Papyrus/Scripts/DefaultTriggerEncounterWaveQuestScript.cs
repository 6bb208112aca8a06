/*
 * Answers each script entry point of DefaultTriggerEncounterWaveQuestScript with a single trace
 * message, then stays silent. Four static flags, shared by every instance of the class, record
 * which of Init and the three Run overloads has already logged. The log therefore gets at most
 * four lines from this class for the life of the process, however many triggers use it.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultTriggerEncounterWaveQuestScript : ScriptBase
{
    /// <summary>
    /// Static, so the first call on any instance sets the flag for all instances, and nothing
    /// resets it.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public DefaultTriggerEncounterWaveQuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }


    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Trace, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // Reads the first attached script's name and the session's AccountInfo, so it expects
            // ESMData to hold at least one script and a non-null session.
            Logging.Write(LogLevel.Trace, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Trace, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            // The object and actor overloads log EntityId in hex through TypeHelpers.ToHex.
            Logging.Write(LogLevel.Trace, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
        }
    }

    public override void Dispose()
    {
    }
}
