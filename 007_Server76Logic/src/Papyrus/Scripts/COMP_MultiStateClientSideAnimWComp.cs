/*
 * Answers a client's RequestEventState script call by choosing between two state names set in the
 * script's properties and sending the chosen one back to the same session. The choice compares the
 * active actor's display value for a configured actor value against a threshold property. The
 * reply is queued as a script RMI message for the same entity and then logged, and the method
 * returns true only on that path.
 */
using System;
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Multi-state client-side animation switch. On a "RequestEventState" RMI it
/// sends the player either the start or the complete state name, depending on
/// whether the player's <c>CompleteStateAV</c> value has reached
/// <c>CompleteStateValue</c>.
/// </summary>
public class COMP_MultiStateClientSideAnimWComp : ScriptBase
{
    public COMP_MultiStateClientSideAnimWComp(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

    public override void Init()
    {
    }

    public override bool OnClientRMI(AccountSession session, TesObject tesObject, string functionName)
    {
        // A null object or a session without an active actor returns false before any property is
        // read.
        if (tesObject is null || session?.ActiveActor is null)
            return false;

        // The match ignores case, and any other function name returns false without queuing a
        // message.
        if (!string.Equals(functionName, "RequestEventState", StringComparison.OrdinalIgnoreCase))
            return false;

        Actor actor = session.ActiveActor;

        // -- Resolve the player's quest state. -----------------------
        uint completeAv = GetObjectProperty("CompleteStateAV");
        float completeValue = GetFloatProperty("CompleteStateValue", 1.0f);
        // A zero or negative threshold becomes 1.0, so -2 behaves like 1.
        if (completeValue <= 0f)
            completeValue = 1.0f;

        bool complete;
        float currentAv;
        // A zero actor-value id skips the lookup and selects the start state, and a failed lookup
        // also counts as not complete. For example, a current value of 1.0 against a threshold of
        // 1.0 is complete.
        if (completeAv != 0)
            complete = actor.TryGetDisplayValue(completeAv, out currentAv) && currentAv >= completeValue;
        else
            complete = false;

        // A missing property still sends an empty string rather than skipping the message.
        string state = complete
            ? GetStringPropertyOrDefault("CompleteState", "")
            : GetStringPropertyOrDefault("StartStateName", "");

        // -- Send the chosen state name to the player. ---------------
        worldStateService.QueueService.Queue(session, MessageTransformer.New<ScriptRMIMsgToClient>(item =>
        {
            item.ScriptRMIMsg = new ScriptRMIMsg
            {
                m_scriptName = "COMP_MultiStateClientSideAnimWComp",
                m_functionName = "ClientPlayAnimationRMI",
                m_entityId = tesObject.EntityId,
                paramValues = new List<Tuple<byte, object>>
                {
                    new(2, state),
                },
            };
        }), null);

        Logging.Write(LogLevel.Stubbed,
            "COMP_MultiStateClientSideAnimWComp: player {0:X8} on {1:X8} -> \"{2}\"",
            actor.EntityId, tesObject.EntityId, state);

        return true;
    }

    /// <summary>
    /// Only a null property value falls back, so an empty string is returned as it is.
    /// </summary>
    private string GetStringPropertyOrDefault(string name, string fallback)
        => GetStringProperty(name) ?? fallback;

    public override void Dispose()
    {
    }
}
