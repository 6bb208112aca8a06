/*
 * Overrides each ScriptBase entry point so that it writes a Trace log line and returns, changing
 * no world state. Init and each of the three Run overloads check their own static flag, set it,
 * then log, so each entry point logs at most once per process no matter how many instances exist.
 * Dispose is empty, and the constructor only forwards the VMAD record and world state service to
 * ScriptBase.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class V96_2_VaultMissionQuestScript_Power : ScriptBase
{
    /// <summary>
    /// Static, so every instance of this class shares one flag per entry point; it is set before
    /// the log call and never reset.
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

    /// <summary>
    /// Needs a non-null session and at least one ESMData.Scripts entry, but only on the first call,
    /// since later calls skip the whole body.
    /// </summary>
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
	
    public V96_2_VaultMissionQuestScript_Power(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) 
    {
    }

}
