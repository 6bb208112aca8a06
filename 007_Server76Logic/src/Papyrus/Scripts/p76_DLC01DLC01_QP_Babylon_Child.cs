/*
 * Does no game work at any entry point. Init and the three Run overloads each write a single
 * warning the first time they are called, and Dispose is empty. Each warning has its own static
 * flag, so it is written once per class for the whole process, not once per instance.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using static Server76.Common.Extensions;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Services;
using Server76.Logic.Papyrus;
// This is a generated file.

// ReSharper disable InconsistentNaming
// ReSharper disable IdentifierTypo
namespace Server76.Logic.Papyrus.Scripts
{
	public class p76_DLC01DLC01_QP_Babylon_Child(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
       	/// <summary>
       	/// This flag is static, so it is shared by every instance of this class.
       	/// </summary>
       	private static bool _stubLoggedInit;
		public override void Init()
		{
			if (!_stubLoggedInit)
			{
				_stubLoggedInit = true;
			    Logging.Write(LogLevel.Warn, "Init called but method is not yet present.");
			}
		}

       	/// <summary>
       	/// Each Run overload has its own flag, so each overload logs its own first call.
       	/// </summary>
       	private static bool _stubLoggedRun;
		public override void Run(AccountSession session, TesObject tesObject)
		{
			if (!_stubLoggedRun)
			{
				_stubLoggedRun = true;
				// The script name in the message is read from the first ESMData.Scripts entry, and
				// the account username and id from the session.
				Logging.Write(LogLevel.Warn, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
			}
		}

       	private static bool _stubLoggedRun2;
		public override void Run(TesObject tesObject)
		{
			if (!_stubLoggedRun2)
			{
				_stubLoggedRun2 = true;
				// The entity id is formatted through TypeHelpers.ToHex.
				Logging.Write(LogLevel.Warn, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
			}
		}

       	private static bool _stubLoggedRun3;
		public override void Run(Actor actor, TesObject tesObject)
		{
			if (!_stubLoggedRun3)
			{
				_stubLoggedRun3 = true;
				Logging.Write(LogLevel.Warn, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
			}
		}
	    /// <summary>
	    /// There are no resources to release.
	    /// </summary>
	    public override void Dispose()
	    {
	        
	    }
	}
}
