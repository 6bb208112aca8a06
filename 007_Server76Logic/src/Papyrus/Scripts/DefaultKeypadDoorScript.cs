/*
 * Handles the keypad door script type by logging one error per entry point on first call and
 * otherwise doing nothing. Unlike the container keypad it does not derive from
 * DefaultKeypadScript, whose IsKeypad also skips any script name containing "door".
 */
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;
using Server76.Common.Common;
using static Server76.Logic.Common.Logging;
using Server76.Logic.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class Defaultkeypaddoorscript : ScriptBase
{
	public Defaultkeypaddoorscript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
	{
	}

	/// <summary>
	/// These flags are shared by all instances of the class, so each of the four messages is logged
	/// at most once per process.
	/// </summary>
	private static bool _stubLoggedInit, _stubLoggedRun, _stubLoggedRun2, _stubLoggedRun3;

	public override void Init()
	{
		if (!_stubLoggedInit)
		{
			_stubLoggedInit = true;
			Write(LogLevel.Error, "Init called but method is not yet present.");
		}
	}

	public override void Run(AccountSession session, TesObject tesObject)
	{
		if (!_stubLoggedRun)
		{
			_stubLoggedRun = true;
			Write(LogLevel.Error, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
				ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username,
				session.AccountInfo.Id.ToString());
		}
	}

	public override void Run(TesObject tesObject)
	{
		if (!_stubLoggedRun2)
		{
			_stubLoggedRun2 = true;
			// Object and actor messages identify the target by its EntityId in hex, next to the
			// first script name found in the VMAD.
			Write(LogLevel.Error, "Attempted to call {0} for object {1} but method is yet present.",
				ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
		}
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
		if (!_stubLoggedRun3)
		{
			_stubLoggedRun3 = true;
			Write(LogLevel.Error, "Attempted to call {0} for actor {1} but method is yet present.",
				ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
		}
	}

	public override void Dispose()
	{
	}
}
