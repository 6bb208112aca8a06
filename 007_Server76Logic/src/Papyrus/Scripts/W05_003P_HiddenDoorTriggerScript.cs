/*
 * Opens doors only from OnTriggerEnter, after checking the entering actor against a named actor
 * value. The base class's OpenAuthoredDoors does the opening, given the actor and the trigger
 * object. Init and the three Run overloads each check and set their own static flag, so only their
 * first call in the process writes to the log.
 */
using Server76.Common;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Common;

namespace Server76.Logic.Papyrus.Scripts;

// Opens the authored doors when a session-bound actor with the access actor value above zero
// enters the trigger. The remaining entry points only log once at Debug.
public class W05_003P_HiddenDoorTriggerScript : AuthoredTriggerScriptBase
{
    /// <summary>
    /// These flags are static, so they are shared by every instance and never reset while the
    /// process runs.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public override void Init()
    {
        if (!_stubLoggedInit) { _stubLoggedInit = true; Logging.Write(LogLevel.Debug, "Init called but method is not yet present."); }
    }
    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun) { _stubLoggedRun = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString()); }
    }
    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId)); }
    }
    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId)); }
    }

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        // A null actor fails the check through the null-conditional instead of throwing. An actor
        // value of exactly zero keeps the doors shut, and so does an actor that is not
        // session-bound.
        if (actor?.IsSessionBound == true
            && ActorValue(actor, "W05_MQ_003P_Muscle_PlayerCanAccessDuncan") > 0f)
        {
            OpenAuthoredDoors(actor, tesObject);
        }
    }

    public override void Dispose()
    {
    }
    public W05_003P_HiddenDoorTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
