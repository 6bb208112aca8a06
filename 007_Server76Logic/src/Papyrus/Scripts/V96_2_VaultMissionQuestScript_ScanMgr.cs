/*
 * Answers Init and the three Run overloads with a single Trace message each and otherwise does
 * nothing, so no world state is read or changed beyond what the log call formats. Each of these
 * entry points has its own static flag, and the first call to it flips the flag, so repeat calls
 * from any instance of this class return at once. Construction only hands the VMAD data and world
 * state service to ScriptBase.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class V96_2_VaultMissionQuestScript_ScanMgr : ScriptBase
{
    /// <summary>
    /// These four flags belong to the class, not the instance: after one instance logs, a second
    /// instance created later stays silent for that entry point.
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
            Logging.Write(
                LogLevel.Trace,
                "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Logging.Write(
                LogLevel.Trace,
                "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    /// <summary>
    /// On the first call only, the log formats ESMData.Scripts[0] and tesObject.EntityId, so both
    /// must be available then.
    /// </summary>
    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(
                LogLevel.Trace,
                "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }

	public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(
                LogLevel.Trace,
                "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
        }
    }

	public override void Dispose()
	{
	}
	
    public V96_2_VaultMissionQuestScript_ScanMgr(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) 
    {
    }

}
