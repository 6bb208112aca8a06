/*
 * Only logs. Init and the three Run overloads each write a single debug line the first time any
 * instance calls them, naming the script and the peer, object or actor involved. After that they
 * return without effect. The per-method static flags are shared by all instances of this class.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class CharGenMasterQuestScript : ScriptBase
{
    /// <summary>
    /// Static flag: the first Init call from any instance logs, and later calls do nothing.
    /// </summary>
    private static bool _stubLoggedInit;
    public override void Init()
    {
        if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Debug, "Init called but method is not yet present."); }
    }

    private static bool _stubLoggedRun;
    public override void Run(AccountSession session, TesObject tesObject)
    {
        // Uses the session's account name and id alongside the first ESM script name.
        if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }
    }

    private static bool _stubLoggedRun2;
    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex()); }
    }

    private static bool _stubLoggedRun3;
    public override void Run(Actor actor, TesObject tesObject)
    {
        // Logs the actor's entity id in hex. This overload is also silent after its first call.
        if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex()); }
    }

    public override void Dispose()
    {}

    public CharGenMasterQuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {}
}
