/*
 * Init and the three Run overloads only log, each writing one ScriptStub line the first time any
 * instance of the class calls it. Dispose does nothing, and no world state is read or changed.
 */
namespace Server76.Logic.Papyrus.Scripts;

// Method is missing. Stubbed
public class V94_2_VaultMissionQuestScript_Main(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Common.Logging.Write(Common.LogLevel.ScriptStub, "Init called but method is not yet present.");
        }
    }

    public override void Run(NetworkHandling.AccountSession session, World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Common.Logging.Write(Common.LogLevel.ScriptStub, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    /// <summary>
    /// The flag is set before logging, so even a failing first write leaves this entry point silent
    /// from then on. The object id is formatted as hex.
    /// </summary>
    public override void Run(World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Common.Logging.Write(Common.LogLevel.ScriptStub, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), Server76.Common.TypeHelpers.ToHex(tesObject.EntityId));
        }
    }

    public override void Run(World.Classes.Actor actor, World.Classes.TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Common.Logging.Write(Common.LogLevel.ScriptStub, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), Server76.Common.TypeHelpers.ToHex(actor.EntityId));
        }
    }

    public override void Dispose()
    {
    }

    /// <summary>
    /// Because these flags are static, the once-only rule applies to the class as a whole: a second
    /// instance never logs an entry point the first has already logged.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;
}
