/*
 * Runs a trigger script for a trigger volume. Each entry point except OnTriggerEnter and Dispose
 * only writes a Stubbed-level log line, once per process. OnTriggerEnter sends a story event for
 * the entering actor, and a per-instance flag then limits it to one firing while the TriggerOnce
 * property holds.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class COMP_CommentTriggerScript : AuthoredTriggerScriptBase
{
    /// <summary>
    /// Static, so the flag is shared by every instance: the first Init on any trigger of this type
    /// logs, and no later one does.
    /// </summary>
    private static bool _stubLoggedInit;
    private static bool _stubLoggedRun;
    private static bool _stubLoggedRun2;
    private static bool _stubLoggedRun3;

    public COMP_CommentTriggerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData,worldStateService) { }

    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Stubbed, "Init called but method is not yet present.");
        }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        if (!_stubLoggedRun)
        {
            _stubLoggedRun = true;
            // The flag is set before this write, so if ESMData.Scripts is empty or AccountInfo is
            // null and the write throws, later calls do not try again.
            Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }
    }

    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3)
        {
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
        }
    }

    /// <summary>
    /// This is an instance field, unlike the static log flags, so each trigger object tracks its
    /// own first firing.
    /// </summary>
    private bool triggered = false;

    public override void OnTriggerEnter(Actor actor, TesObject trigger)
    {
        // TriggerOnce is read only after a first firing, with true as the fallback. If it is
        // false, every entry sends the event.
        if (triggered && GetBooleanProperty("TriggerOnce", true))
            return;

        SendStoryEvent(actor, trigger, "SubtypeToSay");

        // The flag is set after SendStoryEvent, so if that call throws, the next entry tries
        // again.
        triggered = true;
    }

    public override void Dispose()
    {
    }
}
