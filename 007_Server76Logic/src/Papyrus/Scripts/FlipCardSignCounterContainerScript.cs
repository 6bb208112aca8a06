/*
 * Derives directly from ScriptBase, not the counter base, and only logs. Init and each Run
 * overload write one Sensitive-level line on first use in the process, after which they return at
 * once. Dispose is empty.
 */
using System.Collections.Concurrent;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class FlipCardSignCounterContainerScript : ScriptBase
{
	/// <summary>
	/// Static once-only flags, one per entry point, shared by all instances of this class.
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
			Logging.Write(LogLevel.Sensitive, "Init called but method is not yet present.");
		}
	}

	public override void Run(AccountSession session, TesObject tesObject)
	{
		if (!_stubLoggedRun)
		{
			_stubLoggedRun = true;
			// The first ESMData.Scripts entry supplies the script name. The session's username and
			// account id are read only for this single message.
			Logging.Write(LogLevel.Sensitive, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
		}
	}

	public override void Run(TesObject tesObject)
	{
		if (!_stubLoggedRun2)
		{
			_stubLoggedRun2 = true;
			Logging.Write(LogLevel.Sensitive, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
		}
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
		if (!_stubLoggedRun3)
		{
			_stubLoggedRun3 = true;
			Logging.Write(LogLevel.Sensitive, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
		}
	}

	public override void Dispose()
	{
	}

	public FlipCardSignCounterContainerScript(VMAD esmData, WorldStateService worldStateService)
		: base(esmData, worldStateService)
	{
	}
}
