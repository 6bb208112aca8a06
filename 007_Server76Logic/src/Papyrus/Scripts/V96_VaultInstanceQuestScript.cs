/*
 * Meets the ScriptBase contract with overrides that write one Trace line each and change nothing
 * else. Init and the three Run overloads each consult a static flag, setting it on the first call
 * before logging, so every later call from any instance of this class returns straight away.
 * Logged Run details come from ESMData.Scripts[0] and from the session account or the entity id in
 * hex. The constructor forwards the VMAD data and world state service, and Dispose is empty.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class V96_VaultInstanceQuestScript : ScriptBase
{
    /// <summary>
    /// Never reset once true, so the guarded message for that entry point cannot reappear until the
    /// process restarts.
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

	/// <summary>
	/// The actor must be non-null on the first call for its EntityId to be formatted; tesObject is
	/// ignored.
	/// </summary>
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
	
    public V96_VaultInstanceQuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) 
    {
    }

}
