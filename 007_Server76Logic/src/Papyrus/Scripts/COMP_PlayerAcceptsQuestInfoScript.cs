/*
 * Gives the script record a class whose only effect is logging. Init and the three Run overloads
 * each emit one Stubbed-level message, on the first call made by any instance, and later calls
 * return at once. Dispose is empty.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class COMP_PlayerAcceptsQuestInfoScript : ScriptBase
{
    /// <summary>
    /// Each of these static flags belongs to one entry point and is shared by every instance.
    /// Nothing resets them, so each message is written at most once per process.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public COMP_PlayerAcceptsQuestInfoScript(VMAD esmData, WorldStateService worldStateService) : base(esmData,worldStateService) { }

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
            // Reads the script name from ESMData.Scripts[0] and the account name and id from the
            // session. This happens only on the first call, after the flag is set.
            Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            // The message names the actor's entity id in hex. The TesObject parameter is unused.
            Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
        }
    }

    public override void Dispose()
    {
    }
}
