/*
 * Each of Init and the three Run overloads writes a NotImplemented log line on its first call and
 * does nothing afterwards. The guards are four static flags, one per entry point, shared by all
 * instances of the class. The first call to an entry point from any instance logs, and every later
 * call to it returns immediately. Dispose is empty.
 */
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class QuestsP01B_LyingMasterScript : ScriptBase
{
    /// <summary>
    /// The flag is static, so the single log line per entry point covers all instances together. It
    /// is set before logging.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public QuestsP01B_LyingMasterScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

    public override void Init()
    {
        if (_stubLoggedInit)
        {
            return;
        }

        _stubLoggedInit = true;
        Logging.Write(LogLevel.NotImplemented, "Init called but method is not yet present.");
    }
    
    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (_stubLoggedRun)
        {
            return;
        }

        _stubLoggedRun = true;
        // ESMData.Scripts[0] provides the script name, so at least one script entry must exist.
        // The peer is named by the account's username and id.
        Logging.Write(LogLevel.NotImplemented, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
            ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
    }
    
    public override void Run(TesObject tesObject)
    {
        if (_stubLoggedRun2)
        {
            return;
        }

        _stubLoggedRun2 = true;
        // The entity id is logged in hex via TypeHelpers.ToHex. The actor overload does the same
        // for the actor's id.
        Logging.Write(LogLevel.NotImplemented, "Attempted to call {0} for object {1} but method is yet present.",
            ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
    }
    
    public override void Run(Actor actor, TesObject tesObject){
        if (_stubLoggedRun3)
        {
            return;
        }

        _stubLoggedRun3 = true;
        Logging.Write(LogLevel.NotImplemented, "Attempted to call {0} for actor {1} but method is yet present.",
            ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
    }
    
    public override void Dispose()
    {
        
    }
}
