/*
 * Receives script callbacks for objects carrying this script and only writes log lines. Each of
 * the four entry points logs one message the first time it is called and stays silent after that.
 * The flags are static, so this once-only rule covers every instance of this class in the process,
 * while the other script classes keep their own flags.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class ENB_BunkerMasterScript : ScriptBase
{
    /// <summary>
    /// There is one flag per entry point; each is set before the write so later calls skip logging.
    /// </summary>
    static bool _stubLoggedInit=false,_stubLoggedRun=false,_stubLoggedRun2=false,_stubLoggedRun3=false;
    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.WorldScript, "Init called but method is not yet present.");
        }
    }
    
    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // Names the first attached script and the caller's account. The session, its account
            // info and the script list must not be null, or this line throws.
            Logging.Write(LogLevel.WorldScript, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username,
                session.AccountInfo.Id.ToString());
        }        }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2=true;
            // Identifies the object by its entity id in hex.
            Logging.Write(LogLevel.WorldScript, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3=true;
            Logging.Write(LogLevel.WorldScript, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }   
    }

    /// <summary>
    /// Holds no resources, so there is nothing to release.
    /// </summary>
    public override void Dispose()
    {
        
    }
    
    public ENB_BunkerMasterScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
