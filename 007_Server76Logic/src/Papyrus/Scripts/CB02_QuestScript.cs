/*
 * Script class with no behaviour. Init and the session, object and actor Run overloads each emit a
 * single Stub log line the first time they are reached, then return. The once-only state is held
 * in static fields shared by every instance.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class CB02_QuestScript : ScriptBase
{
	/// <summary>
	/// These static flags mark entry points that have already logged. Once a flag is true, that
	/// method returns at its first statement for every instance until the process ends.
	/// </summary>
	private static bool _stubLoggedInit;
	private static bool _stubLoggedRun;
	private static bool _stubLoggedRun2;
	private static bool _stubLoggedRun3;
	public override void Init()
	{
		if (_stubLoggedInit) return; _stubLoggedInit = true;
		Logging.Write(LogLevel.Stub, "Init called but method is not yet present.");
	}

	public override void Run(AccountSession session, TesObject tesObject)
	{
		if (_stubLoggedRun) return; _stubLoggedRun = true;
		// On this one call the message includes the account's username and id. The session and its
		// AccountInfo must be non-null when the message is built.
		Logging.Write(LogLevel.Stub, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
	}

	public override void Run(TesObject tesObject)
	{
		if (_stubLoggedRun2) return; _stubLoggedRun2 = true;
		Logging.Write(LogLevel.Stub, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
		if (_stubLoggedRun3) return; _stubLoggedRun3 = true;
		Logging.Write(LogLevel.Stub, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
	}

	/// <inheritdoc/>
	public override void Dispose()
	{

	}

	public CB02_QuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
	{
	}
}
