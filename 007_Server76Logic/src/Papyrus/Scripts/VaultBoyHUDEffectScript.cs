/*
 * Every entry point here only writes a warning, and only on its first call. The four flags are
 * static, so each warning appears once per process across all instances, not once per object.
 * Init, Dispose and the constructor do nothing else.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using TypeHelpers = Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

public class VaultBoyHUDEffectScript : ScriptBase
{
	/// <summary>
	/// There is one flag per entry point. Each is set just before its warning is written and is
	/// never cleared again.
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
			Logging.Write(LogLevel.Warning, "Init called but method is not yet present.");
		}
	}
	public override void Run(AccountSession session, TesObject tesObject)
	{
		if (!_stubLoggedRun)
		{
			_stubLoggedRun = true;
			// The script name comes from the first entry of this record's VMAD script list, not
			// from this class. The account name and id identify the calling peer.
			Logging.Write(LogLevel.Warning,
				"Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
				ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
		}
	}
	public override void Run(TesObject tesObject)
	{
		if (!_stubLoggedRun2)
		{
			_stubLoggedRun2 = true;
			Logging.Write(LogLevel.Warning,
				"Attempted to call {0} for object {1} but method is yet present.",
				ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
		}
	}
	public override void Run(Actor actor, TesObject tesObject)
	{
		if (!_stubLoggedRun3)
		{
			_stubLoggedRun3 = true;
			Logging.Write(LogLevel.Warning,
				"Attempted to call {0} for actor {1} but method is yet present.",
				ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
		}
	}

	public override void Dispose()
	{
	}

	public VaultBoyHUDEffectScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
	{
	}
}
