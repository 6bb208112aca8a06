/*
 * Lets the engine bind and call this script safely: every override only writes a single STUB-level
 * log line on its first call and otherwise returns at once. Each of the four static flags guards
 * one method, so the log line appears once per process for that method across all instances.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class V63_1_VaultMissionQuestScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// Shared by all instances because it is static; once set, Init never logs again in this
    /// process.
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
            // Takes the script name from ESMData.Scripts[0], so that list needs at least one entry
            // for the log line to build.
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
