using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultEventQuest : ScriptBase
{
    /// <summary>
    /// There is one flag per entry point; each is set before logging and never reset.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public DefaultEventQuest(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void Init()
    {
        if (_stubLoggedInit)
            return;
        _stubLoggedInit = true;
        Logging.Write(LogLevel.Todo, "Init called but method is not yet present.");
    }
    
    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (_stubLoggedRun)
            return;
        _stubLoggedRun = true;
        // The message uses the name of the first script entry together with the session's account
        // name and id.
        Logging.Write(LogLevel.Todo, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
    }

    public override void Run(TesObject tesObject)
    {
        if (_stubLoggedRun2)
            return;
        _stubLoggedRun2 = true;
        // The object and actor variants log the entity id in hex instead of account details.
        Logging.Write(LogLevel.Todo, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (_stubLoggedRun3)
            return;
        _stubLoggedRun3 = true;
        Logging.Write(LogLevel.Todo, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
    }

    public override void Dispose()
    {
    }
}
