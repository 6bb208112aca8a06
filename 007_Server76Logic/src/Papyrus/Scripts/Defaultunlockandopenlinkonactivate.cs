/*
 * Unlocks the object linked from an activated reference and, if that object is a door, opens it.
 * Each Run overload picks an actor (the session's active actor, the given actor or the object's
 * interacting actor) and calls UnlockAndOpen. That method consumes the activation, follows the
 * key-0 link of the source's placed reference and resolves the target through ResolveTarget. It
 * then clears the lock on both the TesObject and its REFR core snapshot component.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;
using Server76.Common.Common;

namespace Server76.Logic.Papyrus.Scripts;

public class Defaultunlockandopenlinkonactivate : ScriptBase
{
    public Defaultunlockandopenlinkonactivate(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }


    public override void Run(AccountSession session, TesObject tesObject)
    {
        UnlockAndOpen(session?.ActiveActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        UnlockAndOpen(actor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
        // The interacting actor may be null, which only skips the opening step.
        UnlockAndOpen(tesObject?.InteractingActor, tesObject);
    }

    private void UnlockAndOpen(Actor actor, TesObject source)
    {
        // The flag is cleared before any lookup, so a source whose link cannot be resolved still
        // uses up its activation.
        if (source == null || !source.IsActivated)
            return;

        // One-shot latch: consume the activation.
        source.IsActivated = false;

        uint sourceFormId = source.originalFormID != 0 ? source.originalFormID : source.EntityId;
        REFR sourceReference = worldStateService.DataService.Get<REFR>(sourceFormId);
        // Only the link stored under key 0 is followed. A missing map, a missing key or a zero id
        // ends the call.
        if (sourceReference?.Linkedreferences == null ||
            !sourceReference.Linkedreferences.TryGetValue(0, out uint targetFormId) ||
            targetFormId == 0)
        {
            return;
        }

        TesObject target = ResolveTarget(source, targetFormId);
        if (target == null)
            return;

        target.IsLocked = false;
        target.LockLevel = 0;
        if (!target.HasComponent<TESObjectREFRCoreSnapshotComponent>())
            target.EnableComponent<TESObjectREFRCoreSnapshotComponent>();

        // A target counts as a door if its own FormType is DOOR or its base form's signature is
        // DOOR.
        bool isDoor = target.FormType == WorldSpaceSignature.DOOR ||
            worldStateService.DataService.GetSignatureByFormID(target.ReferenceFormID)?.Signature == WorldSpaceSignature.DOOR;
        target.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(state =>
        {
            state.Locked = false;
            state.LockLevel = 0;
            if (isDoor)
                state.Open = true;
        });

        // A door is opened through WorldSim when the actor has a current cell. Otherwise,
        // including for every non-door target, a forced activation is sent for the actor's session
        // with the source as activator. With neither a cell nor a session, the target is only
        // unlocked.
        if (isDoor && actor?.CurrentCell is { } cell)
        {
            worldStateService.WorldSim.ToggleDoor(target.LocationId, cell, target.EntityId, target.Position, open: true);
        }
        else if (actor?.Session != null)
        {
            worldStateService.StateActivators.ActivateRef(actor.Session,
                new RequestActivateRefMsg
                {
                    forceActivation = true,
                    choiceIndex = 255,
                    targetObjectEID = target.EntityId,
                },
                source.EntityId);
        }

        Logging.Write(LogLevel.Debug,
            "Defaultunlockandopenlinkonactivate: {0} unlocked and opened linked ref {1}",
            TypeHelpers.ToHex(source.EntityId),
            TypeHelpers.ToHex(target.EntityId));
    }

    private TesObject ResolveTarget(TesObject source, uint targetFormId)
    {
        // A live object is preferred: first by original form id in the source's location, then by
        // the id alone.
        TesObject target = worldStateService.ObjectManager.GetByOriginalFormId(targetFormId, source.LocationId) ??
            worldStateService.ObjectManager.TryGet(targetFormId);
        if (target != null)
            return target;

        // In locations 0xFC000000 through 0xFC7FFFFF, a target that is not already live is never
        // created, so the call stops here.
        if (source.LocationId is >= 0xFC000000 and <= 0xFC7FFFFF)
            return null;

        var reference = worldStateService.DataService.Get<REFR>(targetFormId);
        if (reference == null)
            return null;

        // Otherwise the target is registered from its REFR data in the source's location. A scale
        // of 0 or less becomes 1, and an unknown base signature is treated as ACTI.
        float scale = reference.Scale > 0 ? reference.Scale : 1.0f;
        return worldStateService.ObjectManager.TrackObject(
            targetFormId,
            reference.ResourceId,
            reference.Reference,
            true,
            reference.Rotation.ToVector3(),
            reference.Position.ToVector3(),
            source.LocationId,
            worldStateService.DataService.GetSignatureByFormID(reference.Reference)?.Signature ?? WorldSpaceSignature.ACTI,
            scale,
            false,
            false,
            0L,
            true);
    }

    public override void Dispose()
    {
    }
}
