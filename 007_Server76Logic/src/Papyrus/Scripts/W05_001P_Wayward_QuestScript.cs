/*
 * Keeps one static flag per entry point, and each entry point checks and sets its own flag before
 * writing. Only the first call of each overload in the process is logged, whichever instance
 * receives it. Dispose holds nothing to release, and the constructor passes the record data and
 * the world state service straight to the base.
 */
using Server76.Common;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Common;

namespace Server76.Logic.Papyrus.Scripts;

// Placeholder script: each entry point logs once at Debug and otherwise does nothing.
public class W05_001P_Wayward_QuestScript : ScriptBase
{
    /// <summary>
    /// These flags are shared by all instances and are never cleared while the process runs.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Debug, "Init called but method is not yet present."); }
    }
    public override void Run(AccountSession session, TesObject tesObject)
    {
        // The script name comes from the first entry of the attached script data, and the peer is
        // given as account username and id.
        if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }
    }
    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId)); }
    }
    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId)); }
    }

    public override void Dispose()
    {
    }
    public W05_001P_Wayward_QuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
