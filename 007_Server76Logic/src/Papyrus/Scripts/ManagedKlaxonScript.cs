/*
 * Stands in for the Papyrus script of the same name; its entry points only log. Each entry point
 * traces a single message, the first time it is reached. The flags live in static fields, so the
 * message is logged once per entry point across all instances.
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
/// Placeholder for the Papyrus script <c>ManagedKlaxonScript</c>; each entry point logs once that it is not implemented.
/// </summary>
public class ManagedKlaxonScript : ScriptBase
{
   /// <summary>
   /// One static flag per entry point, set on first use and never cleared.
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
      // Names the script from the first VMAD script entry and the peer by the session's account
      // name and id.
      if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Trace, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }
   }
   public override void Run(TesObject tesObject)
   {
      // The object and actor variants log hex entity ids.
      if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Trace, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex()); }
   }
   public override void Run(Actor actor, TesObject tesObject)
   {
      if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Trace, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex()); }
   }

   public override void Dispose()
   {
   }

   public ManagedKlaxonScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
   {
   }
}
