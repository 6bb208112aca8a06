using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class EpicCreatureRestoreHealthEffectScript : ScriptBase
{
    /// <summary>
    /// These flags are static, so they are shared by every instance of this class. Once any
    /// instance logs from an entry point, that entry point logs nothing more for the rest of the
    /// process.
    /// </summary>
    static bool _stubLoggedInit;
    static bool _stubLoggedRun;
    static bool _stubLoggedRun2;
    static bool _stubLoggedRun3;
    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Fixme,
                "Init called but method is not yet present.");
        }
    }
    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // The message names the script from the first ESMData.Scripts entry and the peer by
            // the session's account username and id.
            Logging.Write(LogLevel.Fixme,
                "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }
    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Fixme,
                "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                tesObject.EntityId.ToHex());
        }
    }
    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Fixme,
                "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(),
                actor.EntityId.ToHex());
        }
    }
    public override void Dispose()
    {
    }
    public EpicCreatureRestoreHealthEffectScript(
        Server76.Logic.ESM.SubSignatures.VMAD esmData,
        Server76.Logic.Services.ServiceClasses.WorldStateService
            worldStateService
    ) : base(esmData, worldStateService) { }
}
