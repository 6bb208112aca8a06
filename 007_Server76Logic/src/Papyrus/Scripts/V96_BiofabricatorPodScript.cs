/*
 * Fills the ScriptBase contract with overrides that log once and then fall silent, leaving world
 * state untouched. Every Init or Run overload is paired with a static flag of its own; the first
 * call sets it and writes a Trace line, and every later call from any instance returns
 * immediately. The Run lines format the first ESMData.Scripts name plus the session account or the
 * entity id. Dispose is empty and the constructor just forwards its arguments to ScriptBase.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class V96_BiofabricatorPodScript : ScriptBase
{
    /// <summary>
    /// Shared across all instances and never cleared, so each message appears at most once for the
    /// process lifetime.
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
	/// Only the actor's entity id is logged; the tesObject argument is not read here.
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
	
    public V96_BiofabricatorPodScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) 
    {
    }

}
