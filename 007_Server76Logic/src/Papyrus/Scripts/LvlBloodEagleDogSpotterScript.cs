/*
 * Stands in for the Papyrus script of the same name by logging instead of acting. Each of the four
 * entry points writes a single trace line on its first call and is silent afterwards. The guarding
 * flags are static, so that first call is counted across every instance of the script, not per
 * object.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Placeholder for the Papyrus script <c>LvlBloodEagleDogSpotterScript</c>; each entry point logs once that it is not implemented.
/// </summary>
public class LvlBloodEagleDogSpotterScript : ScriptBase
{
   /// <summary>
   /// These per-entry-point flags are shared by all instances and never cleared.
   /// </summary>
   private static bool _stubLoggedInit;
   private static bool _stubLoggedRun;
   private static bool _stubLoggedRun2;
   private static bool _stubLoggedRun3;
   public override void Init()
   {
      if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Trace, "Init called but method is not yet present."); }
   }
   public override void Run(AccountSession session, TesObject? tesObject)
   {
      // The script name comes from the first entry of the VMAD script list, and the peer from the
      // session's account info.
      if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Trace, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }
   }
   public override void Run(TesObject tesObject)
   {
      // The object and actor overloads identify their target by hex entity id.
      if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Trace, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex()); }
   }
   public override void Run(Actor actor, TesObject tesObject)
   {
      if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Trace, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex()); }
   }

   public override void Dispose()
   {
   }

   public LvlBloodEagleDogSpotterScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
   {
   }
}
