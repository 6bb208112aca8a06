/*
 * Placeholder script whose Init and Run overloads do no game logic and only write one
 * informational log line each. Each entry point checks and then sets its own static flag before
 * logging, so each message appears at most once per process for all instances of the class.
 * Dispose and the constructor add nothing.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
  public class MoM02AQuestScript : ScriptBase
  {
    /// <summary>
    /// The flags are static, so each one is shared by every instance of this class and is never
    /// reset.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public override void Init()
    {
      if (_stubLoggedInit)
        return;
      _stubLoggedInit = true;
      Logging.Write(LogLevel.Information, "Init called but method is not yet present.");
    }

    /// <summary>
    /// The log reads the name of the first VMAD script entry and the session's account, so
    /// ESMData.Scripts must be non-empty and session non-null on the first call.
    /// </summary>
    public override void Run(
      AccountSession session,
      TesObject tesObject)
    {
      if (_stubLoggedRun)
        return;
      _stubLoggedRun = true;
      Logging.Write(LogLevel.Information, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", this.ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
    }

    public override void Run(TesObject tesObject)
    {
      if (_stubLoggedRun2)
        return;
      _stubLoggedRun2 = true;
      Logging.Write(LogLevel.Information, "Attempted to call {0} for object {1} but method is yet present.", this.ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
      if (_stubLoggedRun3)
        return;
      _stubLoggedRun3 = true;
      Logging.Write(LogLevel.Information, "Attempted to call {0} for actor {1} but method is yet present.", this.ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
    }

    public override void Dispose()
    {
    }

    public MoM02AQuestScript(VMAD esmData, WorldStateService worldStateService)
      : base(esmData, worldStateService)
    {
    }
  }
}
