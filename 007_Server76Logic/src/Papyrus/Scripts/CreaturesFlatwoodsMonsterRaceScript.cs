/*
 * Responds to the script engine's Init, Dispose and three Run overloads by logging a warning on
 * the first call to Init and to each Run overload, and does nothing more. The four flags are
 * static, one per logging entry point, and shared by all instances. The first instance to reach an
 * entry point therefore silences it for every instance for the life of the process.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class CreaturesFlatwoodsMonsterRaceScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    private static bool _stubLoggedInit;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.WARNING, "Init called but method is not yet present.");
        }
    }

    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;
    
    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            // Because the flag is true before the arguments are built, a throw from an empty
            // Scripts list or a null session or AccountInfo happens once. Repeated calls then
            // return without reading either.
            _stubLoggedRun = true;
            Logging.Write(LogLevel.WARNING, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }
    
    
    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.WARNING, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }
    
    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.WARNING, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }
    
    public override void Dispose()
    {
        // Stub: nothing to dispose.
    }
}
