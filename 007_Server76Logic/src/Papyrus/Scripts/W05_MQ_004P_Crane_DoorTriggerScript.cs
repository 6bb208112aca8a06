/*
 * OnTriggerEnter is the only member that changes the world. The Init and Run overloads each log
 * once per process through static flags shared by every instance. The quest-stage, actor-value,
 * door and property helpers are inherited.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// W05_MQ_004P_Crane_DoorTriggerScript: on trigger entry sets the approach stage, opens the
/// authored doors for a player with a registered Pip-Boy and shows the access granted/denied message.
/// </summary>
public class W05_MQ_004P_Crane_DoorTriggerScript : AuthoredTriggerScriptBase
{
    /// <summary>
    /// Static one-shot flags, one per entry point, common to every instance of this class.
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
            Logging.Write(LogLevel.Unknown, $"Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Unknown, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id.ToString()}) but method is not yet present.");
        }
            
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Unknown, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for object {tesObject.EntityId.ToHex()} but method is yet present.");
        }
            
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Unknown, $"Attempted to call {ESMData.Scripts[0].Scriptname.ToString()} for actor {actor.EntityId.ToHex()} but method is yet present.");
        }
    }

    public override void OnTriggerEnter(Actor actor, TesObject trigger)
    {
        // The actor must be non-null and bound to a session. Any other actor leaves the stage, the
        // doors and the HUD untouched, and the actor's Session receives the message below.
        if (actor?.IsSessionBound != true) return;
        // The stage is set before the access check, so denied players still advance it.
        SetQuestStage(actor, "W05_MQ_004P_Crane_BunkerQuest", "StageToSetOnApproach");
        // Any positive value counts as registered, while 0 or a negative value denies access.
        bool member = ActorValue(actor, "W05_MQ_004P_Crane_PlayerRegisteredPipBoy") > 0f;
        if (member) OpenAuthoredDoors(actor, trigger);
        // Both outcomes pick a message form, and a missing property yields 0, in which case no
        // message is shown.
        uint feedback = GetObjectProperty(member ? "W05_MQ_004P_Crane_AccessGranted" : "W05_MQ_004P_Crane_AccessDenied");
        if (feedback != 0) worldStateService.ShowHUDMessage(actor.Session, feedback);
    }

    public override void Dispose()
    {
        
    }

    public W05_MQ_004P_Crane_DoorTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
