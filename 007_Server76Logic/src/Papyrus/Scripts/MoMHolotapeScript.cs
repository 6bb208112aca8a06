/*
 * Init and each Run overload write a single Stub-level log line on their first call anywhere in
 * the process and are silent afterwards. The static flags are shared by every instance of the
 * class, so a second object never repeats a message. Dispose and the constructor do nothing of
 * their own.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Vmad = Server76.Logic.ESM.SubSignatures.VMAD;

namespace Server76.Logic.Papyrus.Scripts;

public class MoMHolotapeScript : ScriptBase
{
	/// <summary>
	/// Static per-overload flags; once set they stay set for the life of the process.
	/// </summary>
	static bool _stubLoggedInit;
	static bool _stubLoggedRun;
	static bool _stubLoggedRun2;
	static bool _stubLoggedRun3;

	public override void Init()
	{
		if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Stub, "Init called but method is not yet present."); }
	}

	public override void Run(AccountSession session, TesObject tesObject)
	{
		// The message takes the script name from the first VMAD script entry plus the session's
		// account name and id, so those must be present.
		if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Stub, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }
	}

	public override void Run(TesObject tesObject)
	{
		if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Stub, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId)); }
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
		if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Stub, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId)); }
	}

	public override void Dispose()
	{
	}

	public MoMHolotapeScript(Vmad esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
	{
	}
}
