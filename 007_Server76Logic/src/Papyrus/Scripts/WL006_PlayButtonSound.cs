/*
 * This script class is constructed from VMAD record data and the world state service, which it
 * hands to ScriptBase. Its Init and three Run overloads only record, once each, that they were
 * reached, using a debug log line. Dispose is empty, so instances own nothing to clean up.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class WL006_PlayButtonSound : ScriptBase
{
    /// <summary>
    /// These static flags are shared across all instances and are set true on first use and never
    /// reset. For example, ten activations through Run(TesObject) produce one log line, not ten.
    /// </summary>
    private static bool _stubLoggedInit, _stubLoggedRun, _stubLoggedRun2, _stubLoggedRun3;
    public override void Init()
    {
        if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Debug, "Init called but method is not yet present."); }
    }
    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }
    }
    public override void Run(TesObject tesObject)
    {
        // The message takes the script name from ESMData.Scripts[0] and formats the object's
        // EntityId as hex.
        if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex()); }
    }
    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex()); }
    }

    public override void Dispose()
    {
    }

    public WL006_PlayButtonSound(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
