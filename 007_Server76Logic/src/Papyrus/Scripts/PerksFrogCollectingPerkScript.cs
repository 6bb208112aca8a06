/*
 * Placeholder script: each of Init and the three Run overloads writes a single debug message the
 * first time it is called on any instance, then does nothing on later calls.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Papyrus script "PerksFrogCollectingPerkScript".
/// There is no reference script for this script.
/// </summary>
public class PerksFrogCollectingPerkScript(VMAD esmData, WorldStateService worldStateService)
    : ScriptBase(esmData, worldStateService)
{
    /// <summary>
    /// These flags are static, so the once-only logging is per class for the whole process, not per
    /// instance. There is one flag for each entry point.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public override void Init()
    {
        if (_stubLoggedInit) return;
        _stubLoggedInit = true;
        Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (_stubLoggedRun) return;
        _stubLoggedRun = true;
        // Requires ESMData to hold at least one script entry, because the name is read from index
        // 0. The session and its AccountInfo are dereferenced without a null check.
        Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
            ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
    }

    public override void Run(TesObject tesObject)
    {
        if (_stubLoggedRun2) return;
        _stubLoggedRun2 = true;
        // Logs the object's entity id in hex. Scripts[0] must exist here too.
        Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.",
            ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (_stubLoggedRun3) return;
        _stubLoggedRun3 = true;
        // Same pattern as the object overload, but the id logged belongs to the actor argument.
        Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.",
            ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
    }

    public override void Dispose()
    {
    }
}
