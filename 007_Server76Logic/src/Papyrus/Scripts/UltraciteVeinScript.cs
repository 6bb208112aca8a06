/*
 * Stub for the script listed in its VMAD data. Init and each of the three Run overloads write one
 * DEBUG line the first time any instance reaches them, and otherwise return at once. Dispose is
 * empty.
 */
using System.Runtime.CompilerServices;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class UltraciteVeinScript : ScriptBase
{
	/// <summary>
	/// Each static flag covers one entry point and is shared by every instance. Once it is set,
	/// that entry point logs nothing more.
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
			Logging.Write(LogLevel.DEBUG, "Init called but method is not yet present.");
		}
	}

	public override void Run(AccountSession session, TesObject tesObject)
	{
		if (!_stubLoggedRun)
		{
			_stubLoggedRun = true;
			// Names the script from the first VMAD entry and the peer by account username and id.
			Logging.Write(LogLevel.DEBUG, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
		}
	}

	public override void Run(TesObject tesObject)
	{
		if (!_stubLoggedRun2)
		{
			_stubLoggedRun2 = true;
			Logging.Write(LogLevel.DEBUG, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
		}
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
		if (!_stubLoggedRun3)
		{
			_stubLoggedRun3 = true;
			Logging.Write(LogLevel.DEBUG, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
		}
	}

	public override void Dispose()
	{
	}

	public UltraciteVeinScript(VMAD esmData, WorldStateService worldStateService)
		: base(esmData, worldStateService)
	{
	}
}
