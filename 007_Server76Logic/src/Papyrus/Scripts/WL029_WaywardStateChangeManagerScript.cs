/*
 * Init and the Run overloads here only write a debug log line, once each per process. The static
 * AnswerEventState does the real work. It maps an entity to its base REFR and reads this script's
 * W05_MQ_004P_ChangeWaywardStates object property from that record's VMAD data. It compares the
 * acting player's stored display value for that object with a completion threshold and queues a
 * ClientSetEventState call carrying the boolean result to that player alone.
 */
using System;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;
using System.Linq;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;

namespace Server76.Logic.Papyrus.Scripts;

public class WL029_WaywardStateChangeManagerScript : ScriptBase
{
    private static bool _stubLoggedInit, _stubLoggedRun, _stubLoggedRun2, _stubLoggedRun3;
    /// <summary>
    /// The completion threshold is compared with &gt;=. For example, a stored value of 2.5 sends
    /// false, while 3.0 or 4.0 sends true.
    /// </summary>
    private const float CompletedValue = 3f;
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
        if (!_stubLoggedRun2) { _stubLoggedRun2 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex()); }
    }
    public override void Run(Actor actor, TesObject tesObject)
    {
        if (!_stubLoggedRun3) { _stubLoggedRun3 = true; Logging.Write(LogLevel.Debug, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex()); }
    }

    public override void Dispose()
    {
    }

    /// <summary>
    /// Tells the acting player's client whether the object's event is completed,
    /// based on the player's stored display value for the object referenced by the
    /// script's W05_MQ_004P_ChangeWaywardStates property; a missing value reads 0.
    /// </summary>
    internal static void AnswerEventState(WorldStateService world, AccountSession session, uint entityId)
    {
        // With no session or no active actor there is no player to read a value from or reply to,
        // so nothing is queued or logged.
        Actor actor = session?.ActiveActor;
        if (actor == null)
            return;

        // A live object with a nonzero originalFormID is read through that id. Otherwise the
        // entity id itself is used, for example when no object is found or its originalFormID is
        // 0.
        uint baseFormId = world.ObjectManager[entityId]?.originalFormID is { } origId && origId != 0
            ? origId
            : entityId;

        REFR baseRefr = world.DataService.Get<REFR>(baseFormId);
        // The script name and the property name are both matched case-insensitively. If any link
        // in the chain is missing (the record, its VMAD data, the script, the property, or its
        // object data), the result is 0.
        uint sharedOpenerFormId = baseRefr?.Virtualmachineadapter?.Scripts?
            .FirstOrDefault(s => string.Equals(s.Scriptname, nameof(WL029_WaywardStateChangeManagerScript), StringComparison.OrdinalIgnoreCase))?
            .Properties?.FirstOrDefault(p => string.Equals(p.Propertyname, "W05_MQ_004P_ChangeWaywardStates", StringComparison.OrdinalIgnoreCase))?
            .Data?.ObjectData?.FormID ?? 0;

        // A FormID of 0 skips the lookup, and a missing stored value also reads 0. The value is
        // the acting actor's own, so two players can get different answers for the same object.
        float sharedValue = sharedOpenerFormId != 0 &&
                            actor.TryGetDisplayValue(sharedOpenerFormId, out float stored)
            ? stored
            : 0f;
        bool completed = sharedValue >= CompletedValue;

        // The call is queued only to this session. It carries the caller's entityId, not the
        // resolved base form id.
        world.QueueService.Queue(
            session,
            MessageTransformer.New<ScriptRMIMsgToClient>(item =>
                item.ScriptRMIMsg = new ScriptRMIMsg
                {
                    m_scriptName = nameof(WL029_WaywardStateChangeManagerScript),
                    m_functionName = "ClientSetEventState",
                    m_entityId = entityId,
                    paramValues = [
                        ClientScriptCalls.Bool(completed),
                    ],
                }));

        // On every call that reaches this point, the actor's id is logged as eight hex digits
        // together with the value read and the result.
        Logging.Write(LogLevel.Debug,
            "WL029_WaywardStateChangeManagerScript: player {0:X8} value {1} -> completed={2}",
            actor.EntityId, sharedValue, completed);
    }

    public WL029_WaywardStateChangeManagerScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
