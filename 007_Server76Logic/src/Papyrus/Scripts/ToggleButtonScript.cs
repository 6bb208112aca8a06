/*
 * Activates every object linked from the activated object's REFR record, acting as the player
 * behind an actor, then clears the activation flag. Each Run overload resolves an actor, from the
 * session's active actor, the object's interacting actor or the argument, and calls
 * ActivateLinkedReferences; Init only logs.
 */
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World;
using Server76.Logic.Data.Snapshots.Messages;

namespace Server76.Logic.Papyrus.Scripts;

public class ToggleButtonScript : ScriptBase
{
    public override void Init()
    {
        Logging.Write(LogLevel.NIF, "Init called but method is not yet present.");
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        ActivateLinkedReferences(session?.ActiveActor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        ActivateLinkedReferences(tesObject?.InteractingActor, tesObject);
    }

    private void ActivateLinkedReferences(Actor actor, TesObject tesObject)
    {
        // Returns early without clearing IsActivated when there is no actor session, no object, no
        // pending activation or no VMAD data, so a pending flag survives for a later call.
        if (actor?.Session == null || tesObject == null || !tesObject.IsActivated || ESMData == null)
            return;

        // A nonzero originalFormID is preferred as the REFR key; when it is zero, the entity id is
        // used instead.
        uint sourceReference = tesObject.originalFormID != 0 ? tesObject.originalFormID : tesObject.EntityId;
        REFR refr = worldStateService.DataService.Get<REFR>(sourceReference);
        if (refr?.Linkedreferences?.Count > 0)
        {
            foreach (KeyValuePair<uint, uint> entry in refr.Linkedreferences)
            {
                if (entry.Value == 0)
                    continue;

                // A link's form is mapped to the live object for that form in the actor's
                // location, falling back to the raw form id. The activation is forced, uses
                // byte.MaxValue as the choice index and names this object as the source.
                uint targetEntityId = worldStateService.ObjectManager.GetByOriginalFormId(entry.Value, actor.LocationId)?.EntityId ?? entry.Value;
                worldStateService.StateActivators.ActivateRef(actor.Session, new RequestActivateRefMsg
                {
                    forceActivation = true,
                    choiceIndex = byte.MaxValue,
                    targetObjectEID = targetEntityId
                }, tesObject.EntityId);
            }
        }

        // Cleared even when the REFR has no links, so one activation triggers the links at most
        // once.
        tesObject.IsActivated = false;
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        ActivateLinkedReferences(actor, tesObject);
    }

    public override void Dispose()
    {

    }

    public ToggleButtonScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
