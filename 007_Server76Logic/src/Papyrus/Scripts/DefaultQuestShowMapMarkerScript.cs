/*
 * Gives this script the ScriptBase shape, with Init and three Run overloads that each log once at
 * LogLevel.Stub and otherwise do nothing. One static flag per entry point records whether its
 * message has been written, shared across instances. Dispose and the constructor add no behaviour
 * of their own.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
	public class DefaultQuestShowMapMarkerScript : ScriptBase
	{
		/// <summary>
		/// Static and never reset here, so a message appears once per process no matter how many
		/// objects carry this script.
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
				Logging.Write(LogLevel.Stub, "Init called but method is not yet present.");
			}
		}

		public override void Run(AccountSession session, TesObject tesObject)
		{
			if (!_stubLoggedRun)
			{
				_stubLoggedRun = true;
				// Only the first such call is logged, identifying the peer by username and account
				// Id. The name printed comes from ESMData.Scripts[0].
				Logging.Write(LogLevel.Stub, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
			}
		}

		public override void Run(TesObject tesObject)
		{
			if (!_stubLoggedRun2)
			{
				_stubLoggedRun2 = true;
				// The entity is shown as hex via TypeHelpers.ToHex.
				Logging.Write(LogLevel.Stub, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
			}
		}

		public override void Run(Actor actor, TesObject tesObject)
		{
			if (!_stubLoggedRun3)
			{
				_stubLoggedRun3 = true;
				// Prints the actor's EntityId; the attached object is not mentioned.
				Logging.Write(LogLevel.Stub, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
			}
		}

		public override void Dispose()
		{
		}

		public DefaultQuestShowMapMarkerScript(VMAD esmData, WorldStateService worldStateService)
			: base(esmData, worldStateService)
		{
		}
	}
}
