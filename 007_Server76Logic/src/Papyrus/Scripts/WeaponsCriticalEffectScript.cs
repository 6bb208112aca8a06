/*
 * Stands in for a script that does nothing yet. Each of its entry points only logs a Wip message,
 * and only on the first call.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>Placeholder script; each entry point logs its first call only.</summary>
public class WeaponsCriticalEffectScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
	/// <summary>
	/// Shared by every instance because they are static. Each is set just before its message and
	/// never reset, so later calls to that entry point return without doing anything.
	/// </summary>
	private static bool _stubLoggedInit, _stubLoggedRun, _stubLoggedRun2, _stubLoggedRun3;
	public override void Init()
	{
		if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Wip, $"Init called but method is not yet present."); }
	}

	public override void Run(AccountSession session, TesObject tesObject)
	{
		// The message needs a non-null session and an ESMData with at least one script entry,
		// whose name it reports.
		if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Wip, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }
	}

	public override void Run(TesObject tesObject)
	{
		if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Wip, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex()); }
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
		if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Wip, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex()); }
	}

	public override void Dispose()
	{

	}
}
