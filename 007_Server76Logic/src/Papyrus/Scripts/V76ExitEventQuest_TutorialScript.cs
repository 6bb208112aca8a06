/*
 * Provides overrides that each only log once at STUB level and then do nothing, letting the engine
 * invoke the script without error. The guards are four static flags, one per method, so across
 * every instance each method logs exactly on its first call.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class V76ExitEventQuest_TutorialScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// Static, so the flag is shared by every instance; the first Init anywhere sets it and later
    /// ones stay silent.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.STUB, $"Init called but method is not yet present.");
        }
    }
    
    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // Builds the message from ESMData.Scripts[0]'s name and the session account's username
            // and id.
            Logging.Write(LogLevel.STUB, $"Attempted to call {ESMData.Scripts[0].Scriptname} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id}) but method is not yet present.");
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.STUB, $"Attempted to call {ESMData.Scripts[0].Scriptname} for object {tesObject.EntityId.ToHex()} but method is yet present.");
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.STUB, $"Attempted to call {ESMData.Scripts[0].Scriptname} for actor {actor.EntityId.ToHex()} but method is yet present.");
        }
    }

    public override void Dispose()
    {
        // No Unmanaged resources are used
    }
}
