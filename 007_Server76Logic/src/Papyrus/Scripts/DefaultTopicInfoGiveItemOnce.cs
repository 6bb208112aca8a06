/*
 * Placeholder script that changes nothing in the game. Each entry point logs one INFO message on
 * its first call in the process and afterwards returns right away. The Run overloads take the
 * script name from the first entry of ESMData.Scripts.
 */
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using Server76.Logic.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class DefaultTopicInfoGiveItemOnce : ScriptBase {

	/// <summary>
	/// Static, so one first call on any instance of this class silences every other instance. Each
	/// overload keeps a separate flag.
	/// </summary>
	private static bool _stubLoggedInit;
	public override void Init() {
		if (_stubLoggedInit) return;
		_stubLoggedInit = true;
		Logging.Write(LogLevel.INFO, $"Init called but method is not yet present.");
	}

	private static bool _stubLoggedRun;
	/// <summary>
	/// Logs the peer's username and account id only once per process.
	/// </summary>
	public override void Run(AccountSession session, TesObject tesObject) {
		if (_stubLoggedRun) return;
		_stubLoggedRun = true;
		Logging.Write(LogLevel.INFO, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts![0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
	}

	private static bool _stubLoggedRun2;
	/// <summary>
	/// Logs the object's entity id in hex once, then stays silent.
	/// </summary>
	public override void Run(TesObject tesObject) {
		if (_stubLoggedRun2) return;
		_stubLoggedRun2 = true;
		Logging.Write(LogLevel.INFO, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts![0].Scriptname.ToString(), Server76.Common.TypeHelpers.ToHex(tesObject.EntityId));
	}

	private static bool _stubLoggedRun3;
	public override void Run(Actor actor, TesObject tesObject) {
		if (_stubLoggedRun3) return;
		_stubLoggedRun3 = true;
		Logging.Write(LogLevel.INFO, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts![0].Scriptname.ToString(), Server76.Common.TypeHelpers.ToHex(actor.EntityId));
	}
	public override void Dispose() {
	}

	public DefaultTopicInfoGiveItemOnce(Server76.Logic.ESM.SubSignatures.VMAD esmData, Server76.Logic.Services.ServiceClasses.WorldStateService worldStateService) : base(esmData, worldStateService) {}
}
