/*
 * Placeholder script that runs no game logic: each of its four entry points only writes a debug
 * log line, and only the first time any instance of this class reaches that entry point. The flags
 * are static, so instances share them, and every later call from any object is silent.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class MPScriptTestClientEventKeyword : ScriptBase
	{
		/// <summary>
		/// One flag per entry point, shared class-wide. Nothing in the class resets them, so each
		/// message is written once.
		/// </summary>
		private static bool _stubLoggedInit, _stubLoggedRun, _stubLoggedRun2, _stubLoggedRun3;

		public MPScriptTestClientEventKeyword(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
		{
		}

		public override void Init()
		{
			if (!_stubLoggedInit)
			{
				_stubLoggedInit = true;
				Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
			}
		}
        #region State

        #region None

        public override void Run(AccountSession session, TesObject tesObject)
		{
			if (!_stubLoggedRun)
			{
				_stubLoggedRun = true;
				// Takes the script name from the first VMAD script entry, so Scripts must hold at
				// least one element or this throws.
				Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
			}
		}

		public override void Run(TesObject tesObject)
		{
			if (!_stubLoggedRun2)
			{
				_stubLoggedRun2 = true;
				Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
			}
		}

		public override void Run(Actor actor, TesObject tesObject)
		{
			if (!_stubLoggedRun3)
			{
				_stubLoggedRun3 = true;
				Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
			}
		}

		#endregion
		#endregion

		/// <summary>
		/// Left empty. The static log flags are not cleared here, so they outlive any single
		/// instance.
		/// </summary>
		public override void Dispose()
        {

        }

    }
}
